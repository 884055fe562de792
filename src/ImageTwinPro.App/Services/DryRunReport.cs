namespace ImageTwinPro.App.Services;

/// <summary>
/// What a file operation on the current selection would touch, worked out without touching it.
/// </summary>
public sealed class DryRunReport
{
    public int SelectedFiles { get; init; }
    public long SelectedBytes { get; init; }
    public int ProtectedFiles { get; init; }
    public int MissingFiles { get; init; }
    public int ExactFiles { get; init; }
    public int SimilarFiles { get; init; }
    public int ExifFiles { get; init; }
    public int AffectedGroups { get; init; }
    public int GroupsAtRisk { get; init; }
    public string RiskLevel { get; init; } = string.Empty;
    public string Recommendation { get; init; } = string.Empty;
}
