namespace ImageTwinPro.App.Services;

/// <summary>
/// One file operation as the history window shows it.
/// </summary>
public sealed class OperationJournalEntry
{
    public DateTime Date { get; set; }
    public string Operation { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public long Length { get; set; }
    public string? DestinationPath { get; set; }
    public string? Detail { get; set; }
}
