/*
 * Holds the state and commands behind the duplicate-image window: a normalized, non-overlapping
 * folder list, the scan lifecycle, the result groups shown through a filtered and sorted view, and
 * the selection, Recycle Bin and CSV actions on them. StartScanAsync owns _cts and _pauseGate for
 * the length of one scan, hands the gate and options to the scanner on the thread pool, then turns
 * each returned group into a reviewable one through ApplyProtectionState, ApplyKeepRecommendation
 * and AddGroup. IsScanning and IsFileOperation together form IsBusy, which most command guards and
 * AddFolders check, so folders and results are not changed mid-operation. Totals such as
 * _recoverableBytes are recounted after bulk changes, either directly or once per dispatcher pass
 * through Group_PropertyChanged, and most state-changing actions end with SaveRecoverySnapshot.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using ImageTwinPro.App.Services;
using ImageTwinPro.Core.Interfaces;
using ImageTwinPro.Core.Models;
using ImageTwinPro.Infrastructure.FileSystem;
using ImageTwinPro.Infrastructure.Services;
using Microsoft.Win32;
using System.Threading;

namespace ImageTwinPro.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the library from saved settings. The mode is written to the field rather than
    /// through SetMode, so existing groups are not cleared and the busy check in SetMode does not
    /// apply; the mode bindings are raised by hand further down.
    /// </summary>
    public void RestoreSession(
        IEnumerable<string> folders,
        AnalysisMode mode,
        double threshold,
        bool showTips,
        string? performanceProfile = null)
    {
        // An undefined enum value from a saved session falls back to Exact instead of reaching the
        // mode switches.
        _selectedMode = Enum.IsDefined(typeof(AnalysisMode), mode) ? mode : AnalysisMode.Exact;
        // Going through the property setter raises SimilarityGuidance, ResultSubtitle and the
        // tips, so the restored threshold is shown at once.
        SimilarityThreshold = threshold;
        ShowTips = showTips;
        // An unknown or missing profile name falls back to "Equilibrado", so
        // ResolvePerformanceParallelism always gets a known profile or its default branch.
        SelectedPerformanceProfile = PerformanceProfiles.Contains(performanceProfile ?? string.Empty)
            ? performanceProfile!
            : "Equilibrado";

        // AddFolders skips paths that no longer exist and adds nothing while a scan or file
        // operation runs; its own summary text is overwritten by the status set below.
        AddFolders(folders);
        // Needed because _selectedMode was assigned directly above, which raises no change
        // notification for the mode flags, titles or CanStartScan.
        NotifyModeProperties();
        NotifyTips();
        // The count is read after AddFolders, so it reflects only the folders that were actually
        // found and accepted, not the number saved in the session.
        StatusText = Folders.Count > 0
            ? $"Sesión restaurada · {Folders.Count:N0} carpetas listas para analizar."
            : "Añade una o varias carpetas para comenzar.";
    }

    /// <summary>
    /// Applies the discovery and keep settings as a block. KeepPreference and ProtectedFolders each
    /// call RefreshProtectionAndRecommendations when their value changes, so open results can be
    /// re-ranked twice if both differ. Restoring passes announce false to keep the status text
    /// free.
    /// </summary>
    public void ApplyProSettings(
        string keepPreference,
        double minimumFileSizeKb,
        bool excludeHiddenAndSystemFiles,
        string excludedPathTokens,
        string protectedFolders,
        bool announce = true)
    {
        KeepPreference = keepPreference;
        MinimumFileSizeKb = minimumFileSizeKb;
        ExcludeHiddenAndSystemFiles = excludeHiddenAndSystemFiles;
        ExcludedPathTokens = excludedPathTokens;
        ProtectedFolders = protectedFolders;
        // Only the KeepPreference setter raises ProSettingsSummary itself, so it is raised here to
        // cover size, exclusion and protected-folder changes that have no notification of their
        // own for the summary.
        OnPropertyChanged(nameof(ProSettingsSummary));

        // The message is skipped with no folders or while busy, where a prompt to rescan would not
        // be actionable.
        if (announce && HasFolders && !IsBusy)
            StatusText = "Ajustes PRO aplicados. Ejecuta un nuevo análisis para aplicar los filtros de descubrimiento.";
    }

    public void SetForcedCloudRoots(IEnumerable<string> paths)
    {
        // The previous set is always cleared, so a null argument leaves no forced cloud roots.
        _forcedCloudRoots.Clear();
        if (paths is null) return;

        foreach (var path in paths)
        {
            try
            {
                // NormalizeFolderPath calls Path.GetFullPath, which throws on malformed paths;
                // that is what the empty catch below absorbs, one path at a time.
                if (!string.IsNullOrWhiteSpace(path))
                    _forcedCloudRoots.Add(NormalizeFolderPath(path));
            }
            catch
            {
                // Una ruta no disponible de la sesión anterior no debe impedir iniciar la app.
            }
        }
    }

    /// <summary>
    /// Marks the given folders as cloud-backed and then adds them. Unlike SetForcedCloudRoots, the
    /// existing forced roots are kept, so repeated calls accumulate.
    /// </summary>
    public void AddCloudFolders(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                // Roots are stored normalized so the later lookup with the normalized path in
                // AddFolders matches them.
                if (!string.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path))
                    _forcedCloudRoots.Add(NormalizeFolderPath(path));
            }
            catch
            {
                // La carpeta se intentará añadir igualmente.
            }
        }

        // The raw paths are passed on; AddFolders does its own existence check and normalization,
        // so a root that failed above is still added as a normal folder.
        AddFolders(paths);
    }

    /// <summary>
    /// The SkipCloudOnlineOnlyFiles setter raises CloudSafetyText; the value only reaches the
    /// scanner through ScanOptions at the next StartScanAsync.
    /// </summary>
    public void ApplyCloudSettings(bool skipOnlineOnlyFiles, bool announce = true)
    {
        SkipCloudOnlineOnlyFiles = skipOnlineOnlyFiles;

        if (!announce)
            return;

        StatusText = SkipCloudOnlineOnlyFiles
            ? LocalizationService.Translate("Modo nube seguro activado: se omitirán archivos solo online.")
            : LocalizationService.Translate("Modo nube completo activado: el cliente cloud puede descargar archivos bajo demanda.");
    }

    /// <summary>
    /// Adds folders while keeping the list free of duplicates and of folders nested inside each
    /// other, and reports what happened in one status line.
    /// </summary>
    public void AddFolders(IEnumerable<string> paths)
    {
        // The folder list is not changed during a scan, because the roots and FilesPerRoot are
        // matched against these entries.
        if (IsBusy)
            return;

        // Separate counters feed the status summary at the end; paths that are blank or missing
        // raise none of them.
        var added = 0;
        var duplicates = 0;
        var replacedChildren = 0;

        foreach (var rawPath in paths)
        {
            try
            {
                // Blank and missing paths are dropped silently and are not counted as duplicates.
                if (string.IsNullOrWhiteSpace(rawPath) || !Directory.Exists(rawPath))
                    continue;

                var path = NormalizeFolderPath(rawPath);

                // Paths are compared case-insensitively after normalization, so "C:\Fotos\" and
                // "c:\fotos" count as the same folder; one inside a listed folder is covered too.
                if (Folders.Any(folder => IsSameOrUnder(path, folder.Path)))
                {
                    duplicates++;
                    continue;
                }

                // Al añadir un padre de carpetas ya registradas, las subcarpetas se retiran
                // para no duplicar resultados.
                foreach (var existing in Folders
                    .Where(folder => IsSameOrUnder(folder.Path, path) && !string.Equals(folder.Path, path, StringComparison.OrdinalIgnoreCase))
                    .ToArray())
                {
                    Folders.Remove(existing);
                    replacedChildren++;
                }

                // The cloud flag is decided once, at creation, by an exact lookup of the
                // normalized path (case-insensitive through the set's comparer); a subfolder of a
                // forced root is not flagged by this lookup.
                var entry = new FolderEntryViewModel(path, _forcedCloudRoots.Contains(path));
                // The handler is attached to each new entry so changes to its folder rules reach
                // this view model.
                entry.PropertyChanged += FolderRule_PropertyChanged;
                Folders.Add(entry);
                added++;
            }
            catch (Exception exception)
            {
                // One failing path is logged and the loop continues with the rest, so a single bad
                // entry does not stop the others from being added.
                AppLogger.Error($"No se pudo añadir la carpeta '{rawPath}'.", exception);
            }
        }

        // When every path was blank or missing, nothing is counted and the previous status text
        // stays. Example: two new folders and one already covered give "2 carpetas añadidas · 1
        // omitidas por estar ya cubiertas.".
        if (added > 0 || duplicates > 0 || replacedChildren > 0)
        {
            var parts = new List<string>();
            if (added > 0) parts.Add($"{added:N0} {(added == 1 ? "carpeta añadida" : "carpetas añadidas")}");
            if (replacedChildren > 0) parts.Add($"{replacedChildren:N0} subcarpetas redundantes retiradas");
            if (duplicates > 0) parts.Add($"{duplicates:N0} omitidas por estar ya cubiertas");

            StatusText = string.Join(" · ", parts) + ".";
        }
    }

    /// <summary>
    /// Gives every folder path a single comparable form: absolute, with relative parts resolved,
    /// and without a trailing separator.
    /// </summary>
    private static string NormalizeFolderPath(string path)
    {
        // Path.GetFullPath resolves relative paths against the process's current directory and
        // throws on malformed input; callers catch that.
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);

        // A drive root keeps its trailing separator ("C:\"), because trimming it would give "C:",
        // which means the current directory on that drive.
        if (!string.IsNullOrWhiteSpace(root) && string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            return root;

        // Example: "C:\Fotos\" becomes "C:\Fotos", so both spellings land on the same entry in
        // Folders and in the case-insensitive sets.
        return Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>
    /// True when candidatePath equals rootPath or lies anywhere beneath it. Both sides are
    /// normalized on every call, so callers may pass raw or stored paths.
    /// </summary>
    private static bool IsSameOrUnder(string candidatePath, string rootPath)
    {
        var candidate = NormalizeFolderPath(candidatePath);
        var root = NormalizeFolderPath(rootPath);

        if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
            return true;

        // The separator is added before the prefix check so "C:\Fotos" does not count as
        // containing "C:\Fotos2"; a root such as "C:\" already ends in one.
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Example: root "C:\Fotos" gives prefix "C:\Fotos\", which matches "C:\Fotos\2023" but not
        // "C:\Fotos2"; root "C:\" is used as is.
        return candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shows a multi-select folder picker; a cancelled dialog changes nothing, and the chosen
    /// folders go through the same checks as any other AddFolders call.
    /// </summary>
    private void AddFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecciona una o varias carpetas con imágenes",
            Multiselect = true
        };

        if (dialog.ShowDialog() == true)
            AddFolders(dialog.FolderNames);
    }

    /// <summary>
    /// There is no busy check here; RemoveFolderCommand's guard is what keeps this from running
    /// during a scan.
    /// </summary>
    private void RemoveFolder(FolderEntryViewModel? folder)
    {
        if (folder is null)
            return;

        // The Folders.CollectionChanged handler set up in the constructor raises the folder
        // counts, CanStartScan and the command states.
        Folders.Remove(folder);
        // Forced cloud roots are kept normalized, so the entry's path removes the matching item.
        _forcedCloudRoots.Remove(folder.Path);
    }

    /// <summary>
    /// With an already empty list it returns before clearing _forcedCloudRoots, so roots registered
    /// without a folder entry survive this call.
    /// </summary>
    private void ClearFolders()
    {
        if (Folders.Count == 0)
            return;

        Folders.Clear();
        _forcedCloudRoots.Clear();
        StatusText = "Biblioteca vaciada. Añade carpetas para iniciar un nuevo análisis.";
    }

    /// <summary>
    /// Results are discarded but folders stay; the search text is reset too, which refreshes the
    /// view's filter.
    /// </summary>
    private void ClearResults()
    {
        if (IsBusy)
            return;

        Groups.Clear();
        _hasCompletedScan = false;
        // false keeps the progress bar determinate and its text empty, unlike the reset at the
        // start of a scan.
        ResetStats(false);
        SearchText = string.Empty;
        StatusText = HasFolders
            ? "Resultados limpiados. Las carpetas se conservan y están listas para un nuevo análisis."
            : "Resultados limpiados.";
        NotifyResultState();
    }

    /// <summary>
    /// Opens the Windows Recycle Bin through the shell folder name; a failure is logged and shown
    /// as an information box, never thrown.
    /// </summary>
    private static void OpenRecycleBin()
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            AppLogger.Error("No se pudo abrir la Papelera de Windows.", exception);
            MessageBox.Show(LocalizationService.Translate("No se pudo abrir la Papelera de Windows."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Changing mode discards results, since groups found under one mode do not match the titles,
    /// texts and rules of another; the same mode or a busy state leaves everything as is.
    /// </summary>
    private void SetMode(AnalysisMode mode)
    {
        if (IsBusy || _selectedMode == mode)
            return;

        _selectedMode = mode;
        _hasCompletedScan = false;
        Groups.Clear();
        ResetStats(false);
        NotifyModeProperties();
        NotifyResultState();

        // The default arm covers Exact and any other value.
        StatusText = mode switch
        {
            AnalysisMode.Similar => "Modo Similares: ajusta el umbral y pulsa Buscar duplicados.",
            AnalysisMode.Exif => "Modo EXIF: busca grupos por metadatos similares. Es un modo de revisión, no de borrado automático.",
            AnalysisMode.CompareFolders => "Modo Comparar carpetas: selecciona al menos dos carpetas.",
            _ => "Modo Exactos: preclasificación rápida y confirmación SHA-256."
        };

        // The tips restart from the first one for the new mode.
        _tipIndex = 0;
        NotifyTips();
        RefreshCommands();
    }

    /// <summary>
    /// Runs one complete scan: availability check, fresh cancellation and pause state, the scanner
    /// on the thread pool, then conversion of its groups into reviewed results and a final recovery
    /// snapshot.
    /// </summary>
    private async Task StartScanAsync()
    {
        // Availability is checked once, up front. Example: three folders with one disconnected
        // drive give two roots and unavailableCount 1.
        var requested = Folders.Select(folder => folder.Path).ToArray();
        var roots = requested.Where(Directory.Exists).ToArray();
        var unavailableCount = requested.Length - roots.Length;

        // With no reachable folder the method returns before any scan state, result or statistic
        // has been touched.
        if (roots.Length == 0)
        {
            MessageBox.Show(
                LocalizationService.Translate(
                    "Ninguna de las carpetas seleccionadas está disponible. Comprueba discos, red o sincronización cloud antes de analizar."),
                LocalizationService.Translate("ImageTwin Pro · Fuentes no disponibles"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (unavailableCount > 0)
        {
            var decision = MessageBox.Show(
                LocalizationService.TranslateFormat(
                    "{0:N0} carpetas no están disponibles en este momento. ¿Quieres continuar con las fuentes accesibles?",
                    unavailableCount),
                LocalizationService.Translate("ImageTwin Pro · Comprobación previa"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves the previous results in place, because nothing has
            // been cleared yet.
            if (decision != MessageBoxResult.Yes)
                return;
        }

        // ResolvePerformanceParallelism and ParseList are evaluated here only for the log; the
        // options below call them again.
        AppLogger.Info(
            $"Inicio de análisis. Modo={_selectedMode}; Carpetas={roots.Length}; NoDisponibles={unavailableCount}; Umbral={SimilarityThreshold:0}%; Perfil={SelectedPerformanceProfile}; Paralelismo={ResolvePerformanceParallelism()}; MinKB={MinimumFileSizeKb:0}; OcultosSistema={ExcludeHiddenAndSystemFiles}; SkipOffline={SkipCloudOnlineOnlyFiles}; Exclusiones={ParseList(ExcludedPathTokens).Count}; Protegidas={ParseList(ProtectedFolders).Count}.");

        // A previous token source or pause gate can only be left over if a scan did not reach its
        // finally; they are disposed before being replaced so their handles are released.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _pauseGate?.Dispose();
        // The gate starts signalled, so the scanner runs until a pause resets it; a non-signalled
        // gate would block the scan from the first check.
        _pauseGate = new ManualResetEventSlim(initialState: true);
        // IsScanning turning true makes IsBusy true, which disables folder edits and result
        // actions through NotifyBusyState.
        IsPaused = false;
        IsCancelling = false;
        IsScanning = true;
        _hasCompletedScan = false;
        Groups.Clear();
        // true makes the progress bar indeterminate with "Descubriendo imágenes" until the first
        // progress report brings a total.
        ResetStats(true);
        NotifyResultState();
        NotifyTips();

        // The token is taken before the options are built so the same token reaches both Task.Run
        // and the scanner.
        var token = _cts.Token;
        // Every setting is copied into ScanOptions now, so changes made in the UI while the scan
        // runs do not affect it.
        var options = new ScanOptions
        {
            Mode = _selectedMode,
            SimilarityThreshold = SimilarityThreshold,
            MaxDegreeOfParallelism = ResolvePerformanceParallelism(),
            MinimumFileSizeBytes = (long)Math.Round(MinimumFileSizeKb * 1024d),
            ExcludeHiddenAndSystemFiles = ExcludeHiddenAndSystemFiles,
            SkipOfflineFiles = SkipCloudOnlineOnlyFiles,
            ExcludedPathTokens = ParseList(ExcludedPathTokens),
            MatchExclusionsAgainstFullPath = MatchExclusionsAgainstFullPath,
            ReadExifMetadata = ReadExifMetadata,
            TransformInvariantMatching = TransformInvariantMatching,
            CropTolerantMatching = CropTolerantMatching,
            SelfScanExcludedRoots = Folders.Where(folder => folder.ExcludeFromSelfScan).Select(folder => folder.Path).ToArray(),
            PauseGate = _pauseGate,
            ComputeQualityMetrics = true
        };

        // Folders are not empty here, so this snapshot is written; Groups were just cleared, so it
        // carries settings and folders but no results.
        SaveRecoverySnapshot("Scanning");

        // Reports go through a throttle that calls UpdateScanProgress at most once per 100 ms; the
        // using disposes it on every exit from the method.
        using var progress = new ThrottledUiScanProgress(
            UpdateScanProgress,
            TimeSpan.FromMilliseconds(100));

        try
        {
            // The scan runs on the thread pool so the UI thread stays free for progress updates,
            // pause and cancel; the token passed to Task.Run also stops the work from starting if
            // cancellation is already requested.
            var result = await Task.Run(async () =>
                await _scanner.ScanAsync(
                    roots,
                    options,
                    progress,
                    token).ConfigureAwait(false),
                token);

            // Flush pushes the last throttled progress report before the result is shown, so a
            // stale update cannot overwrite the status set below.
            progress.Flush();
            StatusText = $"Preparando {result.Groups.Count:N0} grupos para revisión…";

            // Each group gets protection and pin state before the keep recommendation is chosen,
            // and AddGroup then subscribes to its changes for the running totals.
            var rendered = 0;
            foreach (var group in result.Groups)
            {
                ApplyProtectionState(group);
                ApplyKeepRecommendation(group);
                AddGroup(group);
                rendered++;

                // Yielding every 40 groups lets the dispatcher render and process input while
                // large results are added; with 1,000 groups the UI gets 25 chances to refresh.
                if (rendered % 40 == 0)
                    await Task.Yield();
            }

            // Sorting once after all groups are in avoids re-sorting while they are added.
            ApplySort();

            foreach (var folder in Folders)
            {
                // Folders with no entry in FilesPerRoot, including unavailable roots that were
                // skipped, show zero instead of keeping a count from an earlier scan.
                folder.ImageCount = result.FilesPerRoot.TryGetValue(folder.Path, out var count) ? count : 0;
            }

            // These counters come from the scanner, except _recoverableBytes, which depends on the
            // keep choices just made.
            _totalFiles = result.TotalFilesDiscovered;
            _duplicateFiles = result.DuplicateFiles;
            // Recoverable bytes are summed from the groups after protection and keep
            // recommendations are applied, not taken from the scan result.
            _recoverableBytes = Groups.Sum(group => group.RecoverableBytes);
            _lastElapsed = result.Elapsed;
            _hasCompletedScan = true;

            NotifyStats();
            NotifyModeProperties();
            NotifyResultState();
            NotifySelectionStats();
            IsProgressIndeterminate = false;
            // The bar is forced to a full, determinate state, since the last throttled report may
            // have been below 100.
            ProgressValue = 100;
            ProgressText = $"Finalizado · {result.Elapsed.TotalSeconds:0.0} s";
            StatusText = result.Groups.Count == 0
                ? $"Análisis completado · {result.TotalFilesDiscovered:N0} imágenes · sin coincidencias."
                : $"Análisis completado · {result.Groups.Count:N0} grupos · {result.DuplicateFiles:N0} copias potenciales.";

            // The note is appended after the main text, so it is added to whichever of the two
            // messages was chosen.
            if (unavailableCount > 0)
                StatusText += LocalizationService.TranslateFormat(" · {0:N0} fuentes no disponibles omitidas", unavailableCount);
            _tipIndex = 0;
            NotifyTips();
            // The snapshot is saved only after every group, recommendation and statistic is in
            // place, so a restored session sees the complete review state.
            SaveRecoverySnapshot("Review", true);
            AppLogger.Info($"Análisis completado. Imágenes={result.TotalFilesDiscovered}; Grupos={result.Groups.Count}; Tiempo={result.Elapsed.TotalSeconds:0.0}s.");
        }
        catch (OperationCanceledException)
        {
            AppLogger.Info("Análisis cancelado por el usuario.");
            StatusText = "Análisis cancelado por el usuario.";
            ProgressText = "Cancelado";
            _hasCompletedScan = false;
            NotifyResultState();
            // The "Cancelled" state is one of the two that RestoreRecoverySessionAsync treats as
            // an interrupted scan worth restarting.
            SaveRecoverySnapshot("Cancelled");
        }
        catch (Exception exception)
        {
            AppLogger.Error("Error durante el análisis de imágenes.", exception);
            MessageBox.Show(
                LocalizationService.Translate("El análisis no pudo completarse. La incidencia se ha registrado para diagnóstico.\n\nTus imágenes no han sido modificadas. Puedes volver a intentarlo o consultar el registro desde Acerca de."),
                LocalizationService.Translate("ImageTwin Pro · Análisis interrumpido"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            StatusText = "Se produjo un error durante el análisis. No se modificó ningún archivo.";
            _hasCompletedScan = false;
            NotifyResultState();
            // After a failure the snapshot is saved with the "Scanning" state, the same state
            // written before the scan started.
            SaveRecoverySnapshot("Scanning");
        }
        finally
        {
            // These flags are reset on every outcome, success, cancel or error, so commands become
            // available again and IsBusy drops to false.
            IsCancelling = false;
            IsPaused = false;
            IsScanning = false;
            // Setting the gate before disposing it releases any thread still waiting on a pause,
            // so no waiter is left blocked on a disposed handle.
            _pauseGate?.Set();
            _pauseGate?.Dispose();
            _pauseGate = null;
            // _cts is disposed and nulled here, which is what CancelScan's null check uses to
            // recognise that no scan is running.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Switches to Similar mode without SetMode's side effects, because StartScanAsync clears the
    /// results anyway. If the scan returns early, the mode stays Similar and the old groups remain
    /// on screen.
    /// </summary>
    private async Task SwitchToSimilarAndScanAsync()
    {
        if (_selectedMode != AnalysisMode.Similar)
        {
            _selectedMode = AnalysisMode.Similar;
            NotifyModeProperties();
        }

        await StartScanAsync();
    }

    /// <summary>
    /// Asks the running scan to stop; the scan itself resets the flags in StartScanAsync's finally
    /// once it has wound down.
    /// </summary>
    private void CancelScan()
    {
        // Repeated cancel requests are ignored while one is already in progress, so the status and
        // progress text are written only once.
        if (_cts is null || !IsScanning || IsCancelling)
            return;

        // Set first so UpdateScanProgress starts dropping late reports and further cancel requests
        // are ignored.
        IsCancelling = true;
        // A cancel during a pause clears the paused state, so the pause text disappears and the
        // pause command's guard turns false.
        IsPaused = false;
        // The gate is released before cancelling because a paused scan blocked on it could not
        // otherwise observe the token and finish.
        _pauseGate?.Set();
        StatusText = "Cancelando análisis… espera a que termine la operación de disco actual.";
        ProgressText = "Cancelando…";
        // Cancelled last, after the gate is released and the texts are set, so the scan meets both
        // the open gate and the cancelled token.
        _cts.Cancel();
    }

    /// <summary>
    /// Requests cancellation without touching the UI flags or texts; with no scan running both
    /// fields are null and the calls do nothing.
    /// </summary>
    public void CancelActiveScan()
    {
        // Released as in CancelScan, so a scan paused on the gate can observe the token.
        _pauseGate?.Set();
        _cts?.Cancel();
    }

    /// <summary>
    /// Receives the throttled scanner reports on the UI side and turns them into status, bar and
    /// counter text.
    /// </summary>
    private void UpdateScanProgress(ScanProgress value)
    {
        // Late reports that arrive while cancelling or paused are dropped, so they cannot
        // overwrite the "Cancelando…" or paused text.
        if (!IsScanning || IsCancelling || IsPaused)
            return;

        // Progress reports double as a heartbeat for the recovery autosave, which is throttled
        // separately to once every 4 seconds.
        SaveRecoveryProgressIfNeeded();
        var file = string.IsNullOrWhiteSpace(value.CurrentFile)
            ? string.Empty
            : " · " + Path.GetFileName(value.CurrentFile);

        // The phase arrives as Spanish text and is translated here; only the file name, not the
        // full path, is appended.
        StatusText = LocalizationService.Translate(value.Phase) + file;
        // A total of zero or less means the file count is still unknown, so the bar is
        // indeterminate and only the processed count is shown.
        IsProgressIndeterminate = value.Total <= 0;
        // Example: 250 of 1,000 files processed gives value 25 and "250 / 1,000 · 25 %" (with
        // current-culture grouping).
        ProgressValue = value.Total > 0 ? value.Percentage : 0;
        ProgressText = value.Total > 0
            ? $"{value.Processed:N0} / {value.Total:N0} · {value.Percentage:0} %"
            : $"{value.Processed:N0} encontradas";
    }

    /// <summary>
    /// Maps the performance profile name to the number of parallel workers handed to the scanner.
    /// </summary>
    private int ResolvePerformanceParallelism()
    {
        // For the "Máximo" profile, 16 cores give min(15, 8) = 8 workers. The default profile
        // gives min(16 / 2, 4) = 4. With one core, both profiles give 1.
        var cores = Math.Max(1, Environment.ProcessorCount);

        // Se deja margen de núcleos para que la interfaz y la cancelación sigan respondiendo.
        return SelectedPerformanceProfile switch
        {
            "Suave" => 1,
            "Máximo" => Math.Clamp(Math.Max(1, cores - 1), 1, 8),
            _ => Math.Clamp(Math.Max(1, cores / 2), 1, 4)
        };
    }

    /// <summary>
    /// Marks every group, including those hidden by the search or review filter. EXIF groups are
    /// skipped by MarkGroup, whose status message is then replaced by the summary below.
    /// </summary>
    private void AutoSelect()
    {
        foreach (var group in Groups)
            MarkGroup(group);

        // SelectedFilesCount is summed when this text is built, after every group has been marked.
        StatusText = $"Auto-selección aplicada · {SelectedFilesCount:N0} copias marcadas · siempre se conserva una por grupo.";
        SaveRecoverySnapshot("Review", true);
    }

    /// <summary>
    /// Clears ticks in every group, visible or not; pins, keep recommendations and protection stay
    /// as they were.
    /// </summary>
    private void ClearSelection()
    {
        foreach (var file in Groups.SelectMany(g => g.Files))
            file.IsSelectedForDeletion = false;

        StatusText = "Selección limpiada. No hay archivos preparados para la Papelera.";
        SaveRecoverySnapshot("Review", true);
    }

    /// <summary>
    /// Marks all copies of a group except the one to keep, honouring pins, protection and
    /// auto-check exclusions.
    /// </summary>
    private void MarkGroup(DuplicateGroup? group)
    {
        // A null parameter from the command or an empty group changes nothing.
        if (group is null || group.Files.Count == 0)
            return;

        // EXIF groups are never marked automatically, because similar metadata alone does not
        // prove the images are the same.
        if (group.IsExifMatch)
        {
            StatusText = "Los grupos EXIF no se auto-marcan: metadatos similares no demuestran que las imágenes sean duplicadas. Confirma con Similares o Exactos.";
            return;
        }

        // Protection is refreshed first because protected folders, pins or auto-check exclusions
        // may have changed since the group was built.
        ApplyProtectionState(group);
        // The copy the user chose with "Conservar" (or the rule's earlier pick) stays the keep;
        // the rule chooses only when no file holds the flag, with protection already refreshed.
        var preferred = group.Files.FirstOrDefault(file => file.IsRecommendedKeep) ?? ChooseKeepFile(group.Files);

        // Only non-preferred files are marked, and pinned, protected or auto-check-excluded files
        // are never marked. This leaves at least the preferred file in every group.
        foreach (var file in group.Files)
            file.IsSelectedForDeletion = !ReferenceEquals(file, preferred) && !file.IsPinnedKeep && !file.IsProtected && !file.IsAutoCheckExcluded;
    }

    /// <summary>
    /// Unticks every file of one group; it leaves keep recommendations and pins untouched.
    /// </summary>
    private static void ClearGroup(DuplicateGroup? group)
    {
        if (group is null)
            return;

        foreach (var file in group.Files)
            file.IsSelectedForDeletion = false;
    }

    /// <summary>
    /// Makes the given file the group's keep copy and marks the others, then recounts recoverable
    /// bytes and re-sorts where the order depends on the kept file.
    /// </summary>
    private void KeepFile(ImageFileInfo? file)
    {
        if (file is null)
            return;

        // A file not found in any current group is ignored, so a stale parameter from the view
        // changes nothing.
        var group = Groups.FirstOrDefault(g => g.Files.Contains(file));
        if (group is null)
            return;

        foreach (var item in group.Files)
        {
            var keep = ReferenceEquals(item, file);
            item.IsRecommendedKeep = keep;
            // Choosing a file to keep never marks files in EXIF groups, or pinned, protected or
            // excluded files, for deletion.
            item.IsSelectedForDeletion = !group.IsExifMatch && !keep && !item.IsPinnedKeep && !item.IsProtected && !item.IsAutoCheckExcluded;
            // Every file's reason text is rewritten, including files whose selection did not
            // change.
            item.RecommendationReason = keep
                ? "Seleccionada manualmente por el usuario para conservar."
                : group.IsExifMatch
                    ? "Coincidencia EXIF: no se auto-marca para eliminar. Confirma primero el contenido visual o exacto."
                    : "No seleccionada como copia a conservar. Revísala antes de enviarla a la Papelera.";
        }

        // Totals are summed again because changing which file is kept changes each group's
        // recoverable bytes.
        _recoverableBytes = Groups.Sum(item => item.RecoverableBytes);
        // NotifyStats raises RecoverableText with the new total together with the other counters.
        NotifyStats();

        // Only these two sort orders depend on the kept file, so the other orders are not
        // re-sorted.
        if (SelectedSortOption is "Nombre del recomendado" or "Más espacio recuperable")
            ApplySort();

        StatusText = $"'{file.FileName}' se conservará. El resto del grupo queda marcado para revisión.";
        SaveRecoverySnapshot("Review", true);
    }

    /// <summary>
    /// Sets the threshold from a preset button's parameter; a null or unparseable value leaves the
    /// threshold unchanged.
    /// </summary>
    private void SetSimilarityPreset(object? value)
    {
        if (value is null)
            return;

        // Preset values are parsed with the invariant culture, so "85.5" reads the same under a
        // culture that uses a comma for decimals.
        if (double.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var threshold))
            SimilarityThreshold = threshold;
    }

    /// <summary>
    /// Created once in the constructor over the hash cache and used for every scan.
    /// </summary>
    private readonly IImageDuplicateScanner _scanner;
    /// <summary>
    /// Normalized folder paths that are flagged as cloud-backed when AddFolders creates their
    /// entry; case-insensitive so drive letter and folder case do not matter.
    /// </summary>
    private readonly HashSet<string> _forcedCloudRoots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Full paths of files marked "keep", matched case-insensitively; ApplyPinnedState derives each
    /// file's IsPinnedKeep from this set.
    /// </summary>
    private readonly HashSet<string> _pinnedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exists only while a scan runs: created in StartScanAsync and disposed and nulled in its
    /// finally.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Signalled while the scan may run and reset while paused; null outside a scan, which the
    /// pause and cancel code checks for.
    /// </summary>
    private ManualResetEventSlim? _pauseGate;
    /// <summary>
    /// Written directly by several methods that bypass SetMode; each of them raises
    /// NotifyModeProperties itself.
    /// </summary>
    private AnalysisMode _selectedMode;
    private string _statusText = string.Empty;
    /// <summary>
    /// Distinguishes "never scanned" (welcome text) from "scanned, nothing found" (empty-state
    /// text) when Groups is empty.
    /// </summary>
    private bool _hasCompletedScan;
    private long _totalFiles;
    private long _duplicateFiles;
    /// <summary>
    /// Bytes that the current keep choices would free; recounted from the groups after every bulk
    /// change.
    /// </summary>
    private long _recoverableBytes;
    private TimeSpan _lastElapsed;
    /// <summary>
    /// Read modulo the number of tips, so the index can keep growing without going past the list.
    /// </summary>
    private int _tipIndex;
    /// <summary>
    /// Starts at DateTime's default value, so the first progress report of a session always saves a
    /// snapshot.
    /// </summary>
    private DateTime _lastRecoveryProgressSaveUtc;
    /// <summary>
    /// True while a totals recount is queued on the dispatcher; further group changes before it
    /// runs are ignored.
    /// </summary>
    private bool _groupStatsPending;

    /// <summary>
    /// The default must be one of SortOptions, since ApplySort switches on these exact strings; the
    /// default arm also covers it.
    /// </summary>
    private string _selectedSortOption = "Prioridad de revisión";
    private string _selectedPerformanceProfile = "Equilibrado";
    private string _searchText = string.Empty;
    /// <summary>
    /// Initial similarity threshold in percent, used until a session or preset changes it.
    /// </summary>
    private double _similarityThreshold = 90;
    private bool _showTips = true;
    private string _progressText = string.Empty;
    private double _progressValue;
    private bool _isProgressIndeterminate;
    private bool _isScanning;
    private bool _isCancelling;
    private bool _isFileOperation;
    /// <summary>
    /// The same value Smart Review writes, so a fresh start and Smart Review rank copies the same
    /// way.
    /// </summary>
    private string _keepPreference = "Mejor calidad";
    private double _minimumFileSizeKb;
    private bool _excludeHiddenAndSystemFiles = true;
    private string _excludedPathTokens = string.Empty;
    private string _protectedFolders = string.Empty;
    private bool _skipCloudOnlineOnlyFiles = true;
    private bool _autoDeleteEmptyFolders;
    private bool _matchExclusionsAgainstFullPath = true;
    private bool _readExifMetadata = true;
    private bool _transformInvariantMatching = true;
    private bool _cropTolerantMatching;
    private string _selectedViewMode = "Tarjetas";
    private double _thumbnailScale = 1.0;
    private bool _isPaused;
    private bool _showOnlyNeedsReview;

    public MainViewModel()
    {
        // The hash cache lives in the user's local application data folder under ImageTwinPro,
        // shared by every scan of this user.
        var cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageTwinPro", "cache.db");
        // Cache failures are passed to the logger through the callback given to
        // ResilientHashCache.
        var cache = new ResilientHashCache(new SqliteHashCache(cachePath), (context, exception) => AppLogger.Error(context, exception));
        _scanner = new ImageDuplicateScanner(cache);

        // Filtering and sorting happen on the default view, so Groups itself keeps insertion
        // order; the CSV export relies on that order.
        GroupsView = CollectionViewSource.GetDefaultView(Groups);
        // A group is shown when it passes both tests: the needs-review switch and a
        // case-insensitive substring match of the trimmed search text against any of its file
        // paths. Example: "vacaciones" shows every group with at least one file under a folder of
        // that name.
        GroupsView.Filter = item => item is DuplicateGroup group
            && (!ShowOnlyNeedsReview || group.NeedsReview)
            && (string.IsNullOrWhiteSpace(SearchText) || group.Files.Any(file => file.FullPath.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase)));
        // Any change to the folder list refreshes the counters, cloud texts, CanStartScan and
        // command states in one place, so folder methods need not raise them.
        Folders.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasFolders));
            OnPropertyChanged(nameof(FolderCountText));
            OnPropertyChanged(nameof(CloudFolderCount));
            OnPropertyChanged(nameof(CloudFolderCountText));
            OnPropertyChanged(nameof(CanStartScan));
            NotifyTips();
            RefreshCommands();
        };

        // Most commands are disabled while IsBusy; their guards are re-evaluated by
        // RefreshCommands whenever busy, result or selection state changes.
        AddFolderCommand = new RelayCommand(AddFolder, () => !IsBusy);
        RemoveFolderCommand = new RelayCommand(parameter => RemoveFolder(parameter as FolderEntryViewModel), _ => !IsBusy);
        ClearFoldersCommand = new RelayCommand(ClearFolders, () => Folders.Count > 0 && !IsBusy);
        ClearResultsCommand = new RelayCommand(ClearResults, () => Groups.Count > 0 && !IsBusy);
        // Opening the Recycle Bin has no guard and stays available during scans and file
        // operations.
        OpenRecycleBinCommand = new RelayCommand(OpenRecycleBin);
        StartScanCommand = new AsyncRelayCommand(StartScanAsync, () => CanStartScan);
        CancelScanCommand = new RelayCommand(CancelScan, () => IsScanning && !IsCancelling);
        SwitchToSimilarAndScanCommand = new AsyncRelayCommand(SwitchToSimilarAndScanAsync, () => Folders.Count > 0 && !IsBusy);
        AutoSelectCommand = new RelayCommand(AutoSelect, () => Groups.Count > 0 && !IsBusy);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => HasSelection && !IsBusy);
        MarkGroupCommand = new RelayCommand(parameter => MarkGroup(parameter as DuplicateGroup), _ => !IsBusy);
        ClearGroupCommand = new RelayCommand(parameter => ClearGroup(parameter as DuplicateGroup), _ => !IsBusy);
        KeepFileCommand = new RelayCommand(parameter => KeepFile(parameter as ImageFileInfo), _ => !IsBusy);
        SetSimilarityPresetCommand = new RelayCommand(SetSimilarityPreset, _ => !IsBusy);
        DeleteSelectedCommand = new AsyncRelayCommand(DeleteSelectedAsync, () => HasSelection && !IsBusy);
        ExportCsvCommand = new RelayCommand(ExportCsv, () => Groups.Count > 0 && !IsBusy);
        // Parameters that are not an AnalysisMode value are ignored.
        SetModeCommand = new RelayCommand(parameter => { if (parameter is AnalysisMode mode) SetMode(mode); }, _ => !IsBusy);
        NextTipCommand = new RelayCommand(NextTip);
        InitializeProCommands();
        InitializeDryRunCommand();
        // The pause, Smart Review, green-group and pin commands are created here, after the core
        // commands.
        InitializeReviewCommands();

        // Sort descriptions are set up on the empty view so groups added later are already
        // ordered.
        ApplySort();
        StatusText = "Añade una o varias carpetas para comenzar.";
    }

    public ObservableCollection<FolderEntryViewModel> Folders { get; } = new();
    public ObservableCollection<DuplicateGroup> Groups { get; } = new();
    public ICollectionView GroupsView { get; }

    /// <summary>
    /// These strings are matched literally by ApplySort, KeepFile and
    /// ResolvePerformanceParallelism, and RestoreSession checks profiles against this list.
    /// </summary>
    public IReadOnlyList<string> SortOptions { get; } = ["Prioridad de revisión", "Más espacio recuperable", "Más archivos por grupo", "Mayor similitud", "Nombre del recomendado"];
    public IReadOnlyList<string> PerformanceProfiles { get; } = ["Suave", "Equilibrado", "Máximo"];
    public IReadOnlyList<string> ViewModes { get; } = ["Compacta", "Tarjetas", "Galería", "Detalles"];

    public RelayCommand AddFolderCommand { get; }
    public RelayCommand RemoveFolderCommand { get; }
    public RelayCommand ClearFoldersCommand { get; }
    public RelayCommand ClearResultsCommand { get; }
    public RelayCommand OpenRecycleBinCommand { get; }
    public AsyncRelayCommand StartScanCommand { get; }
    public RelayCommand CancelScanCommand { get; }
    public AsyncRelayCommand SwitchToSimilarAndScanCommand { get; }
    public RelayCommand AutoSelectCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand MarkGroupCommand { get; }
    public RelayCommand ClearGroupCommand { get; }
    public RelayCommand KeepFileCommand { get; }
    public RelayCommand SetSimilarityPresetCommand { get; }
    public AsyncRelayCommand DeleteSelectedCommand { get; }
    public RelayCommand ExportCsvCommand { get; }
    public RelayCommand SetModeCommand { get; }
    public RelayCommand NextTipCommand { get; }

    public string SelectedSortOption
    {
        get => _selectedSortOption;
        set
        {
            // Re-sorting only happens on an actual change of value.
            if (SetProperty(ref _selectedSortOption, value))
                ApplySort();
        }
    }

    public string SelectedPerformanceProfile
    {
        get => _selectedPerformanceProfile;
        set
        {
            // The profile only affects parallelism at the next scan; here it changes the guidance
            // text and tips.
            if (SetProperty(ref _selectedPerformanceProfile, value))
            {
                OnPropertyChanged(nameof(PerformanceGuidance));
                NotifyTips();
            }
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string, so the view filter's blank test covers both.
            if (!SetProperty(ref _searchText, value ?? string.Empty))
                return;

            // Refresh re-runs the filter over all groups, and the filtered count text is raised
            // after it.
            GroupsView.Refresh();
            OnPropertyChanged(nameof(FilteredGroupCountText));
        }
    }

    public double SimilarityThreshold
    {
        get => _similarityThreshold;
        set
        {
            // The threshold is read at scan start, so a change only affects texts until the next
            // scan.
            if (!SetProperty(ref _similarityThreshold, value))
                return;

            OnPropertyChanged(nameof(SimilarityGuidance));
            OnPropertyChanged(nameof(ResultSubtitle));
            NotifyTips();
        }
    }

    public bool ShowTips
    {
        get => _showTips;
        set => SetProperty(ref _showTips, value);
    }

    /// <summary>
    /// Read-only view of the mode; the mode changes through SetMode or the direct writes that raise
    /// NotifyModeProperties.
    /// </summary>
    public AnalysisMode CurrentMode => _selectedMode;
    public bool IsExactMode => _selectedMode == AnalysisMode.Exact;
    public bool IsSimilarMode => _selectedMode == AnalysisMode.Similar;
    public bool IsCompareFoldersMode => _selectedMode == AnalysisMode.CompareFolders;
    public bool IsExifMode => _selectedMode == AnalysisMode.Exif;

    /// <summary>
    /// Dynamic texts ("Preparando 12 grupos para revisión…") are translated on the way in, so every
    /// writer can pass its Spanish text.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, LocalizationService.TranslateDynamic(value));
    }

    public string ProgressText
    {
        get => _progressText;
        set => SetProperty(ref _progressText, value);
    }

    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        set => SetProperty(ref _isProgressIndeterminate, value);
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // A change raises the busy-dependent properties and refreshes command guards.
            if (SetProperty(ref _isScanning, value))
                NotifyBusyState();
        }
    }

    public bool IsCancelling
    {
        get => _isCancelling;
        private set
        {
            // The cancel button text and the cancel and pause guards depend on this flag.
            if (SetProperty(ref _isCancelling, value))
            {
                OnPropertyChanged(nameof(CancelButtonText));
                RefreshCommands();
            }
        }
    }

    public bool IsFileOperation
    {
        get => _isFileOperation;
        private set
        {
            // Set by DeleteSelectedAsync around its work, making IsBusy true for the duration.
            if (SetProperty(ref _isFileOperation, value))
                NotifyBusyState();
        }
    }

    /// <summary>
    /// Derived, with no notification of its own; NotifyBusyState raises it when either source flag
    /// changes.
    /// </summary>
    public bool IsBusy => IsScanning || IsFileOperation;

    /// <summary>
    /// Compare-folders mode needs at least two folders. Example: one folder in that mode gives
    /// false, while Exact mode with the same folder gives true.
    /// </summary>
    public bool CanStartScan => !IsBusy && Folders.Count > 0 && (_selectedMode != AnalysisMode.CompareFolders || Folders.Count >= 2);

    public bool HasFolders => Folders.Count > 0;
    public bool HasGroups => Groups.Count > 0;
    public bool HasSelection => SelectedFilesCount > 0;
    /// <summary>
    /// Summed over all groups, including those hidden by the view filter.
    /// </summary>
    public int SelectedFilesCount => Groups.Sum(group => group.SelectedCount);
    public int CloudFolderCount => Folders.Count(folder => folder.IsCloudBacked);

    /// <summary>True after a scan that found nothing: the empty-state texts are shown.</summary>
    public bool ShowEmptyState => _hasCompletedScan && Groups.Count == 0 && !IsScanning;

    /// <summary>True before any result: the welcome texts are shown.</summary>
    public bool ShowWelcome => !_hasCompletedScan && Groups.Count == 0 && !IsScanning;

    /// <summary>
    /// Keep rules and protected paths also apply to results already open, so a change re-ranks them.
    /// </summary>
    public string KeepPreference
    {
        get => _keepPreference;
        private set
        {
            if (!SetProperty(ref _keepPreference, value))
                return;

            OnPropertyChanged(nameof(ProSettingsSummary));
            // A changed keep rule re-ranks results that are already open, not only future scans.
            RefreshProtectionAndRecommendations();
        }
    }

    public double MinimumFileSizeKb
    {
        get => _minimumFileSizeKb;
        // Only read when the next scan builds its options; changing it does not filter open
        // results.
        private set => SetProperty(ref _minimumFileSizeKb, value);
    }

    public bool ExcludeHiddenAndSystemFiles
    {
        get => _excludeHiddenAndSystemFiles;
        private set => SetProperty(ref _excludeHiddenAndSystemFiles, value);
    }

    public string ExcludedPathTokens
    {
        get => _excludedPathTokens;
        // Null is stored as an empty string, so ParseList always gets text.
        private set => SetProperty(ref _excludedPathTokens, value ?? string.Empty);
    }

    public string ProtectedFolders
    {
        get => _protectedFolders;
        private set
        {
            // Protected paths are re-applied to open results at once, so a newly protected file is
            // unmarked without a rescan.
            if (SetProperty(ref _protectedFolders, value ?? string.Empty))
                RefreshProtectionAndRecommendations();
        }
    }

    public bool SkipCloudOnlineOnlyFiles
    {
        get => _skipCloudOnlineOnlyFiles;
        private set
        {
            if (SetProperty(ref _skipCloudOnlineOnlyFiles, value))
                OnPropertyChanged(nameof(CloudSafetyText));
        }
    }

    public string CancelButtonText => LocalizationService.Translate(IsCancelling ? "Cancelando…" : "■ Detener");

    public string PerformanceGuidance => LocalizationService.Translate(SelectedPerformanceProfile switch
    {
        "Suave" => "Menor impacto · ideal si quieres seguir usando el equipo mientras analiza.",
        "Máximo" => "Más concurrencia · puede usar más CPU y disco durante el análisis.",
        _ => "Recomendado · buen equilibrio entre velocidad y fluidez de Windows."
    });

    /// <summary>
    /// Optional parts are null when their feature is off and are dropped before joining. Example:
    /// threshold 90 with transforms on and crops off gives three parts, "90 %", the strictness note
    /// and the rotation note.
    /// </summary>
    public string SimilarityGuidance => string.Join(" · ", new[]
    {
        $"{SimilarityThreshold:0} %",
        LocalizationService.Translate("Cuanto más alto, más estricta será la coincidencia visual."),
        TransformInvariantMatching ? LocalizationService.Translate("Detectar rotaciones y espejos en el modo Similares") : null,
        CropTolerantMatching ? LocalizationService.Translate("Detectar recortes moderados de la misma fotografía") : null
    }.Where(part => part is not null));

    public string GroupCountText => LocalizationService.TranslateDynamic($"{Groups.Count} grupos");

    /// <summary>
    /// Counts the items the view currently passes through its filter, so it enumerates the view
    /// each time it is read.
    /// </summary>
    public string FilteredGroupCountText => LocalizationService.TranslateDynamic($"{GroupsView.Cast<object>().Count()} grupos");

    public string FolderCountText => LocalizationService.TranslateDynamic(Folders.Count == 1 ? "1 carpeta" : $"{Folders.Count} carpetas");

    public string CloudFolderCountText => CloudFolderCount == 0
        ? LocalizationService.Translate("Sin fuentes cloud")
        : LocalizationService.TranslateFormat("{0:N0} fuentes cloud", CloudFolderCount);

    public string CloudSafetyText => LocalizationService.Translate(SkipCloudOnlineOnlyFiles
        ? "Nube segura · solo contenido local"
        : "Nube completa · puede descargar archivos bajo demanda");

    public string SelectedFilesText => SelectedFilesCount == 0
        ? LocalizationService.Translate("Nada marcado para eliminar")
        : LocalizationService.TranslateDynamic(SelectedFilesCount == 1 ? "1 archivo marcado" : $"{SelectedFilesCount} archivos marcados");

    /// <summary>
    /// The byte total covers all selected files in every group, not just the visible ones.
    /// </summary>
    public string SelectionSummaryText => SelectedFilesCount == 0
        ? SelectedFilesText
        : LocalizationService.TranslateFormat(
            "{0} · {1} listos para revisar",
            SelectedFilesText,
            ImageFileInfo.FormatBytes(Groups.SelectMany(group => group.Files).Where(file => file.IsSelectedForDeletion).Sum(file => file.Length)));

    public string ResultTitle => LocalizationService.Translate(_selectedMode switch
    {
        AnalysisMode.Similar => "Imágenes visualmente similares",
        AnalysisMode.Exif => "Coincidencias por metadatos EXIF",
        AnalysisMode.CompareFolders => "Coincidencias entre carpetas",
        _ => "Duplicados exactos"
    });

    /// <summary>
    /// Compare-folders mode has no threshold in its text because it only reports identical files.
    /// </summary>
    public string ResultSubtitle => _selectedMode switch
    {
        AnalysisMode.Similar => LocalizationService.TranslateFormat("pHash + dHash · umbral mínimo {0:0} %. Detecta redimensionado, recomprimido, rotación, espejo y cambio de formato.", SimilarityThreshold),
        AnalysisMode.Exif => LocalizationService.TranslateFormat("Compara cámara, fecha de captura, objetivo, ISO y otros tags disponibles · umbral {0:0} %. Modo de revisión: no marca archivos automáticamente.", SimilarityThreshold),
        AnalysisMode.CompareFolders => LocalizationService.Translate("Solo muestra archivos idénticos que aparecen en dos o más carpetas de análisis."),
        _ => LocalizationService.Translate("Preclasificación rápida + SHA-256 para confirmar contenido idéntico sin depender del nombre o la ruta.")
    };

    public string EmptyTitle => LocalizationService.Translate(_selectedMode switch
    {
        AnalysisMode.Similar => "No encontramos imágenes suficientemente similares",
        AnalysisMode.Exif => "No encontramos grupos EXIF suficientemente similares",
        AnalysisMode.CompareFolders => "No hay coincidencias exactas entre las carpetas",
        _ => "No se encontraron duplicados exactos"
    });

    public string EmptyDescription => _selectedMode switch
    {
        AnalysisMode.Similar => LocalizationService.TranslateFormat("Se analizaron {0:N0} imágenes con un umbral del {1:0} %. Puedes reducirlo para ampliar la búsqueda.", _totalFiles, SimilarityThreshold),
        AnalysisMode.Exif => LocalizationService.TranslateFormat("Se analizaron {0:N0} imágenes buscando metadatos EXIF comparables con un umbral del {1:0} %.", _totalFiles, SimilarityThreshold),
        AnalysisMode.CompareFolders => LocalizationService.TranslateFormat("Se analizaron {0:N0} imágenes. Ningún archivo exacto aparece en más de una carpeta seleccionada.", _totalFiles),
        _ => LocalizationService.TranslateFormat("Se analizaron {0:N0} imágenes. Prueba el modo Similares para localizar versiones redimensionadas o recomprimidas.", _totalFiles)
    };

    /// <summary>
    /// Each part is included only when its setting is active; the keep rule is always first.
    /// </summary>
    public string ProSettingsSummary => string.Join(" · ", new[]
    {
        LocalizationService.Translate(KeepPreference),
        MinimumFileSizeKb > 0 ? $"≥ {MinimumFileSizeKb:0.##} KB" : null,
        ParseList(ExcludedPathTokens).Count > 0 ? $"{LocalizationService.Translate("Exclusiones")}: {ParseList(ExcludedPathTokens).Count:N0}" : null,
        ParseList(ProtectedFolders).Count > 0 ? $"{LocalizationService.Translate("Rutas protegidas")}: {ParseList(ProtectedFolders).Count:N0}" : null,
        ReadExifMetadata ? LocalizationService.Translate("EXIF") : null,
        TransformInvariantMatching || CropTolerantMatching ? LocalizationService.Translate("Rotaciones, espejos y recortes") : null
    }.Where(part => part is not null));

    public string CurrentTipTitle => CurrentTip.Title;
    public string CurrentTipText => CurrentTip.Text;
    /// <summary>
    /// Example: with 5 tips and _tipIndex 7, 7 % 5 = 2, so the counter shows "3/5" and CurrentTip
    /// is the third tip.
    /// </summary>
    public string TipCounterText => $"{_tipIndex % GetTips().Count + 1}/{GetTips().Count}";
    private (string Title, string Text) CurrentTip => GetTips()[_tipIndex % GetTips().Count];

    public string TotalFilesText => _totalFiles.ToString("N0");
    public string DuplicateFilesText => _duplicateFiles.ToString("N0");
    public string RecoverableText => ImageFileInfo.FormatBytes(_recoverableBytes);
    /// <summary>
    /// A zero duration, as after ResetStats, shows a dash instead of "0.0 s".
    /// </summary>
    public string LastElapsedText => _lastElapsed > TimeSpan.Zero ? $"{_lastElapsed.TotalSeconds:0.0} s" : "—";

    /// <summary>
    /// Raises everything that depends on IsScanning or IsFileOperation, including the empty and
    /// welcome panels, which are hidden during a scan.
    /// </summary>
    private void NotifyBusyState()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanStartScan));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowWelcome));
        RefreshCommands();
    }

    /// <summary>
    /// Adds a group and follows it, so the selection figures and the recoverable total move with
    /// the user's ticks and pins.
    /// </summary>
    private void AddGroup(DuplicateGroup group)
    {
        group.PropertyChanged += Group_PropertyChanged;
        Groups.Add(group);
    }

    private void Group_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Bulk actions tick, re-rank or protect thousands of files. Summing every group on each
        // change would grow with the square of the groups, so the totals are recounted once, after
        // them.
        if (e.PropertyName is not (nameof(DuplicateGroup.RecoverableBytes) or nameof(DuplicateGroup.SelectedCount)) || _groupStatsPending)
            return;

        // The flag is set before queuing, so every further change in the same burst returns early.
        // Example: ticking 500 files in one bulk action leads to a single recount.
        _groupStatsPending = true;
        // Background priority runs the recount after pending input and rendering on this thread's
        // dispatcher, so it falls after the bulk action has finished.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
        {
            // Cleared before recounting, so a change raised during the recount queues a fresh pass
            // instead of being lost.
            _groupStatsPending = false;
            _recoverableBytes = Groups.Sum(group => group.RecoverableBytes);
            OnPropertyChanged(nameof(RecoverableText));
            NotifySelectionStats();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ApplyProtectionState(DuplicateGroup group)
    {
        // The excluded roots are collected once per group instead of once per file.
        var autoCheckExcluded = Folders.Where(folder => folder.ExcludeFromAutoCheck).Select(folder => folder.Path).ToArray();
        foreach (var file in group.Files)
        {
            // Protection is recomputed from the current protected-folder list, so a folder removed
            // from the list also unprotects its files.
            file.IsProtected = IsProtectedPath(file.FullPath);
            file.IsAutoCheckExcluded = autoCheckExcluded.Any(root => IsSameOrUnder(file.FullPath, root));
        }

        // Pins are part of the protection: every path that refreshes it (scan results, marking,
        // a loaded project) then sees the "Nunca eliminar" files.
        ApplyPinnedState(group);
    }

    /// <summary>
    /// The protected-folder text is parsed again on every call, once per file checked, so edits
    /// take effect at the next check.
    /// </summary>
    private bool IsProtectedPath(string path) => ParseList(ProtectedFolders).Any(folder =>
    {
        try
        {
            // IsSameOrUnder normalizes both paths, which is where a malformed entry throws the
            // exceptions caught below.
            return IsSameOrUnder(path, folder);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Una ruta protegida mal escrita no protege nada, pero tampoco bloquea la revisión.
            return false;
        }
    });

    /// <summary>One entry per line or separated by ';', trimmed, blanks dropped.</summary>
    private static IReadOnlyList<string> ParseList(string? text) =>
        (text ?? string.Empty).Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Turns the chosen sort option into sort descriptions on the view; the second key breaks ties,
    /// e.g. groups with equal file counts are ordered by recoverable bytes.
    /// </summary>
    private void ApplySort()
    {
        // The default arm orders by review priority ascending, then by recoverable bytes
        // descending, and also covers any option string not listed.
        var keys = SelectedSortOption switch
        {
            "Más espacio recuperable" => new[] { (nameof(DuplicateGroup.RecoverableBytes), ListSortDirection.Descending) },
            "Más archivos por grupo" => new[] { (nameof(DuplicateGroup.Count), ListSortDirection.Descending), (nameof(DuplicateGroup.RecoverableBytes), ListSortDirection.Descending) },
            "Mayor similitud" => new[] { (nameof(DuplicateGroup.GroupSimilarity), ListSortDirection.Descending), (nameof(DuplicateGroup.RecoverableBytes), ListSortDirection.Descending) },
            "Nombre del recomendado" => new[] { (nameof(DuplicateGroup.RecommendedFileName), ListSortDirection.Ascending) },
            _ => new[] { (nameof(DuplicateGroup.ReviewPriority), ListSortDirection.Ascending), (nameof(DuplicateGroup.RecoverableBytes), ListSortDirection.Descending) }
        };

        // DeferRefresh makes the view re-sort once when the block ends instead of once per added
        // description.
        using (GroupsView.DeferRefresh())
        {
            GroupsView.SortDescriptions.Clear();
            foreach (var (property, direction) in keys)
                GroupsView.SortDescriptions.Add(new SortDescription(property, direction));
        }
    }

    /// <summary>
    /// Zeroes the counters and progress; scanning true shows an indeterminate bar with the
    /// discovery text, false leaves the bar empty.
    /// </summary>
    private void ResetStats(bool scanning)
    {
        _totalFiles = 0;
        _duplicateFiles = 0;
        _recoverableBytes = 0;
        _lastElapsed = TimeSpan.Zero;
        ProgressValue = 0;
        IsProgressIndeterminate = scanning;
        ProgressText = scanning ? LocalizationService.Translate("Descubriendo imágenes") : string.Empty;
        NotifyStats();
        NotifySelectionStats();
    }

    /// <summary>
    /// Raises the figure texts, including EmptyDescription, which quotes _totalFiles.
    /// </summary>
    private void NotifyStats()
    {
        OnPropertyChanged(nameof(TotalFilesText));
        OnPropertyChanged(nameof(DuplicateFilesText));
        OnPropertyChanged(nameof(RecoverableText));
        OnPropertyChanged(nameof(LastElapsedText));
        OnPropertyChanged(nameof(GroupCountText));
        OnPropertyChanged(nameof(FilteredGroupCountText));
        OnPropertyChanged(nameof(EmptyDescription));
    }

    /// <summary>
    /// Raises every mode-dependent text and flag together with CanStartScan, because
    /// compare-folders mode changes its folder requirement.
    /// </summary>
    private void NotifyModeProperties()
    {
        OnPropertyChanged(nameof(CurrentMode));
        OnPropertyChanged(nameof(IsExactMode));
        OnPropertyChanged(nameof(IsSimilarMode));
        OnPropertyChanged(nameof(IsCompareFoldersMode));
        OnPropertyChanged(nameof(IsExifMode));
        OnPropertyChanged(nameof(ResultTitle));
        OnPropertyChanged(nameof(ResultSubtitle));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyDescription));
        OnPropertyChanged(nameof(CanStartScan));
        RefreshCommands();
    }

    /// <summary>
    /// Raises the properties that depend on whether there are results, including the pin counts,
    /// which depend on the groups present.
    /// </summary>
    private void NotifyResultState()
    {
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(GroupCountText));
        OnPropertyChanged(nameof(FilteredGroupCountText));
        OnPropertyChanged(nameof(PinnedFilesCount));
        OnPropertyChanged(nameof(PinnedFilesCountText));
        NotifyTips();
        RefreshCommands();
    }

    /// <summary>
    /// Raises the selection counts and texts and refreshes the commands that need a selection.
    /// </summary>
    private void NotifySelectionStats()
    {
        OnPropertyChanged(nameof(SelectedFilesCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedFilesText));
        OnPropertyChanged(nameof(SelectionSummaryText));
        NotifyTips();
        RefreshCommands();
    }

    /// <summary>
    /// Drops the given paths from their groups (a group is rebuilt without them), drops groups left
    /// with fewer than two files, and recounts the figures.
    /// </summary>
    private void RefreshAfterDeletion(IReadOnlySet<string> removedPaths)
    {
        // Walking backwards lets RemoveAt and Insert at the current index leave the unvisited,
        // lower indexes untouched.
        for (var index = Groups.Count - 1; index >= 0; index--)
        {
            var group = Groups[index];
            var remaining = group.Files.Where(file => !removedPaths.Contains(file.FullPath)).ToArray();
            // Groups that lost nothing keep their object, handler and position.
            if (remaining.Length == group.Files.Count)
                continue;

            // The handler is detached before removal, so the dropped group no longer triggers
            // total recounts.
            group.PropertyChanged -= Group_PropertyChanged;
            Groups.RemoveAt(index);
            // Fewer than two remaining files means there is no duplicate left, so the group is not
            // re-inserted.
            if (remaining.Length < 2)
                continue;

            // The file objects are reused, so their ticks, pins and keep flags carry over into the
            // rebuilt group.
            var rebuilt = new DuplicateGroup
            {
                Key = group.Key,
                IsExact = group.IsExact,
                IsExifMatch = group.IsExifMatch,
                GroupSimilarity = group.GroupSimilarity,
                ExifSimilarityPercent = group.ExifSimilarityPercent,
                ExifComparableFiles = group.ExifComparableFiles,
                Files = remaining
            };
            rebuilt.PropertyChanged += Group_PropertyChanged;
            // Inserted at the old index, so the group keeps its place in Groups.
            Groups.Insert(index, rebuilt);
        }

        // Example: 1,000 discovered files and 3 deleted give 997; Math.Max keeps the total from
        // going below zero.
        _totalFiles = Math.Max(0, _totalFiles - removedPaths.Count);
        _duplicateFiles = Groups.Sum(group => Math.Max(0, group.Count - 1));
        _recoverableBytes = Groups.Sum(group => group.RecoverableBytes);
        NotifyStats();
        NotifyResultState();
        NotifySelectionStats();
        SaveRecoverySnapshot("Review", true);
    }

    /// <summary>
    /// Sends the marked files to the Recycle Bin behind the same guards as a move: protected files
    /// are unmarked, no group may lose its last copy, and the user confirms first.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        // A null result from GuardedSelection stops here, before any prompt.
        var selected = GuardedSelection();
        if (selected is null)
            return;

        // Similar and EXIF matches get a warning in the prompt, since their files are not proven
        // identical; exact modes get none.
        var safetyNote = _selectedMode == AnalysisMode.Exif
            ? "\n\nATENCIÓN: son coincidencias EXIF. Compartir metadatos no demuestra que sean duplicados; confirma manualmente cada selección antes de enviarla a la Papelera."
            : _selectedMode == AnalysisMode.Similar
                ? "\n\nATENCIÓN: son coincidencias visuales. Revisa cada selección si no has confirmado el archivo mediante Exactos."
                : string.Empty;
        // Only an explicit Yes continues; closing the box leaves every file in place.
        if (MessageBox.Show($"Se enviarán {selected.Length:N0} archivos ({ImageFileInfo.FormatBytes(selected.Sum(file => file.Length))}) a la Papelera de Windows.{safetyNote}\n\n¿Continuar?",
                "ImageTwin Pro · Papelera", MessageBoxButton.YesNo,
                safetyNote.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // IsBusy turns true, so commands and AddFolders stay locked while files are being sent.
        IsFileOperation = true;
        try
        {
            StatusText = $"Enviando {selected.Length:N0} archivos a la Papelera…";
            var deletedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sourceDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var errors = 0;
            foreach (var file in selected)
            {
                // A file already gone from disk counts as an incident and stays in its group,
                // since only paths in deletedPaths are removed from the results.
                if (!File.Exists(file.FullPath)) { errors++; continue; }
                try
                {
                    // Files are sent one at a time on the thread pool and awaited in turn;
                    // OnlyErrorDialogs lets Windows show only its error dialogs, not progress.
                    await Task.Run(() => Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        file.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin));
                    // Only successful sends are journalled as OK and added to the paths removed
                    // from the results.
                    OperationJournalService.Record("Papelera", "OK", file.FullPath, file.Length, null, null);
                    deletedPaths.Add(file.FullPath);
                    // The folder of each sent file is collected for the optional empty-folder
                    // cleanup.
                    if (Path.GetDirectoryName(file.FullPath) is { Length: > 0 } source)
                        sourceDirectories.Add(source);
                }
                catch (Exception ex)
                {
                    errors++;
                    OperationJournalService.Record("Papelera", "ERROR", file.FullPath, file.Length, null, ex.Message);
                    AppLogger.Error($"No se pudo enviar '{file.FullPath}' a la Papelera.", ex);
                }
            }

            // With nothing sent, the groups and totals are left as they were and no snapshot is
            // saved.
            if (deletedPaths.Count > 0) RefreshAfterDeletion(deletedPaths);
            if (AutoDeleteEmptyFolders) DeleteEmptyFoldersSafely(sourceDirectories);
            // Example: 10 selected files with 2 failures give "Papelera · 8 archivos enviados · 2
            // incidencias.".
            StatusText = $"Papelera · {deletedPaths.Count:N0} archivos enviados{(errors > 0 ? $" · {errors:N0} incidencias" : string.Empty)}.";
        }
        finally { IsFileOperation = false; }
    }

    /// <summary>A CSV report of every group and file, with the fields of the XML export, for Excel.</summary>
    private void ExportCsv()
    {
        // The default file name carries the local date and time to the minute.
        var dialog = new SaveFileDialog
        {
            Title = "Exportar resultados a CSV",
            Filter = "CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
            FileName = $"ImageTwinPro_{DateTime.Now:yyyyMMdd_HHmm}.csv",
            DefaultExt = ".csv"
        };
        if (dialog.ShowDialog() != true) return;

        // Quotes a field only when it contains the ';' separator, a quote or a line break,
        // doubling any inner quotes. Example: a;"b" becomes "a;""b""".
        static string Field(object? value)
        {
            // The invariant culture keeps decimal points and true/false text the same on any
            // machine; null becomes an empty field.
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            return text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        try
        {
            var lines = new List<string>
            {
                "Group;Type;GroupSimilarity;ExifSimilarity;RecoverableBytes;Keep;Selected;Protected;Path;Root;SizeBytes;Dimensions;Modified;Similarity;QualityScore;SharpnessScore;PinnedKeep;Camera;DateTaken;Lens;ISO;Exposure;Aperture;FocalLength;HasGps;Sha256"
            };
            // Groups are numbered from 1 in Groups order, which is insertion order, not the sorted
            // order shown in the view.
            var index = 0;
            foreach (var group in Groups)
            {
                index++;
                foreach (var file in group.Files)
                {
                    // One row per file with the 26 columns of the header in the same order. Type
                    // reads "Exact" whenever IsExact is true, and missing EXIF data leaves its
                    // columns empty.
                    lines.Add(string.Join(';', new object?[]
                    {
                        index, group.IsExact ? "Exact" : group.IsExifMatch ? "Exif" : "Similar",
                        group.GroupSimilarity.ToString("0.0", CultureInfo.InvariantCulture),
                        group.ExifSimilarityPercent?.ToString("0.0", CultureInfo.InvariantCulture), group.RecoverableBytes,
                        file.IsRecommendedKeep, file.IsSelectedForDeletion, file.IsProtected, file.FullPath, file.RootFolder, file.Length,
                        file.Dimensions, file.LastWriteTimeLocal.ToString("O"),
                        file.SimilarityPercent.ToString("0.0", CultureInfo.InvariantCulture),
                        file.QualityScore.ToString("0.0", CultureInfo.InvariantCulture),
                        file.SharpnessScore.ToString("0.0", CultureInfo.InvariantCulture), file.IsPinnedKeep,
                        file.Exif?.CameraText, file.Exif?.DateTaken?.ToString("O"), file.Exif?.LensText, file.Exif?.Iso,
                        file.Exif?.ExposureText, file.Exif?.ApertureText, file.Exif?.FocalLengthText, file.Exif?.HasGps == true, file.Sha256
                    }.Select(Field)));
                }
            }

            // The UTF-8 byte order mark lets Excel detect the encoding, so accented paths and
            // camera names are read correctly.
            File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            StatusText = $"Informe exportado: {dialog.FileName}";
        }
        catch (Exception ex)
        {
            // A failed write is logged and reported with a warning; the previous status text is
            // left unchanged.
            AppLogger.Error("No se pudo exportar CSV.", ex);
            MessageBox.Show("No se pudo guardar el CSV.", "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
