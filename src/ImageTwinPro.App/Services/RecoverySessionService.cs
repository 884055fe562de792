/*
 * Saves, loads and deletes the single recovery session file. All three take one shared lock, so a
 * save from a background thread never interleaves on the file with a load or a discard. Each
 * operation logs its failure through AppLogger and returns normally, and TryLoad returns null for
 * a missing file and for a failed read alike.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ImageTwinPro.App.Services;

/// <summary>
/// Keeps the one recovery session in %LOCALAPPDATA%\ImageTwinPro\recovery_session.json.
/// </summary>
public static class RecoverySessionService
{
    /// <summary>
    /// Taken by Save, TryLoad and Discard; Exists and OpenFolder run without it.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageTwinPro");

    private static readonly string SessionPath = Path.Combine(Folder, "recovery_session.json");

    /// <summary>
    /// Checks existence only, outside the lock: Exists can be true while TryLoad still returns null
    /// for a file it cannot read.
    /// </summary>
    public static bool Exists => File.Exists(SessionPath);

    /// <summary>
    /// Runs off the UI thread. The whole session is written to a temporary file that then replaces
    /// the old one, so a crash mid-write never leaves a half session behind.
    /// </summary>
    public static void Save(RecoverySession session)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // The temporary file sits next to the target in the same folder, so the final step
                // is a replace within one directory.
                var temporary = SessionPath + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(session));
                File.Move(temporary, SessionPath, overwrite: true);
            }
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo guardar la sesión de recuperación.", exception);
        }
    }

    public static RecoverySession? TryLoad()
    {
        try
        {
            lock (Gate)
            {
                // A file holding the JSON literal null also yields null. Parse and I/O errors fall
                // through to the catch.
                return File.Exists(SessionPath)
                    ? JsonSerializer.Deserialize<RecoverySession>(File.ReadAllText(SessionPath))
                    : null;
            }
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo leer la sesión de recuperación.", exception);
            return null;
        }
    }

    public static void Discard()
    {
        try
        {
            // File.Delete does not throw when the file is already gone, so a second discard is
            // harmless.
            lock (Gate)
                File.Delete(SessionPath);
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo descartar la sesión de recuperación.", exception);
        }
    }

    public static void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo abrir la carpeta de recuperación.", exception);
        }
    }
}
