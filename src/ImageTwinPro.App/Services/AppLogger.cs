using System.Diagnostics;
using System.IO;

namespace ImageTwinPro.App.Services;

/// <summary>
/// Appends timestamped lines to a daily log under %LOCALAPPDATA%\ImageTwinPro\Logs. Logging never
/// throws: a diagnostic failure must not become a failure of the operation being logged.
/// </summary>
public static class AppLogger
{
    private static readonly object Gate = new();

    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageTwinPro", "Logs");

    public static void Initialize()
    {
        Write("INFO", $"Aplicación iniciada · {typeof(AppLogger).Assembly.GetName().Version?.ToString(3)} · {Environment.OSVersion}.");
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    public static void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            Process.Start(new ProcessStartInfo(LogDirectory) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            Write("ERROR", "No se pudo abrir la carpeta de registros." + Environment.NewLine + exception);
        }
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(
                    Path.Combine(LogDirectory, $"ImageTwinPro_{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Sin registro disponible no hay a dónde informar; se continúa.
        }
    }
}
