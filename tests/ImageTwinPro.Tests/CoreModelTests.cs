/*
 * Checks the rules of the duplicate-group, quality, scan-result, progress, fingerprint and EXIF
 * models by building small in-memory objects and asserting on their computed properties. Several
 * tests subscribe to PropertyChanged to show that changing a flag on one file makes its group
 * recompute and announce its totals.
 */
using System.ComponentModel;
using ImageTwinPro.Core.Models;
using ImageTwinPro.Core.Services;

namespace ImageTwinPro.Tests;

public class CoreModelTests
{
    /// <summary>
    /// Builds a file under a relative "fotos" folder with the given size; the keep argument marks
    /// it as the group's recommended keeper.
    /// </summary>
    private static ImageFileInfo File(string name, long length, bool keep = false) =>
        new() { FullPath = Path.Combine("fotos", name), Length = length, IsRecommendedKeep = keep };

    [Fact]
    public void RecoverableBytes_keeps_the_recommended_file_and_leaves_out_pinned_and_protected()
    {
        // Only a (100) and c (300) count at first: b is the recommended keeper, d is pinned and e
        // is protected, so 100 + 300 = 400.
        var files = new[] { File("a.jpg", 100), File("b.jpg", 200, keep: true), File("c.jpg", 300), File("d.jpg", 400), File("e.jpg", 500) };
        files[3].IsPinnedKeep = true;
        files[4].IsProtected = true;
        var group = new DuplicateGroup { Key = "k", IsExact = true, Files = files };
        var raised = new List<string?>();
        // Records every property name the group announces, so the test can see which totals are
        // raised when a file's flag changes.
        group.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        Assert.Equal(400, group.RecoverableBytes);

        files[4].IsProtected = false;
        // Unprotecting e adds its 500 bytes, giving 400 + 500 = 900.
        Assert.Equal(900, group.RecoverableBytes);
        Assert.Contains(nameof(DuplicateGroup.RecoverableBytes), raised);

        var exif = new DuplicateGroup { Key = "e", IsExifMatch = true, Files = [File("x.jpg", 10), File("y.jpg", 20)] };
        // The files in an EXIF-match group count as 0 recoverable bytes even though none of them
        // is kept, pinned or protected.
        Assert.Equal(0, exif.RecoverableBytes);
    }

    /// <summary>
    /// The cut-offs are 97, 92 and 85: priority 1 from 97 up, 2 from 92, 3 from 85 and 4 below
    /// that, and review is needed from priority 3, that is, below 92.
    /// </summary>
    [Theory]
    [InlineData(97.0, 1, false)]
    [InlineData(96.9, 2, false)]
    [InlineData(92.0, 2, false)]
    [InlineData(91.9, 3, true)]
    [InlineData(85.0, 3, true)]
    [InlineData(84.9, 4, true)]
    public void ReviewPriority_and_NeedsReview_follow_the_similarity_cut_offs(double similarity, int priority, bool needsReview)
    {
        var group = new DuplicateGroup { Key = "s", GroupSimilarity = similarity, Files = [File("a.jpg", 1), File("b.jpg", 1)] };

        Assert.Equal(priority, group.ReviewPriority);
        Assert.Equal(needsReview, group.NeedsReview);
    }

    [Fact]
    public void Exact_and_exif_groups_take_the_ends_of_the_review_order()
    {
        // The group kind decides the result: exact groups get priority 0 and no review even at
        // similarity 10, and EXIF groups get 4 and a review even at 100.
        var exact = new DuplicateGroup { Key = "x", IsExact = true, GroupSimilarity = 10, Files = [] };
        var exif = new DuplicateGroup { Key = "e", IsExifMatch = true, GroupSimilarity = 100, Files = [] };

        Assert.Equal(0, exact.ReviewPriority);
        Assert.False(exact.NeedsReview);
        Assert.Equal(4, exif.ReviewPriority);
        Assert.True(exif.NeedsReview);
    }

    [Fact]
    public void Ticking_a_file_raises_the_group_selection_totals()
    {
        var files = new[] { File("a.jpg", 100), File("b.jpg", 200) };
        var group = new DuplicateGroup { Key = "k", IsExact = true, Files = files };
        var raised = new List<string?>();
        group.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Setting the flag on the file alone is enough for the group to update SelectedCount and
        // SelectedBytes and to announce the change.
        files[1].IsSelectedForDeletion = true;

        Assert.Contains(nameof(DuplicateGroup.SelectedCount), raised);
        Assert.Equal(1, group.SelectedCount);
        Assert.Equal(200, group.SelectedBytes);
    }

    [Fact]
    public void Quality_penalises_small_images()
    {
        // Three bytes per pixel keeps the data density and sharpness the same at every size, so
        // only the pixel count changes the score.
        ImageFileInfo Sized(int side) => new() { FullPath = "a.png", Length = side * side * 3L, PixelWidth = side, PixelHeight = side, SharpnessScore = 80 };

        var large = ImageQualityEvaluator.Evaluate(Sized(1400));
        var medium = ImageQualityEvaluator.Evaluate(Sized(1000));
        var small = ImageQualityEvaluator.Evaluate(Sized(700));

        Assert.True(large > medium && medium > small);
        // 700 px loses the full 18 points on top of its lower resolution score.
        Assert.True(medium - small > 9);
    }

    [Fact]
    public void Quality_ranks_formats_and_data_density()
    {
        // At 4000 x 3000 (12,000,000 pixels), 3,000,000 bytes is 0.25 bytes per pixel, 6,000,000
        // is 0.5 and 200,000 is about 0.017.
        ImageFileInfo Photo(string name, long length) => new() { FullPath = name, Length = length, PixelWidth = 4000, PixelHeight = 3000, SharpnessScore = 70 };

        var tiff = ImageQualityEvaluator.Evaluate(Photo("a.tif", 3_000_000));
        var webp = ImageQualityEvaluator.Evaluate(Photo("a.webp", 3_000_000));
        var jpeg = ImageQualityEvaluator.Evaluate(Photo("a.jpg", 3_000_000));
        var gif = ImageQualityEvaluator.Evaluate(Photo("a.gif", 3_000_000));
        Assert.True(tiff > webp && webp > jpeg && jpeg > gif);

        var dense = ImageQualityEvaluator.Evaluate(Photo("a.jpg", 6_000_000));
        var starved = ImageQualityEvaluator.Evaluate(Photo("a.jpg", 200_000));
        Assert.True(dense > jpeg && jpeg > starved);
    }

    [Fact]
    public void Result_progress_and_fingerprint_rules_hold_at_their_edges()
    {
        // Two of the three 10-byte files are not the keeper, giving 2 duplicates and 20 bytes; the
        // empty group adds nothing.
        var groups = new[]
        {
            new DuplicateGroup { Key = "a", IsExact = true, Files = [File("a.jpg", 10), File("b.jpg", 10, keep: true), File("c.jpg", 10)] },
            new DuplicateGroup { Key = "e", Files = [] }
        };
        var result = new ScanResult { Groups = groups, FilesPerRoot = new Dictionary<string, long>() };
        Assert.Equal(2, result.DuplicateFiles);
        Assert.Equal(20, result.RecoverableBytes);

        // A zero third argument gives 0 percent, and a second argument above the third is capped
        // at 100 percent.
        Assert.Equal(0, new ScanProgress("x", 5, 0).Percentage);
        Assert.Equal(100, new ScanProgress("x", 12, 10).Percentage);

        var plain = new PerceptualFingerprint(1, 2, 10, 10);
        // With no variant lists, the effective pHash variants contain only the main pHash and the
        // crop variants are empty.
        Assert.Equal([1UL], plain.EffectivePHashVariants);
        Assert.Empty(plain.EffectiveCropPHashVariants);
    }

    [Fact]
    public void Exif_texts_and_signature_follow_the_fields_present()
    {
        // 0.004 s is shown as "1/250 s". The two records differ in the case and padding of the
        // make, in exposure and in orientation, yet their signatures match.
        var exif = new ExifMetadata { CameraMake = " canon ", ExposureSeconds = 0.004, FNumber = 2.8, Orientation = 6 };
        var other = new ExifMetadata { CameraMake = "CANON", ExposureSeconds = 2, FNumber = 2.8 };

        Assert.Equal("1/250 s", exif.ExposureText);
        Assert.Equal("2 s", other.ExposureText);
        Assert.Equal(exif.ComparisonSignature, other.ComparisonSignature);
        // Orientation on its own does not count as useful data.
        Assert.False(new ExifMetadata { Orientation = 3 }.HasUsefulData);
        Assert.Equal("Sin datos de cámara", new ExifMetadata().CameraText);
    }
}
