using System.IO;
using System.Text.Json;

namespace ImageTwinPro.App.Services;

/// <summary>
/// Journal of moves, copies and Recycle Bin sends: one JSON line per file in a monthly file under
/// %LOCALAPPDATA%\ImageTwinPro\Operations.
/// </summary>
public static class OperationJournalService
{
    private static readonly object Gate = new();

    public static string JournalDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageTwinPro", "Operations");

    /// <summary>
    /// Never throws: the file operation has already happened, and a journal failure must not
    /// report it as failed.
    /// </summary>
    public static void Record(string operation, string status, string sourcePath, long length, string? destinationPath, string? detail)
    {
        var entry = new OperationJournalEntry
        {
            Date = DateTime.Now,
            Operation = operation,
            Status = status,
            SourcePath = sourcePath,
            Length = length,
            DestinationPath = destinationPath,
            Detail = detail
        };

        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(JournalDirectory);
                File.AppendAllText(
                    Path.Combine(JournalDirectory, $"journal_{entry.Date:yyyyMM}.jsonl"),
                    JsonSerializer.Serialize(entry) + Environment.NewLine);
            }
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo registrar la operación en el journal.", exception);
        }
    }

    /// <summary>
    /// The newest entries first; unreadable files and lines are passed over.
    /// </summary>
    public static IReadOnlyList<OperationJournalEntry> ReadRecent(int max)
    {
        var entries = new List<OperationJournalEntry>();
        try
        {
            lock (Gate)
            {
                if (!Directory.Exists(JournalDirectory))
                    return entries;

                foreach (var file in Directory.GetFiles(JournalDirectory, "journal_*.jsonl"))
                {
                    foreach (var line in File.ReadLines(file))
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(line) && JsonSerializer.Deserialize<OperationJournalEntry>(line) is { } entry)
                                entries.Add(entry);
                        }
                        catch (JsonException)
                        {
                            // Una línea dañada no impide leer las demás.
                        }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo leer el journal de operaciones.", exception);
        }

        return entries.OrderByDescending(entry => entry.Date).Take(max).ToList();
    }
}
