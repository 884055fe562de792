/*
 * Carries a scan's duplicate groups, per-root file counts and timing, with totals summed from the
 * groups.
 */
namespace ImageTwinPro.Core.Models;

public sealed class ScanResult
{
    public required IReadOnlyList<DuplicateGroup> Groups { get; init; }

    public required IReadOnlyDictionary<string, long> FilesPerRoot { get; init; }

    public long TotalFilesDiscovered { get; init; }

    public long CandidateFilesHashed { get; init; }

    public TimeSpan Elapsed { get; init; }

    public AnalysisMode Mode { get; init; }

    public long RecoverableBytes => Groups.Sum(g => g.RecoverableBytes);

    /// <summary>
    /// Counts all but one file per group, so a group of 3 adds 2, and a group of 0 adds 0.
    /// </summary>
    public long DuplicateFiles => Groups.Sum(g => Math.Max(0, g.Count - 1));
}
