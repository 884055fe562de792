using System.IO;
using System.Text.Json;

namespace ImageTwinPro.App.Services;

/// <summary>
/// Reads and writes %LOCALAPPDATA%\ImageTwinPro\settings.json.
/// </summary>
public sealed class UserSettingsService
{
    private readonly string _settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageTwinPro", "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a damaged settings.json never stops the
    /// program from starting.
    /// </summary>
    public UserSettings Load()
    {
        try
        {
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_settingsPath)) ?? new UserSettings();
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo leer settings.json; se usan los valores predeterminados.", exception);
        }

        return new UserSettings();
    }

    /// <summary>
    /// Written to a temporary file that then replaces the old one, so a crash mid-write never
    /// leaves a truncated settings.json.
    /// </summary>
    public void Save(UserSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            var temporary = _settingsPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, _settingsPath, overwrite: true);
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo guardar settings.json.", exception);
        }
    }
}
