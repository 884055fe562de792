/*
 * Holds PHash and DHash values with pixel size and optional variant lists, and resolves missing or
 * empty lists to defaults.
 */
namespace ImageTwinPro.Core.Models;

/// <summary>
/// Compact perceptual fingerprint for mobile-friendly similarity checks.
/// </summary>
public sealed record PerceptualFingerprint(
    ulong PHash,
    ulong DHash,
    int PixelWidth,
    int PixelHeight,
    IReadOnlyList<ulong>? PHashVariants = null,
    IReadOnlyList<ulong>? DHashVariants = null,
    IReadOnlyList<ulong>? CropPHashVariants = null,
    IReadOnlyList<ulong>? CropDHashVariants = null)
{
    /// <summary>
    /// A null or empty variant list falls back to a one-element list of PHash, so at least one
    /// value is always available.
    /// </summary>
    public IReadOnlyList<ulong> EffectivePHashVariants =>
        PHashVariants is { Count: > 0 } ? PHashVariants : [PHash];

    /// <summary>
    /// Uses the same fallback as above, to a one-element list of DHash.
    /// </summary>
    public IReadOnlyList<ulong> EffectiveDHashVariants =>
        DHashVariants is { Count: > 0 } ? DHashVariants : [DHash];

    /// <summary>
    /// Crop variants have no fallback: a null or empty list yields an empty list.
    /// </summary>
    public IReadOnlyList<ulong> EffectiveCropPHashVariants =>
        CropPHashVariants is { Count: > 0 } ? CropPHashVariants : [];

    public IReadOnlyList<ulong> EffectiveCropDHashVariants =>
        CropDHashVariants is { Count: > 0 } ? CropDHashVariants : [];
}
