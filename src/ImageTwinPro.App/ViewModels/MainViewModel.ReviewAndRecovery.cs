/*
 * Handles the review stage and crash recovery for the main view model: pausing a running scan
 * through a gate, manual "pinned keep" protection of files, bulk recommendation and safe-selection
 * helpers, a summary report, and session autosave and restore. Pinned paths live in _pinnedFiles,
 * which SetPinnedFiles, TogglePinnedKeep and RestoreRecoverySessionAsync change, and
 * ApplyPinnedState copies membership onto each file's IsPinnedKeep flag. Most user actions end
 * with SaveRecoverySnapshot, which builds a RecoverySession on the calling thread and queues the
 * write on the thread pool. RestoreRecoverySessionAsync walks BuildRecoverySession's output back
 * in order: settings, folders, groups checked against the disk, derived totals and notifications,
 * then an optional restart of an interrupted scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageTwinPro.App.Services;
using ImageTwinPro.Core.Models;
using ImageTwinPro.Core.Services;

namespace ImageTwinPro.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Side effects run only when the value actually changes, so the pause button text, the
        /// pause state text and the command enable states all follow IsPaused; the setter is
        /// private and TogglePause is what changes it here.
        /// </summary>
        public bool IsPaused
        {
            get => _isPaused;
            private set
            {
                if (!SetProperty(ref _isPaused, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(PauseButtonText));
                OnPropertyChanged(nameof(PauseStateText));
                RefreshCommands();
            }
        }

        public string PauseButtonText => LocalizationService.Translate(IsPaused ? "▶ Reanudar" : "⏸ Pausar");
        /// <summary>
        /// The state text is empty while running, so bound text shows nothing unless the scan is
        /// paused.
        /// </summary>
        public string PauseStateText => IsPaused ? LocalizationService.Translate("Análisis en pausa") : string.Empty;

        /// <summary>
        /// A change refreshes GroupsView so its items are re-evaluated against the new flag, then
        /// re-announces FilteredGroupCountText so bound count text follows.
        /// </summary>
        public bool ShowOnlyNeedsReview
        {
            get => _showOnlyNeedsReview;
            set
            {
                if (!SetProperty(ref _showOnlyNeedsReview, value))
                {
                    return;
                }

                GroupsView.Refresh();
                OnPropertyChanged(nameof(FilteredGroupCountText));
            }
        }

        /// <summary>
        /// Returns a new sorted array on each read, ignoring case, so callers get a stable order
        /// and cannot alter _pinnedFiles through it.
        /// </summary>
        public IReadOnlyList<string> PinnedFilePaths => _pinnedFiles.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// Counts flagged files in the loaded groups, not the size of _pinnedFiles, so a pinned
        /// path with no loaded file is not counted: three pinned paths with one of them in a group
        /// gives 1.
        /// </summary>
        public int PinnedFilesCount => Groups.SelectMany(group => group.Files).Count(file => file.IsPinnedKeep);

        public string PinnedFilesCountText => LocalizationService.TranslateFormat("{0:N0} protegidas manualmente", PinnedFilesCount);

        public bool HasRecoverySession => RecoverySessionService.Exists;

        /// <summary>
        /// Pause and resume is only enabled while scanning and not cancelling; the pin command also
        /// requires its parameter to be an ImageFileInfo, and TogglePinnedKeep receives null for
        /// anything else.
        /// </summary>
        private void InitializeReviewCommands()
        {
            PauseResumeCommand = new RelayCommand(TogglePause, () => IsScanning && !IsCancelling);
            SmartRecommendCommand = new RelayCommand(ApplySmartRecommendations, () => Groups.Count > 0 && !IsBusy);
            SelectGreenGroupsCommand = new RelayCommand(SelectGreenGroups, () => Groups.Count > 0 && !IsBusy);
            TogglePinnedKeepCommand = new RelayCommand(
                parameter => TogglePinnedKeep(parameter as ImageFileInfo),
                parameter => parameter is ImageFileInfo && !IsBusy);
        }

        /// <summary>
        /// Replaces the whole pinned list: null is treated as empty and blank or whitespace paths
        /// are dropped, then every loaded group is re-flagged, which also clears deletion marks on
        /// pinned files.
        /// </summary>
        public void SetPinnedFiles(IEnumerable<string> paths)
        {
            _pinnedFiles.Clear();
            if (paths is not null)
            {
                foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
                {
                    _pinnedFiles.Add(path);
                }
            }

            foreach (var group in Groups)
            {
                ApplyPinnedState(group);
            }

            OnPropertyChanged(nameof(PinnedFilesCount));
            OnPropertyChanged(nameof(PinnedFilesCountText));
        }

        /// <summary>
        /// The flag is set in both directions, but only pinned files are forced out of deletion; a
        /// file that loses its pin keeps whatever selection it had.
        /// </summary>
        private void ApplyPinnedState(DuplicateGroup group)
        {
            foreach (var file in group.Files)
            {
                file.IsPinnedKeep = _pinnedFiles.Contains(file.FullPath);
                if (file.IsPinnedKeep)
                {
                    file.IsSelectedForDeletion = false;
                }
            }
        }

        /// <summary>
        /// Unpinning only clears the flag and leaves recommendation and selection untouched.
        /// Pinning makes the file the only recommended keep of the first group whose Files contains
        /// it and unmarks both it and any other pinned file in that group.
        /// </summary>
        private void TogglePinnedKeep(ImageFileInfo? file)
        {
            if (file is null)
            {
                return;
            }

            if (_pinnedFiles.Contains(file.FullPath))
            {
                _pinnedFiles.Remove(file.FullPath);
                file.IsPinnedKeep = false;
                StatusText = LocalizationService.TranslateFormat("Protección manual retirada de '{0}'.", file.FileName);
            }
            else
            {
                _pinnedFiles.Add(file.FullPath);
                file.IsPinnedKeep = true;
                // A file found in no group still gets pinned, but no recommendation or selection
                // changes.
                var group = Groups.FirstOrDefault(candidate => candidate.Files.Contains(file));
                if (group is not null)
                {
                    foreach (var candidate in group.Files)
                    {
                        // With A, B and C in a group and B recommended, pinning C leaves C as the
                        // only file with IsRecommendedKeep true.
                        candidate.IsRecommendedKeep = ReferenceEquals(candidate, file);
                        if (candidate.IsPinnedKeep || ReferenceEquals(candidate, file))
                        {
                            candidate.IsSelectedForDeletion = false;
                        }
                    }
                }

                StatusText = LocalizationService.TranslateFormat("'{0}' queda protegida: nunca se auto-marcará para eliminar.", file.FileName);
            }

            // Counts and selection stats are re-announced, and the snapshot includes results so
            // the pin survives a crash.
            OnPropertyChanged(nameof(PinnedFilesCount));
            OnPropertyChanged(nameof(PinnedFilesCountText));
            NotifySelectionStats();
            SaveRecoverySnapshot("Review", includeResults: true);
        }

        /// <summary>
        /// The guard repeats the command's enable rule and also requires a gate, so a call outside
        /// a running scan does nothing.
        /// </summary>
        private void TogglePause()
        {
            if (!IsScanning || IsCancelling || _pauseGate is null)
            {
                return;
            }

            if (IsPaused)
            {
                // Set opens the gate and Reset closes it, and IsPaused is updated only after the
                // gate has changed.
                _pauseGate.Set();
                IsPaused = false;
                StatusText = LocalizationService.Translate("Análisis reanudado.");
                ProgressText = LocalizationService.Translate("Reanudando…");
            }
            else
            {
                _pauseGate.Reset();
                IsPaused = true;
                StatusText = LocalizationService.Translate("Análisis en pausa · puedes reanudarlo o detenerlo con seguridad.");
                ProgressText = LocalizationService.Translate("En pausa");
            }

            // Saving as "Scanning" without results lets a later restore treat the session as
            // interrupted; a paused scan is stored the same way.
            SaveRecoverySnapshot("Scanning", includeResults: false);
        }

        /// <summary>
        /// Forces the quality preference, recomputes recommendations, then resorts, and saves with
        /// results so the new recommendations persist.
        /// </summary>
        private void ApplySmartRecommendations()
        {
            KeepPreference = "Mejor calidad";
            ReapplyRecommendations();
            ApplySort();
            StatusText = LocalizationService.Translate("Smart Review aplicado: se recomienda la copia con mejor puntuación técnica de cada grupo.");
            SaveRecoverySnapshot("Review", includeResults: true);
        }

        /// <summary>
        /// Clears every deletion mark across all groups first, so the final selection is exactly
        /// what MarkGroup marks in the green groups.
        /// </summary>
        private void SelectGreenGroups()
        {
            foreach (var file in Groups.SelectMany(group => group.Files))
            {
                file.IsSelectedForDeletion = false;
            }

            var selectedGroups = 0;
            // Green means ReviewPriority of 1 or less and not an EXIF match, the same test
            // GreenGroups uses in the summary report; with five groups of which three pass, the
            // status reports 3 green groups.
            foreach (var group in Groups.Where(group => group.ReviewPriority <= 1 && !group.IsExifMatch))
            {
                MarkGroup(group);
                selectedGroups++;
            }

            NotifySelectionStats();
            StatusText = LocalizationService.TranslateFormat("Selección segura aplicada · {0:N0} grupos verdes · {1:N0} archivos marcados.", selectedGroups, SelectedFilesCount);
            SaveRecoverySnapshot("Review", includeResults: true);
        }

        /// <summary>
        /// Only recommended files with a positive QualityScore enter the average, so scores 80, 90
        /// and 0 give 85. An empty set yields 0 instead of calling Average, which throws on an
        /// empty sequence.
        /// </summary>
        public ScanSummaryReport BuildScanSummaryReport()
        {
            var recommended = Groups
                .SelectMany(group => group.Files)
                .Where(file => file.IsRecommendedKeep && file.QualityScore > 0)
                .ToArray();

            // SimilarGroups counts groups that are neither exact nor EXIF matches, so the exact,
            // similar and EXIF counts never overlap for one group.
            return new ScanSummaryReport
            {
                TotalFiles = _totalFiles,
                Groups = Groups.Count,
                ExactGroups = Groups.Count(group => group.IsExact),
                SimilarGroups = Groups.Count(group => !group.IsExact && !group.IsExifMatch),
                ExifGroups = Groups.Count(group => group.IsExifMatch),
                NeedsReviewGroups = Groups.Count(group => group.NeedsReview),
                GreenGroups = Groups.Count(group => group.ReviewPriority <= 1 && !group.IsExifMatch),
                DuplicateFiles = _duplicateFiles,
                RecoverableBytes = _recoverableBytes,
                SelectedFiles = SelectedFilesCount,
                SelectedBytes = Groups.SelectMany(group => group.Files).Where(file => file.IsSelectedForDeletion).Sum(file => file.Length),
                PinnedFiles = PinnedFilesCount,
                CloudFolders = CloudFolderCount,
                AverageRecommendedQuality = recommended.Length == 0 ? 0 : recommended.Average(file => file.QualityScore),
                ElapsedSeconds = _lastElapsed.TotalSeconds
            };
        }

        /// <summary>
        /// Nothing is saved when there are no folders and no groups. The session is built on the
        /// calling thread because it reads view-model state, and only Save runs on the thread pool;
        /// the task is not awaited, so the catch covers only building the session, and
        /// HasRecoverySession is raised right after the save is queued.
        /// </summary>
        public void SaveRecoverySnapshot(string state = "Review", bool includeResults = true)
        {
            try
            {
                if (Folders.Count == 0 && Groups.Count == 0)
                {
                    return;
                }

                var session = BuildRecoverySession(state, includeResults);
                _ = Task.Run(() => RecoverySessionService.Save(session));
                OnPropertyChanged(nameof(HasRecoverySession));
            }
            catch (Exception exception)
            {
                AppLogger.Error("No se pudo preparar el autosave de recuperación.", exception);
            }
        }

        /// <summary>
        /// Limits progress snapshots to one per four seconds: calls at 0, 2 and 5 seconds save at 0
        /// and 5.
        /// </summary>
        private void SaveRecoveryProgressIfNeeded()
        {
            if (DateTime.UtcNow - _lastRecoveryProgressSaveUtc < TimeSpan.FromSeconds(4))
            {
                return;
            }

            _lastRecoveryProgressSaveUtc = DateTime.UtcNow;
            SaveRecoverySnapshot("Scanning", includeResults: false);
        }

        /// <summary>
        /// Results stay an empty list when includeResults is false, which keeps progress snapshots
        /// small. Hash variant lists are copied with ToList. FolderImageCounts holds only folders
        /// that have a count, and ToDictionary throws if two folders share a path under
        /// case-insensitive comparison; that exception lands in SaveRecoverySnapshot's catch.
        /// </summary>
        private RecoverySession BuildRecoverySession(string state, bool includeResults)
        {
            var project = new ImageTwinProject
            {
                SchemaVersion = 6,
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
                Results = includeResults ? Groups.Select(group => new ProjectGroupEntry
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
                }).ToList() : new List<ProjectGroupEntry>()
            };

            // Status and progress texts are stored with the project, so the session records how
            // the UI looked when it was saved.
            return new RecoverySession
            {
                SavedAtUtc = DateTime.UtcNow,
                State = state,
                StatusText = StatusText,
                ProgressValue = ProgressValue,
                ProgressText = ProgressText,
                Project = project
            };
        }

        /// <summary>
        /// A session with no project is ignored and nothing is cleared.
        /// </summary>
        public async Task RestoreRecoverySessionAsync(RecoverySession session, bool restartInterruptedScan)
        {
            if (session.Project is null)
            {
                return;
            }

            var project = session.Project;

            // Clearing folders first keeps folders from the current session out of the restored
            // one; settings are applied with announce false before folders and groups are
            // rebuilt.
            ClearFolders();
            // Writes the backing field directly instead of going through a setter; the mode
            // properties are announced later by NotifyModeProperties.
            _selectedMode = project.Mode;
            SimilarityThreshold = project.SimilarityThreshold;
            SelectedPerformanceProfile = project.PerformanceProfile;
            ApplyProSettings(project.KeepPreference, project.MinimumFileSizeKb, project.ExcludeHiddenAndSystemFiles, project.ExcludedPathTokens, project.ProtectedFolders, announce: false);
            ApplyFolderSettings(project.AutoDeleteEmptyFolders, project.MatchExclusionsAgainstFullPath, announce: false);
            ApplyExifAndVisualSettings(project.ReadExifMetadata, project.TransformInvariantMatching, announce: false);
            ApplyCropSettings(project.CropTolerantMatching, announce: false);
            ApplyCloudSettings(project.SkipCloudOnlineOnlyFiles, announce: false);
            RestoreViewSettings(project.ViewMode, project.ThumbnailScale);
            // Replaces the pinned list with the saved one; files flagged as pinned in the saved
            // results are added to it again while groups are rebuilt.
            SetPinnedFiles(project.PinnedFiles);

            // Cloud roots are set before AddFolders runs, and saved folders that no longer exist
            // on disk are dropped rather than re-added.
            SetForcedCloudRoots(project.Folders.Where(folder => folder.IsCloud).Select(folder => folder.Path));
            AddFolders(project.Folders.Where(folder => Directory.Exists(folder.Path)).Select(folder => folder.Path));

            foreach (var folder in Folders)
            {
                // Paths are normalized and compared ignoring case, so a folder matches its saved
                // entry even when the stored forms differ in those ways.
                var entry = project.Folders.FirstOrDefault(item => string.Equals(NormalizeFolderPath(item.Path), NormalizeFolderPath(folder.Path), StringComparison.OrdinalIgnoreCase));
                if (entry is not null)
                {
                    folder.ExcludeFromSelfScan = entry.ExcludeFromSelfScan;
                    folder.ExcludeFromAutoCheck = entry.ExcludeFromAutoCheck;
                    // FolderImageCounts is keyed by the saved entry's path, and deserialization
                    // rebuilds it with the default, case-sensitive comparer.
                    if (project.FolderImageCounts.TryGetValue(entry.Path, out var count))
                    {
                        folder.ImageCount = count;
                    }
                }
            }

            Groups.Clear();
            var skippedFiles = 0;
            foreach (var projectGroup in project.Results)
            {
                var files = new List<ImageFileInfo>();
                foreach (var entry in projectGroup.Files)
                {
                    try
                    {
                        // Each saved file is checked against the disk: a missing file, a different
                        // length or a different write time means the stored hashes may be stale,
                        // so the file is skipped and counted. Any exception while reading it is
                        // counted the same way.
                        var current = new FileInfo(entry.FullPath);
                        if (!current.Exists || current.Length != entry.Length || current.LastWriteTimeUtc != entry.LastWriteTimeUtc)
                        {
                            skippedFiles++;
                            continue;
                        }

                        var file = new ImageFileInfo
                        {
                            FullPath = entry.FullPath,
                            RootFolder = entry.RootFolder,
                            Length = entry.Length,
                            LastWriteTimeUtc = entry.LastWriteTimeUtc,
                            Sha256 = entry.Sha256,
                            PHash = entry.PHash,
                            DHash = entry.DHash,
                            PHashVariants = entry.PHashVariants,
                            DHashVariants = entry.DHashVariants,
                            CropPHashVariants = entry.CropPHashVariants,
                            CropDHashVariants = entry.CropDHashVariants,
                            Exif = entry.Exif,
                            PixelWidth = entry.PixelWidth,
                            PixelHeight = entry.PixelHeight,
                            SimilarityPercent = entry.SimilarityPercent,
                            IsRecommendedKeep = entry.IsRecommendedKeep,
                            IsSelectedForDeletion = entry.IsSelectedForDeletion,
                            SharpnessScore = entry.SharpnessScore,
                            QualityScore = entry.QualityScore,
                            IsPinnedKeep = entry.IsPinnedKeep
                        };
                        // Adding the path to _pinnedFiles keeps the list in step with the flag, so
                        // a later toggle sees the file as pinned.
                        if (entry.IsPinnedKeep)
                        {
                            _pinnedFiles.Add(entry.FullPath);
                        }

                        files.Add(file);
                    }
                    catch
                    {
                        skippedFiles++;
                    }
                }

                // A group left with fewer than two files holds no duplicate and is dropped; in a
                // group of three with two files gone, those two count as skipped but the group is
                // never shown.
                if (files.Count < 2)
                {
                    continue;
                }

                var group = new DuplicateGroup
                {
                    Key = projectGroup.Key,
                    IsExact = projectGroup.IsExact,
                    IsExifMatch = projectGroup.IsExifMatch,
                    GroupSimilarity = projectGroup.GroupSimilarity,
                    ExifSimilarityPercent = projectGroup.ExifSimilarityPercent,
                    ExifComparableFiles = projectGroup.ExifComparableFiles,
                    Files = files
                };
                // ApplyPinnedState runs last, so a pinned file ends unselected whatever the
                // earlier step set.
                ApplyProtectionState(group);
                ApplyPinnedState(group);
                AddGroup(group);
            }

            // TotalFiles falls back to the sum of folder counts, with a missing count taken as 0.
            // Duplicates are each group's size minus one, so groups of 3 and 2 give 3. A completed
            // scan is assumed only when at least one group was restored.
            _totalFiles = project.TotalFiles > 0 ? project.TotalFiles : Folders.Sum(folder => folder.ImageCount ?? 0);
            _lastElapsed = project.LastElapsedSeconds > 0 ? TimeSpan.FromSeconds(project.LastElapsedSeconds) : TimeSpan.Zero;
            _duplicateFiles = Groups.Sum(group => Math.Max(0, group.Count - 1));
            _recoverableBytes = Groups.Sum(group => group.RecoverableBytes);
            _hasCompletedScan = Groups.Count > 0;

            // All derived counters are set before these notifications, so bound views read
            // consistent totals, and sorting runs after the groups are in place.
            NotifyStats();
            NotifyModeProperties();
            NotifyResultState();
            NotifySelectionStats();
            ApplySort();
            OnPropertyChanged(nameof(PinnedFilesCount));
            OnPropertyChanged(nameof(PinnedFilesCountText));
            // With 4 groups and 2 skipped files the message names both; with no groups it only
            // reports that the settings were recovered.
            StatusText = Groups.Count > 0
                ? LocalizationService.TranslateFormat("Sesión recuperada · {0:N0} grupos restaurados", Groups.Count) + (skippedFiles > 0 ? LocalizationService.TranslateFormat(" · {0:N0} archivos cambiados/ausentes omitidos", skippedFiles) : string.Empty) + "."
                : LocalizationService.Translate("Configuración recuperada. El análisis puede reiniciarse usando la caché existente.");

            // A restart needs all of these: the caller asked for it, the saved state was
            // "Scanning" or "Cancelled" in any letter case, and CanStartScan allows it.
            var interrupted = string.Equals(session.State, "Scanning", StringComparison.OrdinalIgnoreCase)
                || string.Equals(session.State, "Cancelled", StringComparison.OrdinalIgnoreCase);
            if (restartInterruptedScan && interrupted && CanStartScan)
            {
                await StartScanAsync();
            }
        }
    }
}
