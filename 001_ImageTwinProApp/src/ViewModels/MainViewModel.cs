using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using ImageTwinPro.App.Services;
using ImageTwinPro.Core.Interfaces;
using ImageTwinPro.Core.Models;
using Microsoft.Win32;
using System.Threading;

namespace ImageTwinPro.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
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
        SimilarityThreshold = threshold;
        ShowTips = showTips;
        // An unknown or missing profile name falls back to "Equilibrado", so
        // ResolvePerformanceParallelism always gets a known profile or its default branch.
        SelectedPerformanceProfile = PerformanceProfiles.Contains(performanceProfile ?? string.Empty)
            ? performanceProfile!
            : "Equilibrado";

        AddFolders(folders);
        NotifyModeProperties();
        NotifyTips();
        StatusText = Folders.Count > 0
            ? $"Sesión restaurada · {Folders.Count:N0} carpetas listas para analizar."
            : "Añade una o varias carpetas para comenzar.";
    }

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
        OnPropertyChanged(nameof(ProSettingsSummary));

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
                if (!string.IsNullOrWhiteSpace(path))
                    _forcedCloudRoots.Add(NormalizeFolderPath(path));
            }
            catch
            {
                // Una ruta no disponible de la sesión anterior no debe impedir iniciar la app.
            }
        }
    }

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

    public void ApplyCloudSettings(bool skipOnlineOnlyFiles, bool announce = true)
    {
        SkipCloudOnlineOnlyFiles = skipOnlineOnlyFiles;

        if (!announce)
            return;

        StatusText = SkipCloudOnlineOnlyFiles
            ? LocalizationService.Translate("Modo nube seguro activado: se omitirán archivos solo online.")
            : LocalizationService.Translate("Modo nube completo activado: el cliente cloud puede descargar archivos bajo demanda.");
    }

    public void AddFolders(IEnumerable<string> paths)
    {
        // The folder list is not changed during a scan, because the roots and FilesPerRoot are
        // matched against these entries.
        if (IsBusy)
            return;

        var added = 0;
        var duplicates = 0;
        var replacedChildren = 0;

        foreach (var rawPath in paths)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawPath) || !Directory.Exists(rawPath))
                    continue;

                var path = NormalizeFolderPath(rawPath);

                // Paths are compared case-insensitively after normalization, so "C:\Fotos\" and
                // "c:\fotos" count as the same folder.
                if (Folders.Any(folder => string.Equals(folder.Path, path, StringComparison.OrdinalIgnoreCase)))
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

                var entry = new FolderEntryViewModel(path, _forcedCloudRoots.Contains(path));
                // The handler is attached to each new entry so changes to its folder rules reach
                // this view model.
                entry.PropertyChanged += FolderRule_PropertyChanged;
                Folders.Add(entry);
                added++;
            }
            catch (Exception exception)
            {
                AppLogger.Error($"No se pudo añadir la carpeta '{rawPath}'.", exception);
            }
        }

        if (added > 0 || duplicates > 0 || replacedChildren > 0)
        {
            var parts = new List<string>();
            if (added > 0) parts.Add($"{added:N0} {(added == 1 ? "carpeta añadida" : "carpetas añadidas")}");
            if (replacedChildren > 0) parts.Add($"{replacedChildren:N0} subcarpetas redundantes retiradas");
            if (duplicates > 0) parts.Add($"{duplicates:N0} omitidas por estar ya cubiertas");

            StatusText = string.Join(" · ", parts) + ".";
        }
    }

    private static string NormalizeFolderPath(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);

        // A drive root keeps its trailing separator ("C:\"), because trimming it would give "C:",
        // which means the current directory on that drive.
        if (!string.IsNullOrWhiteSpace(root) && string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            return root;

        return Path.TrimEndingDirectorySeparator(full);
    }

    private static bool IsSameOrUnder(string candidatePath, string rootPath)
    {
        var candidate = NormalizeFolderPath(candidatePath);
        var root = NormalizeFolderPath(rootPath);

        if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
            return true;

        // The separator is added before the prefix check so "C:\Fotos" does not count as
        // containing "C:\Fotos2"; a root such as "C:\" already ends in one.
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
    }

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

    private void RemoveFolder(FolderEntryViewModel? folder)
    {
        if (folder is null)
            return;

        Folders.Remove(folder);
        // Forced cloud roots are kept normalized, so the entry's path removes the matching item.
        _forcedCloudRoots.Remove(folder.Path);
    }

    private void ClearFolders()
    {
        if (Folders.Count == 0)
            return;

        Folders.Clear();
        _forcedCloudRoots.Clear();
        StatusText = "Biblioteca vaciada. Añade carpetas para iniciar un nuevo análisis.";
    }

    private void ClearResults()
    {
        if (IsBusy)
            return;

        Groups.Clear();
        _hasCompletedScan = false;
        ResetStats(false);
        SearchText = string.Empty;
        StatusText = HasFolders
            ? "Resultados limpiados. Las carpetas se conservan y están listas para un nuevo análisis."
            : "Resultados limpiados.";
        NotifyResultState();
    }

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

        StatusText = mode switch
        {
            AnalysisMode.Similar => "Modo Similares: ajusta el umbral y pulsa Buscar duplicados.",
            AnalysisMode.ExifSimilarity => "Modo EXIF: busca grupos por metadatos similares. Es un modo de revisión, no de borrado automático.",
            AnalysisMode.FolderComparison => "Modo Comparar carpetas: selecciona al menos dos carpetas.",
            _ => "Modo Exactos: preclasificación rápida y confirmación SHA-256."
        };

        _tipIndex = 0;
        NotifyTips();
        RefreshCommands();
    }

    private async Task StartScanAsync()
    {
        var requested = Folders.Select(folder => folder.Path).ToArray();
        var roots = requested.Where(Directory.Exists).ToArray();
        var unavailableCount = requested.Length - roots.Length;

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

            if (decision != MessageBoxResult.Yes)
                return;
        }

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
        IsPaused = false;
        IsCancelling = false;
        IsScanning = true;
        _hasCompletedScan = false;
        Groups.Clear();
        ResetStats(true);
        NotifyResultState();
        NotifyTips();

        var token = _cts.Token;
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

        SaveRecoverySnapshot("Scanning");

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

            ApplySort();

            foreach (var folder in Folders)
            {
                // Folders with no entry in FilesPerRoot, including unavailable roots that were
                // skipped, show zero instead of keeping a count from an earlier scan.
                folder.ImageCount = result.FilesPerRoot.TryGetValue(folder.Path, out var count) ? count : 0;
            }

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
            ProgressValue = 100;
            ProgressText = $"Finalizado · {result.Elapsed.TotalSeconds:0.0} s";
            StatusText = result.Groups.Count == 0
                ? $"Análisis completado · {result.TotalFilesDiscovered:N0} imágenes · sin coincidencias."
                : $"Análisis completado · {result.Groups.Count:N0} grupos · {result.DuplicateFiles:N0} copias potenciales.";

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
            IsCancelling = false;
            IsPaused = false;
            IsScanning = false;
            // Setting the gate before disposing it releases any thread still waiting on a pause,
            // so no waiter is left blocked on a disposed handle.
            _pauseGate?.Set();
            _pauseGate?.Dispose();
            _pauseGate = null;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private async Task SwitchToSimilarAndScanAsync()
    {
        if (_selectedMode != AnalysisMode.Similar)
        {
            _selectedMode = AnalysisMode.Similar;
            NotifyModeProperties();
        }

        await StartScanAsync();
    }

    private void CancelScan()
    {
        // Repeated cancel requests are ignored while one is already in progress, so the status and
        // progress text are written only once.
        if (_cts is null || !IsScanning || IsCancelling)
            return;

        IsCancelling = true;
        IsPaused = false;
        // The gate is released before cancelling because a paused scan blocked on it could not
        // otherwise observe the token and finish.
        _pauseGate?.Set();
        StatusText = "Cancelando análisis… espera a que termine la operación de disco actual.";
        ProgressText = "Cancelando…";
        _cts.Cancel();
    }

    public void CancelActiveScan() => _cts?.Cancel();

    private void UpdateScanProgress(ScanProgress value)
    {
        // Late reports that arrive while cancelling or paused are dropped, so they cannot
        // overwrite the "Cancelando…" or paused text.
        if (!IsScanning || IsCancelling || IsPaused)
            return;

        SaveRecoveryProgressIfNeeded();
        var file = string.IsNullOrWhiteSpace(value.CurrentFile)
            ? string.Empty
            : " · " + Path.GetFileName(value.CurrentFile);

        StatusText = LocalizationService.Translate(value.Phase) + file;
        // A total of zero or less means the file count is still unknown, so the bar is
        // indeterminate and only the processed count is shown.
        IsProgressIndeterminate = value.Total <= 0;
        ProgressValue = value.Total > 0 ? value.Percentage : 0;
        ProgressText = value.Total > 0
            ? $"{value.Processed:N0} / {value.Total:N0} · {value.Percentage:0} %"
            : $"{value.Processed:N0} encontradas";
    }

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

    private void AutoSelect()
    {
        foreach (var group in Groups)
            MarkGroup(group);

        StatusText = $"Auto-selección aplicada · {SelectedFilesCount:N0} copias marcadas · siempre se conserva una por grupo.";
        SaveRecoverySnapshot("Review", true);
    }

    private void ClearSelection()
    {
        foreach (var file in Groups.SelectMany(g => g.Files))
            file.IsSelectedForDeletion = false;

        StatusText = "Selección limpiada. No hay archivos preparados para la Papelera.";
        SaveRecoverySnapshot("Review", true);
    }

    private void MarkGroup(DuplicateGroup? group)
    {
        if (group is null || group.Files.Count == 0)
            return;

        // EXIF groups are never marked automatically, because similar metadata alone does not
        // prove the images are the same.
        if (group.IsExifMatch)
        {
            StatusText = "Los grupos EXIF no se auto-marcan: metadatos similares no demuestran que las imágenes sean duplicadas. Confirma con Similares o Exactos.";
            return;
        }

        ApplyProtectionState(group);
        // Protection state is refreshed before choosing the file to keep, so protected files are
        // considered with their current state.
        var preferred = ChooseKeepFile(group.Files);

        // Only non-preferred files are marked, and pinned, protected or auto-check-excluded files
        // are never marked. This leaves at least the preferred file in every group.
        foreach (var file in group.Files)
            file.IsSelectedForDeletion = !ReferenceEquals(file, preferred) && !file.IsPinnedKeep && !file.IsProtected && !file.IsAutoCheckExcluded;
    }

    private static void ClearGroup(DuplicateGroup? group)
    {
        if (group is null)
            return;

        foreach (var file in group.Files)
            file.IsSelectedForDeletion = false;
    }

    private void KeepFile(ImageFileInfo? file)
    {
        if (file is null)
            return;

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
            item.RecommendationReason = keep
                ? "Seleccionada manualmente por el usuario para conservar."
                : group.IsExifMatch
                    ? "Coincidencia EXIF: no se auto-marca para eliminar. Confirma primero el contenido visual o exacto."
                    : "No seleccionada como copia a conservar. Revísala antes de enviarla a la Papelera.";
        }

        // Totals are summed again because changing which file is kept changes each group's
        // recoverable bytes.
        _recoverableBytes = Groups.Sum(item => item.RecoverableBytes);
        NotifyStats();

        // Only these two sort orders depend on the kept file, so the other orders are not
        // re-sorted.
        if (SelectedSortOption is "Nombre del recomendado" or "Más espacio recuperable")
            ApplySort();

        StatusText = $"'{file.FileName}' se conservará. El resto del grupo queda marcado para revisión.";
        SaveRecoverySnapshot("Review", true);
    }

    private void SetSimilarityPreset(object? value)
    {
        if (value is null)
            return;

        // Preset values are parsed with the invariant culture, so "85.5" reads the same under a
        // culture that uses a comma for decimals.
        if (double.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var threshold))
            SimilarityThreshold = threshold;
    }
}
