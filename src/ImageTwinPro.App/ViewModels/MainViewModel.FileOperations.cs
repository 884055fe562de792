/*
 * Carries out file operations on the files marked in the duplicate groups, and holds the main view
 * model's view and settings state. Copy and move gather the marked files, check free space on the
 * destination volume and pick a target name that is not taken. They then run each transfer on a
 * worker thread, log every outcome to the operation journal and report counts in the status text.
 * A move first passes the last-copy guard, then renames when it can or copies with size and
 * SHA-256 checks before deleting the source. View setters normalize their input and re-announce
 * the dependent layout properties, and the dry-run report sums up the selection's risk without
 * touching any file.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Runtime.Versioning;
using ImageTwinPro.App.Services;
using ImageTwinPro.Core.Models;
using ImageTwinPro.Core.Services;
using ImageTwinPro.Infrastructure.FileSystem;
using System.Security.Cryptography;
using Microsoft.VisualBasic.FileIO;

namespace ImageTwinPro.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Copies each marked file into a chosen folder and leaves the originals in place, so it does
    /// not go through the last-copy guard that moves use. A missing or failing file counts as an
    /// incident, and the loop goes on with the rest.
    /// </summary>
    private async Task CopySelectedAsync()
    {
        // Distinct drops repeated entries, so a file listed in more than one group is copied once.
        var selected = Groups.SelectMany(group => group.Files).Where(file => file.IsSelectedForDeletion).Distinct().ToArray();
        if (selected.Length == 0) return;
        var dialog = new OpenFolderDialog { Title = LocalizationService.Translate("Copiar archivos seleccionados a…"), Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        // The full byte total is required because a copy always writes new data, even on the same
        // volume.
        var requiredBytes = selected.Sum(file => file.Length);
        if (!HasEnoughDestinationSpace(dialog.FolderName, requiredBytes, out var spaceError))
        {
            MessageBox.Show(spaceError, "ImageTwin Pro · Espacio insuficiente", MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        // IsFileOperation stays true for the whole loop and is cleared in finally, so it resets
        // even if something outside the per-file try throws.
        IsFileOperation = true;
        try
        {
            var copied = 0; var errors = 0;
            foreach (var file in selected)
            {
                if (!File.Exists(file.FullPath)) { errors++; continue; }
                try
                {
                    // The name is picked per file just before its copy, so names used by earlier
                    // copies in this loop are already seen as taken.
                    var target = GetUniqueDestination(dialog.FolderName, file.FileName);
                    // The copy and both hashes run on a worker thread to keep the UI responsive;
                    // an exception from CopyVerified surfaces here through await.
                    await Task.Run(() => CopyVerified(file.FullPath, target));
                    OperationJournalService.Record("Copiar", "OK", file.FullPath, file.Length, target, "SHA-256 verificado"); copied++;
                }
                catch (Exception ex)
                {
                    errors++;
                    OperationJournalService.Record("Copiar", "ERROR", file.FullPath, file.Length, null, ex.Message);
                    AppLogger.Error($"No se pudo copiar '{file.FullPath}'.", ex);
                }
            }
            // Example: 12 copied and 1 missing gives "12 archivos copiados · 1 incidencias"; with
            // no errors the incident part is empty.
            StatusText = $"Copia terminada · {copied:N0} archivos copiados{(errors > 0 ? $" · {errors:N0} incidencias" : string.Empty)}.";
        }
        finally { IsFileOperation = false; }
    }
    /// <summary>
    /// The marked files that a move or a Recycle Bin send may touch; null when nothing is left or a
    /// group would lose its last copy.
    /// </summary>
    private ImageFileInfo[]? GuardedSelection()
    {
        var selected = Groups.SelectMany(group => group.Files).Where(file => file.IsSelectedForDeletion).Distinct().ToArray();
        if (selected.Length == 0) return null;
        // A file counts as protected either by its own flag or by its path matching
        // IsProtectedPath.
        var protectedSelected = selected.Where(file => file.IsProtected || IsProtectedPath(file.FullPath)).ToArray();
        if (protectedSelected.Length > 0)
        {
            // Unmarking changes the shared selection state, so the group check below and any later
            // dry-run see these files as kept.
            foreach (var protectedFile in protectedSelected) protectedFile.IsSelectedForDeletion = false;
            MessageBox.Show(
                LocalizationService.Translate("Hay archivos protegidos en la selección. Se han desmarcado antes de mover."),
                "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            selected = selected.Except(protectedSelected).ToArray();
            if (selected.Length == 0) return null;
        }
        // This check runs after unmarking, so protected files count as kept. Example: a group of 3
        // with all 3 marked aborts the whole operation, not only that group; 2 of 3 marked passes.
        foreach (var group in Groups)
        {
            var markedInGroup = group.Files.Count(file => file.IsSelectedForDeletion);
            if (markedInGroup >= group.Files.Count)
            {
                MessageBox.Show("Protección de última copia: el grupo que contiene '" + group.Files[0].FileName + "' quedaría vacío. Desmarca al menos un archivo.", "ImageTwin Pro · Protección activa", MessageBoxButton.OK, MessageBoxImage.Warning); return null;
            }
        }
        return selected;
    }
    /// <summary>
    /// Moves the guarded selection to a chosen folder after a confirmation whose wording and icon
    /// get stronger for EXIF and visual matches.
    /// </summary>
    private async Task MoveSelectedAsync()
    {
        var selected = GuardedSelection();
        if (selected is null) return;
        var dialog = new OpenFolderDialog { Title = LocalizationService.Translate("Mover duplicados seleccionados a…"), Multiselect = false };
        if (dialog.ShowDialog() != true) return;
        // Con espacio insuficiente no se mueve absolutamente nada.
        var requiredBytes = selected.Where(file => NeedsCopyForMove(file.FullPath, dialog.FolderName)).Sum(file => file.Length);
        if (requiredBytes > 0 && !HasEnoughDestinationSpace(dialog.FolderName, requiredBytes, out var spaceError))
        {
            MessageBox.Show(spaceError, "ImageTwin Pro · Espacio insuficiente", MessageBoxButton.OK, MessageBoxImage.Warning); return;
        }
        // EXIF and Similar modes add a warning to the prompt because their matches are not
        // byte-identical; other modes add nothing.
        var safetyNote = _selectedMode == AnalysisMode.Exif
            ? "\n\nATENCIÓN: son coincidencias EXIF. Compartir metadatos no demuestra que sean duplicados; confirma manualmente cada selección antes de moverla."
            : _selectedMode == AnalysisMode.Similar
                ? "\n\nATENCIÓN: son coincidencias visuales. Revisa cada selección si no has confirmado el archivo mediante Exactos."
                : string.Empty;
        if (MessageBox.Show($"Se moverán {selected.Length:N0} archivos a:\n{dialog.FolderName}{safetyNote}\n\n¿Continuar?",
            "ImageTwin Pro · Mover archivos", MessageBoxButton.YesNo,
            _selectedMode == AnalysisMode.Similar || _selectedMode == AnalysisMode.Exif ? MessageBoxImage.Warning : MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        IsFileOperation = true;
        try
        {
            // Case-insensitive sets match Windows path comparison; movedPaths feeds the group
            // refresh and sourceDirectories feeds the empty-folder cleanup.
            var movedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sourceDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var errors = 0;
            foreach (var file in selected)
            {
                if (!File.Exists(file.FullPath)) { errors++; continue; }
                try
                {
                    var source = Path.GetDirectoryName(file.FullPath);
                    if (!string.IsNullOrWhiteSpace(source))
                    {
                        // The source folder is recorded even when the file is skipped just below,
                        // so the cleanup may still visit it.
                        sourceDirectories.Add(source);
                        // A file already inside the destination folder counts as an incident
                        // instead of being renamed to a numbered copy next to itself.
                        if (string.Equals(NormalizeFolderPath(source), NormalizeFolderPath(dialog.FolderName), StringComparison.OrdinalIgnoreCase))
                        {
                            errors++;
                            continue;
                        }
                    }
                    // Nunca sobrescribir destinos existentes en una operación de archivos.
                    var target = GetUniqueDestination(dialog.FolderName, file.FileName);
                    await Task.Run(() => MoveSafely(file.FullPath, target));
                    OperationJournalService.Record("Mover", "OK", file.FullPath, file.Length, target, null); movedPaths.Add(file.FullPath);
                }
                catch (Exception ex)
                {
                    errors++; OperationJournalService.Record("Mover", "ERROR", file.FullPath, file.Length, null, ex.Message);
                    AppLogger.Error($"No se pudo mover '{file.FullPath}'.", ex);
                }
            }
            // Only paths that actually moved are removed from the groups; failed files stay
            // listed.
            if (movedPaths.Count > 0) RefreshAfterDeletion(movedPaths);
            // The cleanup starts from the source folder of every attempted file, including skipped
            // and failed ones.
            if (AutoDeleteEmptyFolders) DeleteEmptyFoldersSafely(sourceDirectories);
            StatusText = $"Movimiento terminado · {movedPaths.Count:N0} archivos{(errors > 0 ? $" · {errors:N0} incidencias" : string.Empty)}.";
        }
        finally { IsFileOperation = false; }
    }
    /// <summary>Determina si mover un archivo requiere copiar bytes reales a otro volumen.</summary>
    private static bool NeedsCopyForMove(string sourcePath, string destinationFolder)
    {
        try
        {
            // Compares volume roots such as "C:\" and "D:\"; different roots mean a real copy. Any
            // path error is treated as cross-volume, so the space check is not skipped.
            var source = Path.GetPathRoot(Path.GetFullPath(sourcePath));
            var destination = Path.GetPathRoot(Path.GetFullPath(destinationFolder));
            return !string.Equals(source, destination, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }
    /// <summary>Comprueba espacio libre antes de copiar/mover entre volúmenes de forma conservadora.</summary>
    private static bool HasEnoughDestinationSpace(string destinationFolder, long requiredBytes, out string message)
    {
        message = string.Empty;
        try
        {
            // A root that cannot be resolved, or a drive that is not ready, lets the operation go
            // ahead, as does any exception below. The check only blocks when it reads an actual
            // shortfall.
            var root = Path.GetPathRoot(Path.GetFullPath(destinationFolder));
            if (string.IsNullOrWhiteSpace(root)) return true;
            var info = new DriveInfo(root);
            if (!info.IsReady) return true;
            // The margin is 2% of the payload with a 64 MiB floor. Example: 1 GiB needs 1 GiB + 64
            // MiB, since 2% is only about 20 MiB; 10 GiB needs 10 GiB + about 205 MiB.
            var margin = Math.Max(64L * 1024L * 1024L, requiredBytes / 50L);
            var needed = requiredBytes + margin;
            if (info.AvailableFreeSpace >= needed) return true;
            message = $"El destino no parece tener espacio libre suficiente.\n\nNecesario aproximado: {ImageFileInfo.FormatBytes(needed)}\nDisponible: {ImageFileInfo.FormatBytes(info.AvailableFreeSpace)}\n\nNo se ha modificado ningún archivo.";
            return false;
        }
        catch { return true; }
    }
    /// <summary>Copia y compara tamaño + SHA-256 antes de considerar válido el destino.</summary>
    private static void CopyVerified(string source, string target)
    {
        // With overwrite false, the copy fails instead of replacing a file that appeared at the
        // target after GetUniqueDestination picked it.
        File.Copy(source, target, overwrite: false);
        try
        {
            var originalInfo = new FileInfo(source);
            var copyInfo = new FileInfo(target);
            // The cheap length check runs first, so a short copy fails before both files are
            // hashed.
            if (originalInfo.Length != copyInfo.Length) throw new IOException("El tamaño del archivo copiado no coincide con el original.");
            var originalHash = ComputeSha256Hex(source);
            var copyHash = ComputeSha256Hex(target);
            if (!string.Equals(originalHash, copyHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("La verificación SHA-256 del archivo copiado ha fallado.");
        }
        catch
        {
            // Any failure in the checks deletes the copy on a best-effort basis and rethrows the
            // original exception; the source file is not touched.
            try { if (File.Exists(target)) File.Delete(target); } catch { }
            throw;
        }
    }
    /// <summary>Mueve con rename cuando el sistema de archivos lo permite o con copia + verificación + borrado en volúmenes distintos; nunca sobrescribe.</summary>
    private static void MoveSafely(string source, string target)
    {
        try
        {
            // File.Move without overwrite; on the same volume this is a rename.
            File.Move(source, target);
            // Guards against a move that reports success but leaves the source in place or no
            // target. This exception also lands in the IOException handler below.
            if (!File.Exists(target) || File.Exists(source)) throw new IOException("Windows no confirmó correctamente el movimiento del archivo.");
        }
        catch (IOException)
        {
            // Normalmente es el caso de distinto volumen. No usar Move(,true): si algo falla no puede dañar el destino existente.
            if (File.Exists(target)) throw;
            // This is the cross-volume path: the copy is checked by size and SHA-256 before the
            // source is deleted.
            CopyVerified(source, target);
            // If the source cannot be deleted, the verified copy is removed on a best-effort basis
            // and the error rethrown, leaving the source as the surviving file.
            try { File.Delete(source); }
            catch
            {
                try { File.Delete(target); } catch { }
                throw;
            }
        }
    }
    /// <summary>
    /// FileShare ReadWrite and Delete let the hash open files that other handles still hold. The 1
    /// MiB buffer and SequentialScan suit one forward read. Convert.ToHexString returns uppercase,
    /// which is why callers compare case-insensitively.
    /// </summary>
    private static string ComputeSha256Hex(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
    /// <summary>
    /// Creates the destination folder if needed, then returns the first free name, with a folder of
    /// that name also counting as taken. Example: if "IMG_01.jpg" exists it tries "IMG_01 (2).jpg",
    /// then "(3)", up to 99999, and throws if all are taken.
    /// </summary>
    private static string GetUniqueDestination(string destinationFolder, string fileName)
    {
        Directory.CreateDirectory(destinationFolder);
        var target = Path.Combine(destinationFolder, fileName);
        if (!File.Exists(target) && !Directory.Exists(target)) return target;
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var number = 2; number < 100000; number++)
        {
            target = Path.Combine(destinationFolder, $"{baseName} ({number}){extension}");
            if (!File.Exists(target) && !Directory.Exists(target)) return target;
        }
        throw new IOException("No se pudo generar un nombre de destino libre.");
    }
    /// <summary>
    /// Walks up from each source folder, deleting it while empty and then trying its parent. It
    /// stops at a folder listed in Folders, at a non-empty folder, or on any error. Example: moving
    /// the last file out of Scan\2020\Jan removes Jan, then 2020 if it is now empty, and stops at
    /// Scan when Scan is a listed folder.
    /// </summary>
    private void DeleteEmptyFoldersSafely(IEnumerable<string> startingDirectories)
    {
        foreach (var start in startingDirectories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var current = start;
            while (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
            {
                if (Folders.Any(folder => string.Equals(NormalizeFolderPath(folder.Path), NormalizeFolderPath(current), StringComparison.OrdinalIgnoreCase))) break;
                try
                {
                    if (Directory.EnumerateFileSystemEntries(current).Any()) break;
                    // With recursive false, Delete fails rather than removing content that
                    // appeared after the emptiness check; the catch then ends the walk.
                    Directory.Delete(current, recursive: false);
                    current = Path.GetDirectoryName(current);
                }
                catch { break; }
            }
        }
    }
    /// <summary>
    /// A change also raises ProSettingsSummary, which is derived from this flag; the private setter
    /// is reached through ApplyExifAndVisualSettings.
    /// </summary>
    public bool ReadExifMetadata
    {
        get => _readExifMetadata;
        private set { if (SetProperty(ref _readExifMetadata, value)) OnPropertyChanged(nameof(ProSettingsSummary)); }
    }

    /// <summary>
    /// A change also refreshes SimilarityGuidance, which depends on this flag.
    /// </summary>
    public bool TransformInvariantMatching
    {
        get => _transformInvariantMatching;
        private set
        {
            if (SetProperty(ref _transformInvariantMatching, value))
            {
                OnPropertyChanged(nameof(ProSettingsSummary));
                OnPropertyChanged(nameof(SimilarityGuidance));
            }
        }
    }

    /// <summary>
    /// SetProperty raises notices only for values that changed. The status note appears only when
    /// folders are loaded and no analysis is running, and announce false applies the settings
    /// silently.
    /// </summary>
    public void ApplyExifAndVisualSettings(bool readExifMetadata, bool transformInvariantMatching, bool announce = true)
    {
        ReadExifMetadata = readExifMetadata;
        TransformInvariantMatching = transformInvariantMatching;
        OnPropertyChanged(nameof(ProSettingsSummary));
        if (announce && HasFolders && !IsBusy)
            StatusText = "Ajustes EXIF/Visual Pro aplicados. Repite el análisis para aplicarlos por completo.";
    }
    public bool CropTolerantMatching
    {
        get => _cropTolerantMatching;
        private set
        {
            if (SetProperty(ref _cropTolerantMatching, value))
            {
                OnPropertyChanged(nameof(ProSettingsSummary));
                OnPropertyChanged(nameof(SimilarityGuidance));
            }
        }
    }

    /// <summary>
    /// Follows the same pattern as the EXIF settings: the flag's own notices, plus an optional
    /// status note when folders are loaded and nothing is busy.
    /// </summary>
    public void ApplyCropSettings(bool cropTolerantMatching, bool announce = true)
    {
        CropTolerantMatching = cropTolerantMatching;
        if (announce && HasFolders && !IsBusy)
            StatusText = "Ajustes Visual Intelligence aplicados. Repite el análisis para recalcular las huellas si es necesario.";
    }

    public string SelectedViewMode
    {
        get => _selectedViewMode;
        set
        {
            // Any value not in ViewModes falls back to "Tarjetas"; an unchanged value skips the
            // dependent notices.
            var normalized = ViewModes.Contains(value) ? value : "Tarjetas";
            if (!SetProperty(ref _selectedViewMode, normalized)) return;
            NotifyViewProperties();
        }
    }
    public double ThumbnailScale
    {
        get => _thumbnailScale;
        set
        {
            // Out-of-range scales are clamped, e.g. 2.0 becomes 1.35 and 0.5 becomes 0.75, before
            // the layout properties are notified.
            var clamped = Math.Clamp(value, 0.75, 1.35);
            if (!SetProperty(ref _thumbnailScale, clamped)) return;
            NotifyViewProperties();
        }
    }
    /// <summary>
    /// Example: a scale of 1.2 shows "120%".
    /// </summary>
    public string ThumbnailScaleText => $"{ThumbnailScale * 100d:0}%";
    /// <summary>
    /// Each view mode has a base card width multiplied by the scale, and unknown modes use the
    /// "Tarjetas" width. Example: "Compacta" at 1.2 gives 246.
    /// </summary>
    public double ImageCardWidth => SelectedViewMode switch
    {
        "Compacta" => 205 * ThumbnailScale,
        "Galería" => 340 * ThumbnailScale,
        "Detalles" => 330 * ThumbnailScale,
        _ => 288 * ThumbnailScale,
    };
    /// <summary>
    /// Example: "Galería" at 0.75 gives 172.5.
    /// </summary>
    public double ThumbnailHeight => SelectedViewMode switch
    {
        "Compacta" => 108 * ThumbnailScale,
        "Galería" => 230 * ThumbnailScale,
        "Detalles" => 128 * ThumbnailScale,
        _ => 158 * ThumbnailScale,
    };
    /// <summary>
    /// These flags choose which detail blocks the cards show and are re-announced by
    /// NotifyViewProperties.
    /// </summary>
    public bool ShowExtendedDetails => SelectedViewMode is "Tarjetas" or "Detalles";
    public bool ShowExifCompact => SelectedViewMode == "Detalles";
    public bool IsCompactView => SelectedViewMode == "Compacta";

    public RelayCommand DryRunCommand { get; private set; } = null!;

    private void InitializeDryRunCommand()
    {
        // The command is enabled only with a selection and no running work; the report it opens
        // changes no files.
        DryRunCommand = new RelayCommand(ShowDryRun, () => HasSelection && !IsBusy);
    }

    public void RestoreViewSettings(string viewMode, double thumbnailScale)
    {
        // Unlike the setter, restore replaces an out-of-range saved scale with 1.0 instead of
        // clamping it; e.g. a stored 2.0 becomes 100%, not 135%.
        SelectedViewMode = ViewModes.Contains(viewMode ?? string.Empty) ? viewMode! : "Tarjetas";
        ThumbnailScale = thumbnailScale is >= 0.75 and <= 1.35 ? thumbnailScale : 1.0;
    }

    /// <summary>
    /// This must list every property computed from SelectedViewMode or ThumbnailScale; one left out
    /// would keep showing its old value.
    /// </summary>
    private void NotifyViewProperties()
    {
        OnPropertyChanged(nameof(ImageCardWidth));
        OnPropertyChanged(nameof(ThumbnailHeight));
        OnPropertyChanged(nameof(ThumbnailScaleText));
        OnPropertyChanged(nameof(ShowExtendedDetails));
        OnPropertyChanged(nameof(ShowExifCompact));
        OnPropertyChanged(nameof(IsCompactView));
    }

    public DryRunReport BuildDryRunReport()
    {
        var selected = Groups.SelectMany(g => g.Files).Where(f => f.IsSelectedForDeletion).Distinct().ToArray();
        var selectedGroups = Groups.Where(g => g.Files.Any(f => f.IsSelectedForDeletion)).ToArray();
        // A group is at risk when every file in it is marked, or when any marked file in it is
        // protected.
        var groupsAtRisk = selectedGroups.Count(g =>
            g.Files.Count(f => f.IsSelectedForDeletion) >= g.Files.Count ||
            g.Files.Any(f => f.IsSelectedForDeletion && (f.IsProtected || IsProtectedPath(f.FullPath))));
        var protectedFiles = selected.Count(f => f.IsProtected || IsProtectedPath(f.FullPath));
        var missingFiles = selected.Count(f => !File.Exists(f.FullPath));
        // Exact and EXIF counts come from the type of each group. Every other marked file is taken
        // as a visual match, and Math.Max keeps that remainder from going negative.
        var exactFiles = selectedGroups.Where(g => g.IsExact).Sum(g => g.Files.Count(f => f.IsSelectedForDeletion));
        var exifFiles = selectedGroups.Where(g => g.IsExifMatch).Sum(g => g.Files.Count(f => f.IsSelectedForDeletion));
        var similarFiles = Math.Max(0, selected.Length - exactFiles - exifFiles);
        // Any at-risk group or protected file gives "Alto"; otherwise any EXIF or similar file
        // gives "Medio"; only an all-exact selection is "Bajo". Example: 4 exact files plus 1
        // similar file give "Medio".
        var risk = groupsAtRisk > 0 || protectedFiles > 0 ? "Alto" : exifFiles > 0 || similarFiles > 0 ? "Medio" : "Bajo";
        var recommendation = risk switch
        {
            "Alto" => "Hay elementos protegidos o grupos cuya integridad requiere atención. Revisa la selección antes de continuar.",
            "Medio" => "La selección incluye coincidencias visuales o EXIF. Confírmalas con Vista/Comparador antes de una operación real.",
            _ => "La selección está formada por duplicados exactos y no se detectan alertas previas. Se mantendrá la protección de última copia.",
        };
        return new DryRunReport
        {
            SelectedFiles = selected.Length,
            SelectedBytes = selected.Sum(f => f.Length),
            ProtectedFiles = protectedFiles,
            MissingFiles = missingFiles,
            ExactFiles = exactFiles,
            SimilarFiles = similarFiles,
            ExifFiles = exifFiles,
            AffectedGroups = selectedGroups.Length,
            GroupsAtRisk = groupsAtRisk,
            RiskLevel = risk,
            Recommendation = recommendation,
        };
    }

    private void ShowDryRun()
    {
        // Opens modally over the main window with a fresh report built from the current selection.
        new DryRunWindow(BuildDryRunReport()) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// These commands start out null! and must be assigned before the view binds to them.
    /// </summary>
    public RelayCommand PauseResumeCommand { get; private set; } = null!;
    public RelayCommand SmartRecommendCommand { get; private set; } = null!;
    public RelayCommand SelectGreenGroupsCommand { get; private set; } = null!;
    public RelayCommand TogglePinnedKeepCommand { get; private set; } = null!;
}
