/*
 * Runs the image duplicate scanner end to end against real files written into a fresh temporary
 * folder, covering exact, cross-folder, similar-image and EXIF grouping, discovery filters, hash
 * caching, cancellation and pausing. Each test draws images with the seeded Picture generator,
 * saves them or byte-copies them into subfolders, scans through the Scan helper, and asserts on
 * the returned groups and counts. Every scanner is built over the one SQLite cache held by the
 * instance. The cache database lives inside the temporary folder, so Dispose must release pooled
 * connections before deleting that folder. xUnit builds a new instance per test, so each test gets
 * its own folder and cache.
 */
using ImageTwinPro.Core.Models;
using ImageTwinPro.Infrastructure.FileSystem;
using ImageTwinPro.Infrastructure.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace ImageTwinPro.Tests;

public sealed class ScannerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("itp-scan-").FullName;
    /// <summary>
    /// Shared by every scan within one test, so a later scan sees the hashes an earlier one stored,
    /// which the caching test depends on.
    /// </summary>
    private readonly SqliteHashCache _cache;

    /// <summary>
    /// The database path sits inside the temporary folder, so the recursive delete in Dispose
    /// removes it along with the images.
    /// </summary>
    public ScannerTests() => _cache = new SqliteHashCache(Path.Combine(_folder, "cache", "cache.db"));

    public void Dispose()
    {
        // Pooled connections can keep the database file open; clearing them first lets the
        // recursive delete remove it instead of failing on a locked file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Returns the full path so the same string can serve both as a scan root and as the key looked
    /// up in FilesPerRoot.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_folder, name)).FullName;

    /// <summary>A picture of random blocks over a gradient; the seed decides what it shows.</summary>
    private static Image<Rgb24> Picture(int seed, int width = 400, int height = 300)
    {
        var random = new Random(seed);
        var image = new Image<Rgb24>(width, height);
        // All random draws happen here in a fixed order, so the same seed and size always yield
        // the same pixels; Next has an exclusive upper bound, so widths run 40–159 and heights
        // 40–119, and blocks may extend past the edges.
        var blocks = Enumerable.Range(0, 10).Select(_ => (X: random.Next(width), Y: random.Next(height), W: random.Next(40, 160), H: random.Next(40, 120), C: (byte)random.Next(256))).ToArray();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Horizontal gradient from 0 up to just under 200; with width 400, x = 399 gives
                // 399*200/400 = 199.
                var value = (byte)(x * 200 / width);
                // Later blocks overwrite earlier ones where they overlap, because each match
                // replaces value.
                foreach (var block in blocks)
                    if (x >= block.X && x < block.X + block.W && y >= block.Y && y < block.Y + block.H)
                        value = block.C;
                // All three channels come from one value, so value 100 gives the pixel (100, 155,
                // 50).
                image[x, y] = new Rgb24(value, (byte)(255 - value), (byte)(value / 2));
            }

        return image;
    }

    private static string Save(Image image, string folder, string name, int quality = 90)
    {
        var path = Path.Combine(folder, name);
        // Only names ending in ".png" are written losslessly; every other name is re-encoded as
        // JPEG at the given quality.
        if (name.EndsWith(".png")) image.SaveAsPng(path);
        else image.SaveAsJpeg(path, new JpegEncoder { Quality = quality });
        return path;
    }

    private static string CopyTo(string source, string folder, string name)
    {
        var target = Path.Combine(folder, name);
        // A byte-for-byte copy, so its content hash equals the source's; File.Copy throws if the
        // target already exists.
        File.Copy(source, target);
        return target;
    }

    /// <summary>
    /// Builds a new scanner for each call over the shared cache, with no progress reporter and a
    /// token that is never cancelled.
    /// </summary>
    private Task<ScanResult> Scan(ScanOptions options, params string[] roots) =>
        new ImageDuplicateScanner(_cache).ScanAsync(roots, options, null, CancellationToken.None);

    /// <summary>
    /// Names are sorted so assertions do not depend on the order in which the scanner lists files.
    /// </summary>
    private static string[] Names(DuplicateGroup group) => group.Files.Select(file => file.FileName).Order().ToArray();

    [Fact]
    public async Task Exact_groups_a_renamed_byte_copy_and_describes_its_files()
    {
        var root = Folder("fotos");
        using (var picture = Picture(1)) Save(picture, root, "a.png");
        using (var other = Picture(2)) Save(other, root, "c.png");
        CopyTo(Path.Combine(root, "a.png"), root, "b.png");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "not an image");

        var result = await Scan(new ScanOptions(), root);

        var group = Assert.Single(result.Groups);
        Assert.Equal(["a.png", "b.png"], Names(group));
        Assert.True(group.IsExact);
        Assert.Equal(group.Files[0].Sha256, group.Key);
        // Three files discovered out of four written: the text file is not counted.
        Assert.Equal(3, result.TotalFilesDiscovered);
        Assert.Equal(3, result.FilesPerRoot[root]);
        Assert.All(group.Files, file => Assert.Equal((400, 300), (file.PixelWidth, file.PixelHeight)));
        Assert.All(group.Files, file => Assert.True(file.QualityScore > 0 && file.SharpnessScore > 0));
        Assert.Equal(AnalysisMode.Exact, result.Mode);
    }

    [Fact]
    public async Task CompareFolders_keeps_only_copies_that_span_two_roots()
    {
        var first = Folder("fotos");
        var second = Folder("backup");
        using (var inside = Picture(1)) Save(inside, first, "x.png");
        CopyTo(Path.Combine(first, "x.png"), first, "x_copia.png");
        using (var across = Picture(2)) Save(across, first, "y.png");
        CopyTo(Path.Combine(first, "y.png"), second, "y.png");

        var result = await Scan(new ScanOptions { Mode = AnalysisMode.CompareFolders }, first, second);

        var group = Assert.Single(result.Groups);
        // With two roots, sorting ascending and reversing puts "fotos" before "backup", matching
        // the order first, second; the x pair lies inside one root and is dropped.
        Assert.Equal([first, second], group.Files.Select(file => file.RootFolder).Order().Reverse().ToArray());
    }

    [Fact]
    public async Task Similar_groups_a_resized_copy_and_a_rotated_one_only_when_transforms_are_on()
    {
        var root = Folder("fotos");
        using (var picture = Picture(7))
        {
            Save(picture, root, "original.jpg");
            // Half the size and saved at lower JPEG quality, so its bytes differ from the original
            // while the picture stays the same.
            using var resized = picture.Clone(context => context.Resize(200, 150));
            Save(resized, root, "reducida.jpg", quality: 60);
            // A quarter turn swaps width and height, so only rotation-aware matching can pair it
            // with the original.
            using var rotated = picture.Clone(context => context.Rotate(RotateMode.Rotate90));
            Save(rotated, root, "girada.jpg");
        }
        using (var unrelated = Picture(99)) Save(unrelated, root, "otra.jpg");

        // Leaves TransformInvariantMatching at its default, which this test expects to include
        // rotated copies.
        var invariant = await Scan(new ScanOptions { Mode = AnalysisMode.Similar, SimilarityThreshold = 90 }, root);
        var plain = await Scan(new ScanOptions { Mode = AnalysisMode.Similar, SimilarityThreshold = 90, TransformInvariantMatching = false }, root);

        var group = Assert.Single(invariant.Groups);
        Assert.Equal(["girada.jpg", "original.jpg", "reducida.jpg"], Names(group));
        Assert.False(group.IsExact);
        Assert.InRange(group.GroupSimilarity, 90, 100);
        Assert.All(group.Files, file => Assert.InRange(file.SimilarityPercent, 90, 100));
        // With transforms off, only the rotated copy drops out; the resized one still matches.
        Assert.Equal(["original.jpg", "reducida.jpg"], Names(Assert.Single(plain.Groups)));
    }

    [Fact]
    public async Task Exif_groups_photos_with_the_same_camera_date_and_settings()
    {
        var root = Folder("fotos");
        // Every photo gets the same make and model; exposure time is 1/iso, so it differs whenever
        // ISO differs.
        void Photo(int seed, string name, string date, ushort iso, Rational fNumber)
        {
            using var image = Picture(seed);
            image.Metadata.ExifProfile = new ExifProfile();
            image.Metadata.ExifProfile.SetValue(ExifTag.Make, "Canon");
            image.Metadata.ExifProfile.SetValue(ExifTag.Model, "EOS 80D");
            image.Metadata.ExifProfile.SetValue(ExifTag.DateTimeOriginal, date);
            image.Metadata.ExifProfile.SetValue(ExifTag.ISOSpeedRatings, [iso]);
            image.Metadata.ExifProfile.SetValue(ExifTag.FNumber, fNumber);
            // Every photo carries a 0/0 focal length, so focal length is absent for all of them.
            image.Metadata.ExifProfile.SetValue(ExifTag.FocalLength, new Rational(0, 0));
            image.Metadata.ExifProfile.SetValue(ExifTag.ExposureTime, new Rational(1, (uint)iso));
            Save(image, root, name);
        }

        // A manual lens writes 0/0: read as absent, neither field is compared nor kept as NaN.
        Photo(1, "a.jpg", "2024:05:01 10:00:00", 200, new Rational(2.8));
        Photo(2, "b.jpg", "2024:05:01 10:00:00", 200, new Rational(0, 0));
        // Differs from the first two in date, ISO and aperture, so it must stay out of their
        // group.
        Photo(3, "c.jpg", "2023:01:09 18:30:00", 1600, new Rational(8));
        // Saved with no EXIF profile at all, so it has nothing to match on.
        using (var plain = Picture(4)) Save(plain, root, "d.jpg");

        var result = await Scan(new ScanOptions { Mode = AnalysisMode.Exif, SimilarityThreshold = 90 }, root);

        var group = Assert.Single(result.Groups);
        Assert.Equal(["a.jpg", "b.jpg"], Names(group));
        Assert.True(group.IsExifMatch);
        Assert.Equal(100, group.ExifSimilarityPercent);
        // Both files have comparable EXIF, and the missing aperture on b.jpg did not lower the 100
        // percent score.
        Assert.Equal(2, group.ExifComparableFiles);
        Assert.Equal("Canon EOS 80D", group.Files[0].Exif!.CameraText);
        Assert.Equal(200, group.Files[0].Exif!.Iso);
        var manualLens = group.Files.Single(file => file.FileName == "b.jpg").Exif!;
        Assert.Null(manualLens.FNumber);
        Assert.Null(manualLens.FocalLengthMm);
        Assert.Contains("\"FNumber\":null", System.Text.Json.JsonSerializer.Serialize(manualLens));
    }

    [Fact]
    public async Task Discovery_filters_apply_before_grouping()
    {
        var shown = Folder("fotos");
        var excluded = Folder("archivo");
        using (var picture = Picture(1)) Save(picture, shown, "a.png");
        // The token is upper case and the name lower case, so the test expects the wildcard match
        // to ignore case.
        CopyTo(Path.Combine(shown, "a.png"), shown, "a_thumb_1.png");
        // A 4x4 PNG is smaller than the 1024-byte minimum, so it and its copy are dropped before
        // grouping.
        using (var tiny = new Image<Rgb24>(4, 4)) Save(tiny, shown, "tiny.png");
        CopyTo(Path.Combine(shown, "tiny.png"), shown, "tiny2.png");
        using (var inside = Picture(2)) Save(inside, excluded, "x.png");
        CopyTo(Path.Combine(excluded, "x.png"), excluded, "x_copia.png");
        using (var across = Picture(3)) Save(across, excluded, "y.png");
        CopyTo(Path.Combine(excluded, "y.png"), shown, "y.png");
        // A leading dot marks a file hidden on Linux, as the Hidden attribute does on Windows.
        CopyTo(Path.Combine(excluded, "y.png"), shown, ".y_oculta.png");

        var result = await Scan(new ScanOptions
        {
            MinimumFileSizeBytes = 1024,
            ExcludedPathTokens = ["*THUMB*"],
            MatchExclusionsAgainstFullPath = false,
            SelfScanExcludedRoots = [excluded]
        }, shown, excluded);

        // Only the pair of y.png copies survives: it spans both roots, while the x pair lies
        // wholly inside the excluded root.
        Assert.Equal(["y.png", "y.png"], Names(Assert.Single(result.Groups)));
        // Counts are taken after filtering: only a.png and y.png remain in the shown root, and all
        // three files in the excluded root are kept.
        Assert.Equal(2, result.FilesPerRoot[shown]);
        Assert.Equal(3, result.FilesPerRoot[excluded]);
        // A whole drive marked "No self-scan" (here the file system's root) holds every group.
        Assert.Empty((await Scan(new ScanOptions { SelfScanExcludedRoots = [Path.GetPathRoot(shown)!] }, shown, excluded)).Groups);
    }

    [Fact]
    public async Task A_second_exact_scan_takes_its_hashes_from_the_cache()
    {
        var root = Folder("fotos");
        using (var picture = Picture(1)) Save(picture, root, "a.png");
        var copy = CopyTo(Path.Combine(root, "a.png"), root, "b.png");
        // The first scan hashes both files and stores the hashes in the cache.
        Assert.Single((await Scan(new ScanOptions(), root)).Groups);

        // A cached hash that no longer matches the content proves the second scan did not reread it.
        var info = new FileInfo(copy);
        // The entry keeps the file's real length and write time, so the scanner treats it as
        // current.
        await _cache.PutHashAsync(copy, info.Length, info.LastWriteTimeUtc, "00", CancellationToken.None);

        // The copy's cached hash now differs from the original's, so no group forms.
        Assert.Empty((await Scan(new ScanOptions(), root)).Groups);
    }

    [Fact]
    public async Task Cancelling_ends_the_scan_with_OperationCanceledException()
    {
        var root = Folder("fotos");
        using (var picture = Picture(1)) Save(picture, root, "a.png");
        CopyTo(Path.Combine(root, "a.png"), root, "b.png");
        using var cancellation = new CancellationTokenSource();
        var progress = new CancelOnReport(cancellation);

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new ImageDuplicateScanner(_cache).ScanAsync([root], new ScanOptions(), progress, cancellation.Token));
        // Shows the scan reached at least one progress report before the cancellation took effect.
        Assert.True(progress.Reports > 0);
    }

    [Fact]
    public async Task A_reset_pause_gate_holds_the_scan_until_it_is_set()
    {
        var root = Folder("fotos");
        using (var picture = Picture(1)) Save(picture, root, "a.png");
        CopyTo(Path.Combine(root, "a.png"), root, "b.png");
        using var gate = new ManualResetEventSlim(initialState: false);

        // Runs on another thread so the test can watch it while the gate starts unset.
        var scan = Task.Run(() => Scan(new ScanOptions { PauseGate = gate }, root));
        await Task.Delay(500);
        // Timing-based: half a second is taken as long enough for an unblocked scan of two files
        // to have finished.
        Assert.False(scan.IsCompleted);

        gate.Set();
        Assert.Single((await scan).Groups);
    }

    /// <summary>
    /// Cancels the shared source on every report; calls after the first have no further effect, and
    /// Reports counts them all.
    /// </summary>
    private sealed class CancelOnReport(CancellationTokenSource cancellation) : IProgress<ScanProgress>
    {
        public int Reports { get; private set; }

        public void Report(ScanProgress value)
        {
            Reports++;
            cancellation.Cancel();
        }
    }
}
