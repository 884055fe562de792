/*
 * Saves the current scan settings, folder list and duplicate groups to a JSON project file and
 * restores them later. On load, a file is kept only if it still matches its saved size and write
 * time. The code also exports the groups as an XML report, opens an image with its associated
 * program, and marks, clears or inverts deletion selections across the groups the view currently
 * shows. Save and load copy the same fields one by one, so a field added to one needs a matching
 * line in the other. Loading rebuilds folders first, then groups, then recomputes counters before
 * raising change notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using System.Windows;
using ImageTwinPro.App.Services;
using ImageTwinPro.Core.Models;
using Microsoft.Win32;

namespace ImageTwinPro.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Asks for a target path, copies settings, folder entries and every group into an
    /// ImageTwinProject, and writes it as indented JSON. Cancelling the dialog writes nothing and
    /// leaves the status text unchanged.
    /// </summary>
    private void SaveProject()
    {
        // The default name carries the local time to the minute, so two saves within the same
        // minute propose the same file name.
        var dialog = new SaveFileDialog
        {
            Title = "Guardar proyecto ImageTwin Pro",
            Filter = "Proyecto ImageTwin Pro (*.itp)|*.itp|JSON (*.json)|*.json|Todos los archivos (*.*)|*.*",
            FileName = $"ImageTwin_{DateTime.Now:yyyyMMdd_HHmm}.itp",
            DefaultExt = ".itp"
        };

        // ShowDialog returns a nullable bool; only an explicit true continues, so both null and
        // false count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Pins, folder entries, groups and hash variant lists are copied with ToList, so the saved
        // object holds its own lists. FolderImageCounts only gets folders whose count is known: a
        // folder that was never counted is left out rather than stored as zero.
        var project = new ImageTwinProject
        {
            Mode = CurrentMode,
            SimilarityThreshold = SimilarityThreshold,
            PerformanceProfile = SelectedPerformanceProfile,
            KeepPreference = KeepPreference,
            MinimumFileSizeKb = MinimumFileSizeKb,
            ExcludeHiddenAndSystemFiles = ExcludeHiddenAndSystemFiles,
            ExcludedPathTokens = ExcludedPathTokens,
            ProtectedFolders = ProtectedFolders,
            AutoDeleteEmptyFolders = AutoDeleteEmptyFolders,
            MatchExclusionsAgainstFullPath = MatchExclusionsAgainstFullPath,
            ReadExifMetadata = ReadExifMetadata,
            TransformInvariantMatching = TransformInvariantMatching,
            CropTolerantMatching = CropTolerantMatching,
            SkipCloudOnlineOnlyFiles = SkipCloudOnlineOnlyFiles,
            ViewMode = SelectedViewMode,
            ThumbnailScale = ThumbnailScale,
            PinnedFiles = PinnedFilePaths.ToList(),
            Folders = Folders.Select(folder => new ProjectFolderEntry
            {
                Path = folder.Path,
                ExcludeFromSelfScan = folder.ExcludeFromSelfScan,
                ExcludeFromAutoCheck = folder.ExcludeFromAutoCheck,
                IsCloud = folder.IsCloudBacked
            }).ToList(),
            FolderImageCounts = Folders
                .Where(folder => folder.ImageCount.HasValue)
                .ToDictionary(folder => folder.Path, folder => folder.ImageCount!.Value, StringComparer.OrdinalIgnoreCase),
            TotalFiles = _totalFiles,
            LastElapsedSeconds = _lastElapsed.TotalSeconds,
            Results = Groups.Select(group => new ProjectGroupEntry
            {
                Key = group.Key,
                IsExact = group.IsExact,
                IsExifMatch = group.IsExifMatch,
                GroupSimilarity = group.GroupSimilarity,
                ExifSimilarityPercent = group.ExifSimilarityPercent,
                ExifComparableFiles = group.ExifComparableFiles,
                Files = group.Files.Select(file => new ProjectFileEntry
                {
                    FullPath = file.FullPath,
                    RootFolder = file.RootFolder,
                    Length = file.Length,
                    LastWriteTimeUtc = file.LastWriteTimeUtc,
                    Sha256 = file.Sha256,
                    PHash = file.PHash,
                    DHash = file.DHash,
                    PHashVariants = file.PHashVariants.ToList(),
                    DHashVariants = file.DHashVariants.ToList(),
                    CropPHashVariants = file.CropPHashVariants.ToList(),
                    CropDHashVariants = file.CropDHashVariants.ToList(),
                    Exif = file.Exif,
                    PixelWidth = file.PixelWidth,
                    PixelHeight = file.PixelHeight,
                    SimilarityPercent = file.SimilarityPercent,
                    IsRecommendedKeep = file.IsRecommendedKeep,
                    IsSelectedForDeletion = file.IsSelectedForDeletion,
                    IsPinnedKeep = file.IsPinnedKeep,
                    SharpnessScore = file.SharpnessScore,
                    QualityScore = file.QualityScore
                }).ToList()
            }).ToList()
        };

        // Serialization and the write share one try, so a denied path, a full disk or a serializer
        // error is logged and shown as a warning instead of escaping the command.
        try
        {
            // WriteAllText replaces an existing file of the same name entirely.
            System.IO.File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(project, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
            // The status text and the log entry are only produced after the write has succeeded.
            StatusText = $"Proyecto guardado · {dialog.FileName}";
            AppLogger.Info($"Proyecto guardado en '{dialog.FileName}'.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo guardar el proyecto.", ex);
            System.Windows.MessageBox.Show(LocalizationService.Translate("No se pudo guardar el proyecto."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads the chosen file, checks its format marker, then replaces the current folders, settings
    /// and results with the saved ones. Any exception from reading, parsing or rebuilding reaches
    /// the single catch, which logs it and shows a warning. Steps already applied before the
    /// exception stay applied.
    /// </summary>
    private void LoadProject()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Abrir proyecto ImageTwin Pro",
            Filter = "Proyecto ImageTwin Pro (*.itp;*.json)|*.itp;*.json|Todos los archivos (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var project = JsonSerializer.Deserialize<ImageTwinProject>(File.ReadAllText(dialog.FileName));
            // A file that parses as JSON but is the literal null, or whose Format is not exactly
            // "ImageTwinProProject" (ordinal, case-sensitive), is rejected through the same catch
            // as corrupt JSON.
            if (project is null || !string.Equals(project.Format, "ImageTwinProProject", StringComparison.Ordinal))
            {
                throw new InvalidDataException("El archivo no es un proyecto ImageTwin Pro válido.");
            }

            // Existing folders are cleared first, so the loaded folders replace the current list
            // instead of merging with it.
            ClearFolders();
            // The backing field is set directly; the mode-related notifications are raised later
            // by NotifyModeProperties.
            _selectedMode = project.Mode;
            SimilarityThreshold = project.SimilarityThreshold;
            SelectedPerformanceProfile = project.PerformanceProfile;
            ApplyProSettings(project.KeepPreference, project.MinimumFileSizeKb, project.ExcludeHiddenAndSystemFiles, project.ExcludedPathTokens, project.ProtectedFolders, false);
            ApplyFolderSettings(project.AutoDeleteEmptyFolders, project.MatchExclusionsAgainstFullPath, false);
            ApplyExifAndVisualSettings(project.ReadExifMetadata, project.TransformInvariantMatching, false);
            ApplyCropSettings(project.CropTolerantMatching, false);
            ApplyCloudSettings(project.SkipCloudOnlineOnlyFiles, false);
            RestoreViewSettings(project.ViewMode, project.ThumbnailScale);
            SetPinnedFiles(project.PinnedFiles);
            // Cloud roots are forced from the saved IsCloud flags before the folders are added.
            // Only saved folders that still exist on disk are added; the others are dropped
            // without a message.
            SetForcedCloudRoots(project.Folders.Where(folder => folder.IsCloud).Select(folder => folder.Path));
            AddFolders(project.Folders.Where(folder => Directory.Exists(folder.Path)).Select(folder => folder.Path));
            foreach (var folder in Folders)
            {
                // Both paths go through NormalizeFolderPath and are compared ignoring case, so a
                // saved entry still matches an added folder whose path differs in case or in
                // whatever that normalization removes.
                var saved = project.Folders.FirstOrDefault(item => string.Equals(NormalizeFolderPath(item.Path), NormalizeFolderPath(folder.Path), StringComparison.OrdinalIgnoreCase));
                if (saved is not null)
                {
                    folder.ExcludeFromSelfScan = saved.ExcludeFromSelfScan;
                    folder.ExcludeFromAutoCheck = saved.ExcludeFromAutoCheck;
                    // The image-count dictionary is looked up with the saved entry's path, its key
                    // when saved, since deserialization builds it again with its default,
                    // case-sensitive comparer.
                    if (project.FolderImageCounts.TryGetValue(saved.Path, out var savedCount))
                    {
                        folder.ImageCount = savedCount;
                    }
                }
            }

            // Old results are cleared before restoring. The two counters feed the final status
            // message and _hasCompletedScan.
            Groups.Clear();
            var missingFiles = 0;
            var restoredGroups = 0;
            foreach (var savedGroup in project.Results)
            {
                var files = new List<ImageFileInfo>();
                foreach (var savedFile in savedGroup.Files)
                {
                    try
                    {
                        var info = new FileInfo(savedFile.FullPath);
                        // A file is restored only if it exists with the same length and the exact
                        // same UTC write time, because its saved hashes describe the old content.
                        // For example, an image edited without a size change still gets a new
                        // write time, so it counts as missing.
                        if (!info.Exists || info.Length != savedFile.Length || info.LastWriteTimeUtc != savedFile.LastWriteTimeUtc)
                        {
                            missingFiles++;
                            continue;
                        }

                        files.Add(new ImageFileInfo
                        {
                            FullPath = savedFile.FullPath,
                            RootFolder = savedFile.RootFolder,
                            Length = savedFile.Length,
                            LastWriteTimeUtc = savedFile.LastWriteTimeUtc,
                            Sha256 = savedFile.Sha256,
                            PHash = savedFile.PHash,
                            DHash = savedFile.DHash,
                            PHashVariants = savedFile.PHashVariants,
                            DHashVariants = savedFile.DHashVariants,
                            CropPHashVariants = savedFile.CropPHashVariants,
                            CropDHashVariants = savedFile.CropDHashVariants,
                            Exif = savedFile.Exif,
                            PixelWidth = savedFile.PixelWidth,
                            PixelHeight = savedFile.PixelHeight,
                            SimilarityPercent = savedFile.SimilarityPercent,
                            IsRecommendedKeep = savedFile.IsRecommendedKeep,
                            IsSelectedForDeletion = savedFile.IsSelectedForDeletion,
                            IsPinnedKeep = savedFile.IsPinnedKeep,
                            SharpnessScore = savedFile.SharpnessScore,
                            QualityScore = savedFile.QualityScore
                        });
                    }
                    catch
                    {
                        // Exceptions from FileInfo or its properties, such as a malformed path or
                        // denied access, count the file as missing instead of aborting the whole
                        // load.
                        missingFiles++;
                    }
                }

                // A group left with fewer than two files is no longer a duplicate set and is
                // dropped. For example, a saved group of 3 with 2 changed files keeps 1 file, is
                // skipped, and adds 2 to missingFiles.
                if (files.Count < 2)
                {
                    continue;
                }

                // Key and similarity values are taken as saved and are not recomputed for the
                // files that survived.
                var group = new DuplicateGroup
                {
                    Key = savedGroup.Key,
                    IsExact = savedGroup.IsExact,
                    IsExifMatch = savedGroup.IsExifMatch,
                    GroupSimilarity = savedGroup.GroupSimilarity,
                    ExifSimilarityPercent = savedGroup.ExifSimilarityPercent,
                    ExifComparableFiles = savedGroup.ExifComparableFiles,
                    Files = files
                };
                // Protection and pins are not in the file; they follow the current settings.
                ApplyProtectionState(group);
                AddGroup(group);
                restoredGroups++;
            }

            // _hasCompletedScan is only true if at least one group came back, so a project whose
            // files all changed behaves like an unscanned one.
            _hasCompletedScan = restoredGroups > 0;
            // The total falls back in order: saved total if positive, else the sum of known folder
            // counts, else distinct paths across groups. Example: with no saved total and no
            // counts, groups {a,b} and {b,c,d} give 4.
            _totalFiles = project.TotalFiles > 0 ? project.TotalFiles : Folders.Sum(folder => folder.ImageCount ?? 0);
            if (_totalFiles == 0 && restoredGroups > 0)
            {
                _totalFiles = Groups.SelectMany(group => group.Files).Select(file => file.FullPath).Distinct(StringComparer.OrdinalIgnoreCase).LongCount();
            }
            // A saved elapsed time of zero or less becomes TimeSpan.Zero.
            _lastElapsed = project.LastElapsedSeconds > 0 ? TimeSpan.FromSeconds(project.LastElapsedSeconds) : TimeSpan.Zero;
            // Duplicates are the files beyond one per group: Count values 2 and 3 give 1 + 2 = 3.
            // Math.Max keeps an empty group from contributing -1.
            _duplicateFiles = Groups.Sum(group => Math.Max(0, group.Count - 1));
            _recoverableBytes = Groups.Sum(group => group.RecoverableBytes);

            // Notifications run only after every field is set, so bindings read the final values.
            // ApplySort runs once, after all groups are added.
            NotifyStats();
            NotifyModeProperties();
            NotifyResultState();
            ApplySort();
            NotifySelectionStats();
            // With groups restored, the status shows the group count and, only if some files were
            // skipped, the skipped count. With none, it asks for a new analysis.
            StatusText = restoredGroups > 0
                ? $"Proyecto cargado · {restoredGroups:N0} grupos restaurados{(missingFiles > 0 ? $" · {missingFiles:N0} archivos cambiados/ausentes omitidos" : string.Empty)}."
                : $"Proyecto cargado · {Folders.Count:N0} carpetas listas. Ejecuta el análisis para obtener resultados actuales.";
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo cargar el proyecto.", ex);
            System.Windows.MessageBox.Show(LocalizationService.Translate("No se pudo abrir el proyecto o el archivo está dañado."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Checks that the file exists before launching, so a blank or removed path gets an information
    /// message instead of an exception.
    /// </summary>
    private static void OpenAssociatedProgram(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            System.Windows.MessageBox.Show(LocalizationService.Translate("La imagen ya no existe o no está disponible."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // UseShellExecute = true hands the path to the Windows shell, which opens it with the
            // associated program. With the .NET default of false, the image would be started as an
            // executable and fail.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogger.Error($"No se pudo abrir '{path}' con su aplicación asociada.", ex);
            System.Windows.MessageBox.Show(LocalizationService.Translate("Windows no pudo abrir la imagen con su aplicación asociada."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Writes one Group element per entry in Groups, numbered from 1. It uses the full Groups list,
    /// not just the filtered view. Missing EXIF values become empty elements, so every File element
    /// has the same shape.
    /// </summary>
    private void ExportXml()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar resultados a XML",
            Filter = "XML (*.xml)|*.xml|Todos los archivos (*.*)|*.*",
            FileName = $"ImageTwinPro_{DateTime.Now:yyyyMMdd_HHmm}.xml",
            DefaultExt = ".xml"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // exportedAt is local time in the round-trip "O" format, which includes the UTC
            // offset.
            var root = new XElement("ImageTwinProResults",
                new XAttribute("version", "1.9.1"),
                new XAttribute("mode", CurrentMode),
                new XAttribute("exportedAt", DateTime.Now.ToString("O")));
            var index = 0;
            foreach (var group in Groups)
            {
                index++;
                var groupElement = new XElement("Group",
                    new XAttribute("index", index),
                    new XAttribute("type", group.IsExact ? "Exact" : group.IsExifMatch ? "Exif" : "Similar"),
                    new XAttribute("similarity", group.GroupSimilarity.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)),
                    new XAttribute("exifSimilarity", group.ExifSimilarityPercent?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty),
                    new XAttribute("recoverableBytes", group.RecoverableBytes));
                foreach (var file in group.Files)
                {
                    // The bool attributes and elements are written as lowercase "true"/"false".
                    groupElement.Add(new XElement("File",
                        new XAttribute("keep", file.IsRecommendedKeep),
                        new XAttribute("selected", file.IsSelectedForDeletion),
                        new XAttribute("protected", file.IsProtected),
                        new XElement("Path", file.FullPath),
                        new XElement("Root", file.RootFolder),
                        new XElement("SizeBytes", file.Length),
                        new XElement("Dimensions", file.Dimensions),
                        new XElement("Modified", file.LastWriteTimeLocal.ToString("O")),
                        new XElement("Similarity", file.SimilarityPercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)),
                        new XElement("QualityScore", file.QualityScore.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)),
                        new XElement("SharpnessScore", file.SharpnessScore.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)),
                        new XElement("PinnedKeep", file.IsPinnedKeep),
                        new XElement("Exif",
                            new XElement("Camera", file.Exif?.CameraText ?? string.Empty),
                            new XElement("DateTaken", file.Exif?.DateTaken?.ToString("O") ?? string.Empty),
                            new XElement("Lens", file.Exif?.LensText ?? string.Empty),
                            new XElement("ISO", file.Exif?.Iso?.ToString() ?? string.Empty),
                            new XElement("Exposure", file.Exif?.ExposureText ?? string.Empty),
                            new XElement("Aperture", file.Exif?.ApertureText ?? string.Empty),
                            new XElement("FocalLength", file.Exif?.FocalLengthText ?? string.Empty),
                            new XElement("HasGps", file.Exif?.HasGps == true)),
                        new XElement("Sha256", file.Sha256 ?? string.Empty)));
                }

                root.Add(groupElement);
            }

            // Save overwrites any existing file at the chosen path.
            new XDocument(root).Save(dialog.FileName);
            StatusText = $"Informe XML exportado · {dialog.FileName}";
        }
        catch (Exception ex)
        {
            AppLogger.Error("No se pudo exportar XML.", ex);
            System.Windows.MessageBox.Show(LocalizationService.Translate("No se pudo guardar el XML."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The current filtered and sorted view is copied into an array, so the loops below walk a
    /// fixed list even if the view refreshes while selections change. OfType skips any item that is
    /// not a DuplicateGroup.
    /// </summary>
    private IEnumerable<DuplicateGroup> VisibleGroups() => GroupsView.Cast<object>().OfType<DuplicateGroup>().ToArray();

    /// <summary>
    /// Only visible groups are marked; groups hidden by the current filter keep their selection.
    /// </summary>
    private void MarkVisible()
    {
        foreach (var group in VisibleGroups())
        {
            MarkGroup(group);
        }
        StatusText = $"Quick Check aplicado · {SelectedFilesCount:N0} archivos marcados.";
        // The recovery snapshot is taken after the change, so it records the new selection.
        SaveRecoverySnapshot("Review", true);
    }

    /// <summary>
    /// The counterpart of MarkVisible: ClearGroup runs on visible groups only, followed by a
    /// snapshot.
    /// </summary>
    private void ClearVisible()
    {
        foreach (var group in VisibleGroups())
        {
            ClearGroup(group);
        }
        StatusText = "Quick Uncheck aplicado a los grupos visibles.";
        SaveRecoverySnapshot("Review", true);
    }

    /// <summary>
    /// EXIF-match groups are fully unchecked rather than inverted. In other groups, the keep copy
    /// is the recommended file or else the first file. The keep copy and any pinned, protected or
    /// auto-check-excluded file always end up unchecked; every other file flips. For example, A
    /// (keep), B checked and C unchecked become A off, B off, C on.
    /// </summary>
    private void InvertVisible()
    {
        foreach (var group in VisibleGroups())
        {
            if (group.IsExifMatch)
            {
                foreach (var file in group.Files)
                {
                    file.IsSelectedForDeletion = false;
                }

                continue;
            }

            // For an empty group, keep is null and the loop below does nothing.
            var keep = group.Files.FirstOrDefault(file => file.IsRecommendedKeep) ?? group.Files.FirstOrDefault();
            foreach (var file in group.Files)
            {
                if (file == keep || file.IsPinnedKeep || file.IsProtected || file.IsAutoCheckExcluded)
                {
                    file.IsSelectedForDeletion = false;
                }
                else
                {
                    file.IsSelectedForDeletion = !file.IsSelectedForDeletion;
                }
            }
        }

        // Selection statistics are raised once, after all flips, rather than once per file.
        NotifySelectionStats();
        StatusText = "Selección invertida en los grupos visibles manteniendo la copia protegida. Los grupos EXIF se omiten por seguridad.";
        SaveRecoverySnapshot("Review", true);
    }
}
