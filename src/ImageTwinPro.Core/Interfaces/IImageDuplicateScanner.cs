/*
 * Declares the async scan: folders and options go in, progress is optionally reported, and a
 * ScanResult comes back.
 */
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.Core.Interfaces;

public interface IImageDuplicateScanner
{
    Task<ScanResult> ScanAsync(
        IReadOnlyCollection<string> folders,
        ScanOptions options,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken);
}
