/*
 * Tests the SQLite-backed hash cache and the wrapper that turns cache failures into misses. Each
 * test instance gets its own temporary folder, which is deleted after the pooled SQLite
 * connections are released. Entries are keyed by path, length and last-write time, and the tests
 * show the path matches without regard to case while the other two must match exactly. A counting
 * stub that always throws shows that the wrapper switches itself off after one failure and reports
 * it once, but lets cancellation through.
 */
using ImageTwinPro.Core.Interfaces;
using ImageTwinPro.Core.Models;
using ImageTwinPro.Infrastructure.Services;

namespace ImageTwinPro.Tests;

public sealed class HashCacheTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets a fresh folder and
    /// database.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("itp-cache-").FullName;
    /// <summary>
    /// A fixed UTC last-write time shared by the tests as part of every cache key.
    /// </summary>
    private static readonly DateTime Written = new(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

    public void Dispose()
    {
        // Pooled connections can keep the database file open; clearing them first lets the
        // recursive delete remove the folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Sqlite_round_trips_hashes_and_fingerprints_and_misses_on_a_changed_file()
    {
        var cache = new SqliteHashCache(Path.Combine(_folder, "cache.db"));
        await cache.InitializeAsync();
        var fingerprint = new PerceptualFingerprint(11, 22, 640, 480, [11, 33], [22, 44], [55], []);

        await cache.PutHashAsync("C:\\Fotos\\a.jpg", 1234, Written, "ABCD", CancellationToken.None);
        await cache.PutPerceptualAsync("C:\\Fotos\\a.jpg", 1234, Written, fingerprint, CancellationToken.None);

        // A lookup with a differently cased path still hits.
        Assert.Equal("ABCD", await cache.TryGetHashAsync("c:\\fotos\\A.JPG", 1234, Written, CancellationToken.None));
        var read = await cache.TryGetPerceptualAsync("C:\\Fotos\\a.jpg", 1234, Written, CancellationToken.None);
        Assert.NotNull(read);
        Assert.Equal((11UL, 22UL, 640, 480), (read.PHash, read.DHash, read.PixelWidth, read.PixelHeight));
        Assert.Equal([11UL, 33UL], read.PHashVariants!);
        Assert.Equal([55UL], read.CropPHashVariants!);
        Assert.Empty(read.CropDHashVariants!);

        // Changing the length by one byte, or the write time by one second or even one tick, makes
        // the lookup miss.
        Assert.Null(await cache.TryGetHashAsync("C:\\Fotos\\a.jpg", 1235, Written, CancellationToken.None));
        Assert.Null(await cache.TryGetHashAsync("C:\\Fotos\\a.jpg", 1234, Written.AddSeconds(1), CancellationToken.None));
        Assert.Null(await cache.TryGetPerceptualAsync("C:\\Fotos\\a.jpg", 1234, Written.AddTicks(1), CancellationToken.None));
    }

    [Fact]
    public async Task Sqlite_moves_a_file_that_is_not_a_database_aside_and_recreates_it()
    {
        var path = Path.Combine(_folder, "cache.db");
        // 4096 bytes of text cannot be read as a SQLite database, so setup has to handle an
        // unusable file.
        await File.WriteAllTextAsync(path, new string('x', 4096));
        var cache = new SqliteHashCache(path);

        await cache.InitializeAsync();
        await cache.PutHashAsync("a.jpg", 1, Written, "FF", CancellationToken.None);

        Assert.Equal("FF", await cache.TryGetHashAsync("a.jpg", 1, Written, CancellationToken.None));
        // Initialisation renamed the unusable file to cache.db.corrupt_* and built a new database
        // at the original path.
        Assert.Single(Directory.GetFiles(_folder, "cache.db.corrupt_*"));
    }

    [Fact]
    public async Task Resilient_disables_itself_once_and_stops_calling_the_inner_cache()
    {
        var inner = new FailingCache();
        var reports = new List<string>();
        // The callback gets a context string and the exception, and the test keeps only the
        // contexts.
        var cache = new ResilientHashCache(inner, (context, _) => reports.Add(context));

        await cache.InitializeAsync();
        Assert.Null(await cache.TryGetHashAsync("a.jpg", 1, Written, CancellationToken.None));
        await cache.PutHashAsync("a.jpg", 1, Written, "FF", CancellationToken.None);
        Assert.Null(await cache.TryGetPerceptualAsync("a.jpg", 1, Written, CancellationToken.None));
        await cache.PutPerceptualAsync("a.jpg", 1, Written, new PerceptualFingerprint(1, 2, 3, 4), CancellationToken.None);

        Assert.True(cache.IsDisabled);
        // Only InitializeAsync reached the inner cache; after that the lookups return null and the
        // stores do nothing.
        Assert.Equal(1, inner.Calls);
        Assert.Single(reports);
    }

    [Fact]
    public async Task Resilient_lets_cancellation_through()
    {
        var cache = new ResilientHashCache(new FailingCache(new OperationCanceledException()));

        await Assert.ThrowsAsync<OperationCanceledException>(() => cache.InitializeAsync());
        // A cancellation is thrown again to the caller and does not switch the cache off.
        Assert.False(cache.IsDisabled);
    }

    /// <summary>
    /// Every member throws the given exception, or an IOException if none is given, and counts how
    /// often it was called.
    /// </summary>
    private sealed class FailingCache(Exception? failure = null) : IHashCache
    {
        public int Calls { get; private set; }

        /// <summary>
        /// Fail throws before it can return a Task, so the non-async members throw at the call
        /// itself, while the async ones return a faulted task.
        /// </summary>
        private Task Fail() { Calls++; throw failure ?? new IOException("disk gone"); }

        public Task InitializeAsync(CancellationToken cancellationToken = default) => Fail();
        public async Task<string?> TryGetHashAsync(string path, long length, DateTime lastWriteUtc, CancellationToken cancellationToken) { await Fail(); return null; }
        public Task PutHashAsync(string path, long length, DateTime lastWriteUtc, string sha256, CancellationToken cancellationToken) => Fail();
        public async Task<PerceptualFingerprint?> TryGetPerceptualAsync(string path, long length, DateTime lastWriteUtc, CancellationToken cancellationToken) { await Fail(); return null; }
        public Task PutPerceptualAsync(string path, long length, DateTime lastWriteUtc, PerceptualFingerprint fingerprint, CancellationToken cancellationToken) => Fail();
    }
}
