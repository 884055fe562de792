/*
 * Wraps another IHashCache so that any failure from it, other than cancellation, switches the
 * wrapper off for good instead of reaching the scan. Each public method first checks the shared
 * disabled flag and then forwards to the inner cache. On an exception it calls Disable and answers
 * as a cache miss (null) or as a write that did nothing, while cancellation is rethrown untouched.
 * Once disabled, later calls return at once without touching the inner cache, so callers fall back
 * to computing hashes themselves.
 */
using ImageTwinPro.Core.Interfaces;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.Infrastructure.Services;

/// <summary>
/// Aísla a la caché persistente del camino principal de análisis.
///
/// Si SQLite rechaza la base existente o entra en un estado inusable, el escaneo
/// continúa con cálculo directo en lugar de degradarse a árbol vacío/sin resultados.
/// </summary>
public sealed class ResilientHashCache : IHashCache
{
    /// <summary>
    /// The wrapped cache; every read and write goes to it while the flag is clear.
    /// </summary>
    private readonly IHashCache _inner;
    /// <summary>
    /// Optional callback, called at most once with a message and the exception that caused it, when
    /// the cache is switched off.
    /// </summary>
    private readonly Action<string, Exception>? _onDisabled;
    /// <summary>
    /// 0 while active and 1 once disabled; only Disable sets it and nothing resets it. It is an int
    /// so that Interlocked and Volatile can operate on it.
    /// </summary>
    private int _disabled;

    public ResilientHashCache(IHashCache inner, Action<string, Exception>? onDisabled = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _onDisabled = onDisabled;
    }

    /// <summary>
    /// A volatile read, so a flag set by a failing call on another thread is seen by calls running
    /// at the same time.
    /// </summary>
    public bool IsDisabled =>
        Volatile.Read(ref _disabled) != 0;

    public async Task InitializeAsync(
        CancellationToken cancellationToken = default)
    {
        // After a failure, a later initialization attempt is skipped rather than retried.
        if (IsDisabled)
        {
            return;
        }

        try
        {
            await _inner
                .InitializeAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than disabling the cache, because a cancelled scan
            // says nothing about the database's health.
            throw;
        }
        catch (Exception exception)
        {
            // A failed initialization is swallowed; every later call then returns early as a miss
            // or an ignored write.
            Disable(
                "La caché SQLite no pudo inicializarse. " +
                "El análisis continuará sin caché persistente.",
                exception);
        }
    }

    public async Task<string?> TryGetHashAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        CancellationToken cancellationToken)
    {
        if (IsDisabled)
        {
            return null;
        }

        try
        {
            return await _inner
                .TryGetHashAsync(
                    path,
                    length,
                    lastWriteUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Disable(
                "La caché SHA-256 dejó de estar disponible. " +
                "El análisis continuará recalculando hashes.",
                exception);

            // Reported as a miss so the caller recomputes the SHA-256 instead of failing.
            return null;
        }
    }

    public async Task PutHashAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        string sha256,
        CancellationToken cancellationToken)
    {
        if (IsDisabled)
        {
            return;
        }

        try
        {
            await _inner
                .PutHashAsync(
                    path,
                    length,
                    lastWriteUtc,
                    sha256,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // The caller does not see a write failure; the value is simply not persisted.
            Disable(
                "La caché SHA-256 no pudo actualizarse. " +
                "El análisis continuará sin escribir caché.",
                exception);
        }
    }

    public async Task<PerceptualFingerprint?> TryGetPerceptualAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        CancellationToken cancellationToken)
    {
        if (IsDisabled)
        {
            return null;
        }

        try
        {
            return await _inner
                .TryGetPerceptualAsync(
                    path,
                    length,
                    lastWriteUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Disable(
                "La caché visual dejó de estar disponible. " +
                "El análisis continuará recalculando huellas perceptuales.",
                exception);

            // Same fallback as the SHA-256 read: a miss makes the caller compute the perceptual
            // fingerprint again.
            return null;
        }
    }

    public async Task PutPerceptualAsync(
        string path,
        long length,
        DateTime lastWriteUtc,
        PerceptualFingerprint fingerprint,
        CancellationToken cancellationToken)
    {
        if (IsDisabled)
        {
            return;
        }

        try
        {
            await _inner
                .PutPerceptualAsync(
                    path,
                    length,
                    lastWriteUtc,
                    fingerprint,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Disable(
                "La caché visual no pudo actualizarse. " +
                "El análisis continuará sin escribir caché.",
                exception);
        }
    }

    private void Disable(
        string context,
        Exception exception)
    {
        // Exchange returns the previous value. When several calls fail at once, only the first one
        // sees 0, logs and invokes the callback; the others return here.
        if (Interlocked.Exchange(ref _disabled, 1)
            != 0)
        {
            return;
        }

        System.Diagnostics.Trace.WriteLine(
            $"[ImageTwin Pro] {context}{Environment.NewLine}{exception}");

        // The flag is already set when the callback runs, so an exception thrown by it is
        // swallowed and the cache stays disabled.
        try
        {
            _onDisabled?.Invoke(
                context,
                exception);
        }
        catch
        {
            // Nunca dejar que el reporter falle dentro de un fallback.
        }
    }
}
