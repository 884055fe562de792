using ImageTwinPro.Core.Models;

namespace ImageTwinPro.Core.Interfaces;

public interface IHashCache
{
    /// <summary>
    /// Setup is separate from construction so it can be awaited and cancelled.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Size and last-write time go with the path so an entry can be matched to the file's current
    /// state; null means no usable entry.
    /// </summary>
    Task<string?> TryGetHashAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Store the same size and time a later lookup will pass, or that lookup cannot match.
    /// </summary>
    Task PutHashAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        string sha256,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns a cached <see cref="PerceptualFingerprint"/> for the given file, or <c>null</c>
    /// if no fresh entry exists. Stored alongside the cryptographic hash so a single warm-up
    /// makes every Similar/Crop re-scan near instant.
    /// </summary>
    Task<PerceptualFingerprint?> TryGetPerceptualAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Persists a fingerprint for the given file. Cheap no-op if the existing row's
    /// (size, mtime) match the supplied values.
    /// </summary>
    Task PutPerceptualAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        PerceptualFingerprint fingerprint,
        CancellationToken cancellationToken);
}
