/*
 * Persists SHA-256 hashes and perceptual fingerprints of files in a local SQLite database, keyed
 * by path and valid only while the file's length and last-write ticks still match. InitializeAsync
 * must run first. It creates or upgrades the two tables, and if SQLite reports the file as corrupt
 * or not a database, it moves the files aside and builds a fresh one. Every operation opens its
 * own connection from the shared connection string, and writes are serialized through one
 * semaphore while reads are not. Perceptual rows store hashes as decimal text and comma-separated
 * variant lists, and a row from another fingerprint version reads as a miss.
 */
using Microsoft.Data.Sqlite;
using ImageTwinPro.Core.Interfaces;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.Infrastructure.Services;

public sealed class SqliteHashCache : IHashCache
{
    /// <summary>
    /// Written into every perceptual row. A row whose stored version differs reads as a miss, so
    /// the fingerprint is recomputed and the upsert overwrites the row with this version.
    /// </summary>
    private const int PerceptualFingerprintVersion = 3;
    private readonly string _databasePath;
    private readonly string _connectionString;
    /// <summary>
    /// Lets only one writer run at a time within this instance. Other instances or processes are
    /// not covered and rely on SQLite's own locking and the busy timeout.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public SqliteHashCache(string databasePath)
    {
        _databasePath = databasePath;

        var directory = Path.GetDirectoryName(databasePath)!;
        // Created up front because SQLite can create the database file in ReadWriteCreate mode but
        // not its missing parent folders.
        Directory.CreateDirectory(directory);

        // DefaultTimeout is the command timeout, in seconds, for every command created on these
        // connections.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 5
        };

        _connectionString = builder.ToString();
    }

    public async Task InitializeAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the two corruption codes trigger recovery; any other SqliteException or error
            // propagates to the caller.
            await InitializeCoreAsync(cancellationToken);
        }
        catch (SqliteException exception)
            when (exception.SqliteErrorCode is SQLitePCL.raw.SQLITE_CORRUPT or SQLitePCL.raw.SQLITE_NOTADB)
        {
            // La caché no debe bloquear la aplicación.
            // Se recrea la base local y se continúa.
            RecoverCorruptDatabase();

            // Second attempt on a fresh file. If it also fails, the exception propagates.
            await InitializeCoreAsync(cancellationToken);
        }
    }

    private async Task InitializeCoreAsync(
        CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        var command = connection.CreateCommand();

        // WAL lets readers go on while one writer commits, and busy_timeout makes a locked
        // database wait up to 5000 ms before failing. COLLATE NOCASE on path makes paths that
        // differ only in ASCII letter case share one row. IF NOT EXISTS lets the script rerun
        // without error on an existing database, but it never changes the columns of a table that
        // already exists.
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=NORMAL;
            PRAGMA busy_timeout=5000;

            CREATE TABLE IF NOT EXISTS hash_cache (
                path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                length INTEGER NOT NULL,
                last_write_utc_ticks INTEGER NOT NULL,
                sha256 TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_hash_cache_state
            ON hash_cache(length, last_write_utc_ticks);

            CREATE TABLE IF NOT EXISTS perceptual_cache (
                path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                length INTEGER NOT NULL,
                last_write_utc_ticks INTEGER NOT NULL,
                phash TEXT NOT NULL,
                dhash TEXT NOT NULL,
                pixel_width INTEGER NOT NULL,
                pixel_height INTEGER NOT NULL,
                fingerprint_version INTEGER NOT NULL DEFAULT 1,
                phash_variants TEXT NOT NULL DEFAULT '',
                dhash_variants TEXT NOT NULL DEFAULT '',
                crop_phash_variants TEXT NOT NULL DEFAULT '',
                crop_dhash_variants TEXT NOT NULL DEFAULT ''
            );

            CREATE INDEX IF NOT EXISTS ix_perceptual_cache_state
            ON perceptual_cache(length, last_write_utc_ticks);
            """;

        try
        {
            // Any SqliteException from the full script leads to the reduced script below, on the
            // same command and connection.
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (SqliteException)
        {
            // Fallback conservador: esquema mínimo sin índices.
            // Las columnas adicionales se agregan a continuación.
            command.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA synchronous=NORMAL;
                PRAGMA busy_timeout=5000;
                CREATE TABLE IF NOT EXISTS hash_cache (
                    path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                    length INTEGER NOT NULL,
                    last_write_utc_ticks INTEGER NOT NULL,
                    sha256 TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS perceptual_cache (
                    path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                    length INTEGER NOT NULL,
                    last_write_utc_ticks INTEGER NOT NULL,
                    phash TEXT NOT NULL,
                    dhash TEXT NOT NULL,
                    pixel_width INTEGER NOT NULL,
                    pixel_height INTEGER NOT NULL
                );
                """;

            // The reduced script creates only the base columns and no indexes; the
            // EnsureColumnAsync calls below add the missing columns in either case.
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // An existing table is left as it is by CREATE TABLE, so these calls give a table from an
        // older or reduced schema the five newer columns. Each call adds a column only if
        // table_info does not list it, using the same declaration as the full script.
        await EnsureColumnAsync(connection, "perceptual_cache", "fingerprint_version", "INTEGER NOT NULL DEFAULT 1", cancellationToken);
        await EnsureColumnAsync(connection, "perceptual_cache", "phash_variants", "TEXT NOT NULL DEFAULT ''", cancellationToken);
        await EnsureColumnAsync(connection, "perceptual_cache", "dhash_variants", "TEXT NOT NULL DEFAULT ''", cancellationToken);
        await EnsureColumnAsync(connection, "perceptual_cache", "crop_phash_variants", "TEXT NOT NULL DEFAULT ''", cancellationToken);
        await EnsureColumnAsync(connection, "perceptual_cache", "crop_dhash_variants", "TEXT NOT NULL DEFAULT ''", cancellationToken);
    }

    /// <summary>
    /// Table and column names are spliced into the SQL text because SQLite accepts parameters only
    /// for values, not for identifiers.
    /// </summary>
    private static async Task EnsureColumnAsync(SqliteConnection connection, string table, string column, string declaration, CancellationToken cancellationToken)
    {
        var pragma = connection.CreateCommand();
        pragma.CommandText = $"PRAGMA table_info({table});";
        await using var reader = await pragma.ExecuteReaderAsync(cancellationToken);
        var exists = false;
        while (await reader.ReadAsync(cancellationToken))
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                exists = true;
                break;
            }
        }

        await reader.DisposeAsync();
        if (exists) return;
        var add = connection.CreateCommand();
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {declaration};";
        await add.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Moves the main database file and its -wal and -shm companions out of the way, so the retried
    /// initialization starts from an empty file.
    /// </summary>
    private void RecoverCorruptDatabase()
    {
        // One timestamp is shared by all three files, so a backup set keeps matching names, such
        // as the path plus ".corrupt_" plus the timestamp plus "-wal". The overwrite option
        // replaces an older backup taken within the same second.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Pooled connections keep the damaged file open: on Windows the move below would fail, and
        // the retry would reuse a handle to the old file.
        SqliteConnection.ClearAllPools();

        foreach (var suffix in new[]
        {
            string.Empty,
            "-wal",
            "-shm"
        })
        {
            var file = _databasePath + suffix;

            // A companion file may be absent, for example when no WAL was written, so a missing
            // file is skipped.
            if (!File.Exists(file))
            {
                continue;
            }

            try
            {
                var backup =
                    _databasePath
                    + ".corrupt_"
                    + timestamp
                    + suffix;

                File.Move(
                    file,
                    backup,
                    overwrite: true);
            }
            catch
            {
                // If the move fails, deleting the file still gets the damaged data out of the way.
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // Si el archivo está bloqueado por otro proceso,
                    // SQLite terminará reportando el error antes de
                    // activar el fallback sin caché.
                }
            }
        }
    }
    public async Task<string?> TryGetHashAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        CancellationToken cancellationToken)
    {
        // Reads take no write lock; WAL lets them run while a write is in progress.
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        var command = connection.CreateCommand();
        // A hit needs path, length and ticks all equal. For example, a row stored with length 2048
        // misses once the file measures 2050 bytes, and ticks compare at 100-nanosecond precision.
        command.CommandText = """
            SELECT sha256
            FROM hash_cache
            WHERE path = $path
              AND length = $length
              AND last_write_utc_ticks = $ticks
            LIMIT 1;
            """;

        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$length", length);
        command.Parameters.AddWithValue("$ticks", lastWriteUtc.Ticks);

        // ExecuteScalarAsync yields null when no row matches, and the cast passes that through as
        // a miss.
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return (string?)result;
    }

    public async Task PutHashAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        string sha256,
        CancellationToken cancellationToken)
    {
        // Acquired before the try, so a wait cancelled by the token never reaches Release for a
        // slot it did not take.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);

            var command = connection.CreateCommand();
            // Upsert on path: a file whose content changed overwrites its old row instead of
            // adding a second one.
            command.CommandText = """
                INSERT INTO hash_cache(path, length, last_write_utc_ticks, sha256)
                VALUES($path, $length, $ticks, $sha256)
                ON CONFLICT(path) DO UPDATE SET
                    length = excluded.length,
                    last_write_utc_ticks = excluded.last_write_utc_ticks,
                    sha256 = excluded.sha256;
                """;

            command.Parameters.AddWithValue("$path", path);
            command.Parameters.AddWithValue("$length", length);
            command.Parameters.AddWithValue("$ticks", lastWriteUtc.Ticks);
            command.Parameters.AddWithValue("$sha256", sha256);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<PerceptualFingerprint?> TryGetPerceptualAsync(string path, long length, DateTime lastWriteUtc, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT phash, dhash, pixel_width, pixel_height, fingerprint_version, phash_variants, dhash_variants, crop_phash_variants, crop_dhash_variants
            FROM perceptual_cache
            WHERE path = $path
              AND length = $length
              AND last_write_utc_ticks = $ticks
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$length", length);
        command.Parameters.AddWithValue("$ticks", lastWriteUtc.Ticks);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row for this path, length and ticks means a miss.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // Hashes are stored as the decimal text of a ulong; text that does not parse turns the row
        // into a miss rather than an error.
        if (!ulong.TryParse(reader.GetString(0), out var phash) || !ulong.TryParse(reader.GetString(1), out var dhash)) return null;
        // NULL counts as version 1, the same as the column default for rows added before the
        // version column existed.
        var version = reader.IsDBNull(4) ? 1 : reader.GetInt32(4);
        if (version != PerceptualFingerprintVersion) return null;
        // The main-hash variant lists fall back to the single main hash when they are empty or
        // unparsable; for example, '' with a phash of 42 becomes [42]. The crop lists may stay
        // empty.
        var phashVariants = ParseHashList(reader.IsDBNull(5) ? string.Empty : reader.GetString(5), phash);
        var dhashVariants = ParseHashList(reader.IsDBNull(6) ? string.Empty : reader.GetString(6), dhash);
        var cropPVariants = ParseHashListAllowEmpty(reader.IsDBNull(7) ? string.Empty : reader.GetString(7));
        var cropDVariants = ParseHashListAllowEmpty(reader.IsDBNull(8) ? string.Empty : reader.GetString(8));
        return new PerceptualFingerprint(phash, dhash, reader.GetInt32(2), reader.GetInt32(3), phashVariants, dhashVariants, cropPVariants, cropDVariants);
    }

    public async Task PutPerceptualAsync(string path, long length, DateTime lastWriteUtc, PerceptualFingerprint fingerprint, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);
            var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO perceptual_cache(
                    path, length, last_write_utc_ticks, phash, dhash, pixel_width, pixel_height,
                    fingerprint_version, phash_variants, dhash_variants, crop_phash_variants, crop_dhash_variants)
                VALUES($path, $length, $ticks, $phash, $dhash, $width, $height, $version, $pvariants, $dvariants, $croppvariants, $cropdvariants)
                ON CONFLICT(path) DO UPDATE SET
                    length = excluded.length,
                    last_write_utc_ticks = excluded.last_write_utc_ticks,
                    phash = excluded.phash,
                    dhash = excluded.dhash,
                    pixel_width = excluded.pixel_width,
                    pixel_height = excluded.pixel_height,
                    fingerprint_version = excluded.fingerprint_version,
                    phash_variants = excluded.phash_variants,
                    dhash_variants = excluded.dhash_variants,
                    crop_phash_variants = excluded.crop_phash_variants,
                    crop_dhash_variants = excluded.crop_dhash_variants;
                """;
            command.Parameters.AddWithValue("$path", path);
            command.Parameters.AddWithValue("$length", length);
            command.Parameters.AddWithValue("$ticks", lastWriteUtc.Ticks);
            command.Parameters.AddWithValue("$phash", fingerprint.PHash.ToString());
            command.Parameters.AddWithValue("$dhash", fingerprint.DHash.ToString());
            command.Parameters.AddWithValue("$width", fingerprint.PixelWidth);
            command.Parameters.AddWithValue("$height", fingerprint.PixelHeight);
            // Stamps the row with this class's current version constant, which is what the read
            // path compares against.
            command.Parameters.AddWithValue("$version", PerceptualFingerprintVersion);
            // Each variant list is written deduplicated and comma-joined; an empty list stores ''.
            command.Parameters.AddWithValue("$pvariants", SerializeHashList(fingerprint.EffectivePHashVariants));
            command.Parameters.AddWithValue("$dvariants", SerializeHashList(fingerprint.EffectiveDHashVariants));
            command.Parameters.AddWithValue("$croppvariants", SerializeHashList(fingerprint.EffectiveCropPHashVariants));
            command.Parameters.AddWithValue("$cropdvariants", SerializeHashList(fingerprint.EffectiveCropDHashVariants));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { _writeLock.Release(); }
    }
    /// <summary>
    /// For example, [5, 7, 5] becomes "5,7".
    /// </summary>
    private static string SerializeHashList(IEnumerable<ulong> values) => string.Join(',', values.Distinct());
    /// <summary>
    /// Parses a comma list leniently: blank entries and whitespace are dropped, tokens that are not
    /// a ulong are skipped, and duplicates are removed. "3, x,,3,9" gives [3, 9], and "" gives an
    /// empty array.
    /// </summary>
    private static IReadOnlyList<ulong> ParseHashListAllowEmpty(string value) => value
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(item => ulong.TryParse(item, out var parsed) ? (ulong?)parsed : null)
        .Where(item => item.HasValue).Select(item => item!.Value).Distinct().ToArray();
    private static IReadOnlyList<ulong> ParseHashList(string value, ulong fallback)
    {
        var parsed = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => ulong.TryParse(item, out var hash) ? (ulong?)hash : null)
            .Where(item => item.HasValue).Select(item => item!.Value).Distinct().ToArray();
        // Never returns an empty list: when nothing parses, it returns only the fallback hash.
        return parsed.Length > 0 ? parsed : [fallback];
    }
}
