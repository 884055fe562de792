/*
 * Hosts the main view model and links it to saved settings and the dialogs. At construction the
 * saved UserSettings are pushed into the view model in a fixed order: cloud roots first, then the
 * PRO, folder, EXIF and crop options, then the session, folder rules, view and pins. Only then is
 * the DataContext set. On closing, the same state is gathered back from the view model and saved.
 * Settings, cloud sources and session restore are refused while the view model is busy. A language
 * change in the PRO dialog re-translates the window and the view model in place.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ImageTwinPro.App.Services;
using ImageTwinPro.App.ViewModels;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.App;

/// <summary>
/// The program's main window: restores the saved settings into the view model at start, writes
/// them back on close, and opens the other windows.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Created with the window and never replaced, so every binding and every handler below works
    /// on this one instance.
    /// </summary>
    private readonly MainViewModel _viewModel = new();
    /// <summary>
    /// Read once in the constructor and written once in Window_Closing.
    /// </summary>
    private readonly UserSettingsService _settingsService = new();

    public MainWindow()
    {
        InitializeComponent();

        UserSettings settings = _settingsService.Load();
        // The saved cloud roots are handed over before RestoreSession brings back the folder list.
        _viewModel.SetForcedCloudRoots(settings.CloudRoots);
        // announce: false keeps the start-up restore silent. The same helper runs with announce:
        // true after the PRO dialog.
        ApplySettings(settings.KeepPreference, settings.MinimumFileSizeKb, settings.ExcludeHiddenAndSystemFiles, settings.ExcludedPathTokens,
            settings.ProtectedFolders, settings.AutoDeleteEmptyFolders, settings.MatchExclusionsAgainstFullPath, settings.ReadExifMetadata,
            settings.TransformInvariantMatching, settings.CropTolerantMatching, announce: false);
        _viewModel.ApplyCloudSettings(settings.SkipCloudOnlineOnlyFiles, announce: false);
        _viewModel.RestoreSession(settings.Folders, settings.Mode, settings.SimilarityThreshold, settings.ShowTips, settings.PerformanceProfile);
        // Folder rules come after RestoreSession, which brings back the folders these path lists
        // refer to.
        _viewModel.RestoreFolderRules(settings.SelfScanExcludedFolders, settings.AutoCheckExcludedFolders);
        _viewModel.RestoreViewSettings(settings.ViewMode, settings.ThumbnailScale);
        _viewModel.SetPinnedFiles(settings.PinnedFiles);

        // Set only after every restore, so the bindings first read the restored values.
        DataContext = _viewModel;
        LocalizationService.Apply(this);
    }

    /// <summary>
    /// Shared by start-up and the PRO dialog. It splits the ten values over the four view-model
    /// appliers, always in the same order and with the same announce flag.
    /// </summary>
    private void ApplySettings(string keepPreference, double minimumFileSizeKb, bool excludeHiddenAndSystemFiles, string excludedPathTokens,
        string protectedFolders, bool autoDeleteEmptyFolders, bool matchExclusionsAgainstFullPath, bool readExifMetadata,
        bool transformInvariantMatching, bool cropTolerantMatching, bool announce)
    {
        _viewModel.ApplyProSettings(keepPreference, minimumFileSizeKb, excludeHiddenAndSystemFiles, excludedPathTokens, protectedFolders, announce);
        _viewModel.ApplyFolderSettings(autoDeleteEmptyFolders, matchExclusionsAgainstFullPath, announce);
        _viewModel.ApplyExifAndVisualSettings(readExifMetadata, transformInvariantMatching, announce);
        _viewModel.ApplyCropSettings(cropTolerantMatching, announce);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for a file-list drop while nothing is busy; anything else shows the
        // no-drop cursor. Handled keeps the default handling from overriding the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !_viewModel.IsBusy ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Dropped folders are added; dropped files are passed over, since the scan works on folders.</summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        // A drop that is not a file list gives no string array and is ignored. A folder removed
        // since it was dragged also fails Directory.Exists.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            _viewModel.AddFolders(paths.Where(Directory.Exists));
    }

    /// <summary>F1 and Ctrl+, open windows; the other shortcuts are the window's key bindings.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels before the focused control sees the key, so F1 works even from a
        // text box, and Handled keeps the key from reaching it.
        if (e.Key == Key.F1)
        {
            Help_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.OemComma && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Keyboard.Modifiers must equal Control exactly, so Ctrl+Shift+comma does not open the
            // settings.
            Settings_Click(sender, e);
            e.Handled = true;
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The question is asked only while IsScanning is true; otherwise the window goes straight
        // to the save below.
        if (_viewModel.IsScanning)
        {
            if (MessageBox.Show(
                    LocalizationService.Translate("Hay un análisis en curso. ¿Quieres cancelarlo y cerrar ImageTwin Pro?"),
                    LocalizationService.Translate("ImageTwin Pro · Análisis en curso"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // Cancelling the close leaves the scan running and skips the settings save.
                e.Cancel = true;
                return;
            }

            // The scan is cancelled first, and the settings save below still runs.
            _viewModel.CancelActiveScan();
        }

        // Per-folder flags are saved as three separate path lists: cloud-backed, excluded from
        // self-scan, and excluded from auto-check. The constructor hands them back through
        // SetForcedCloudRoots and RestoreFolderRules.
        _settingsService.Save(new UserSettings
        {
            Folders = _viewModel.Folders.Select(folder => folder.Path).ToList(),
            Mode = _viewModel.CurrentMode,
            SimilarityThreshold = _viewModel.SimilarityThreshold,
            ShowTips = _viewModel.ShowTips,
            PerformanceProfile = _viewModel.SelectedPerformanceProfile,
            KeepPreference = _viewModel.KeepPreference,
            MinimumFileSizeKb = _viewModel.MinimumFileSizeKb,
            ExcludeHiddenAndSystemFiles = _viewModel.ExcludeHiddenAndSystemFiles,
            ExcludedPathTokens = _viewModel.ExcludedPathTokens,
            ProtectedFolders = _viewModel.ProtectedFolders,
            AutoDeleteEmptyFolders = _viewModel.AutoDeleteEmptyFolders,
            MatchExclusionsAgainstFullPath = _viewModel.MatchExclusionsAgainstFullPath,
            ReadExifMetadata = _viewModel.ReadExifMetadata,
            TransformInvariantMatching = _viewModel.TransformInvariantMatching,
            CropTolerantMatching = _viewModel.CropTolerantMatching,
            UiLanguage = LocalizationService.RequestedLanguageCode,
            SkipCloudOnlineOnlyFiles = _viewModel.SkipCloudOnlineOnlyFiles,
            CloudRoots = _viewModel.Folders.Where(folder => folder.IsCloudBacked).Select(folder => folder.Path).ToList(),
            SelfScanExcludedFolders = _viewModel.Folders.Where(folder => folder.ExcludeFromSelfScan).Select(folder => folder.Path).ToList(),
            AutoCheckExcludedFolders = _viewModel.Folders.Where(folder => folder.ExcludeFromAutoCheck).Select(folder => folder.Path).ToList(),
            ViewMode = _viewModel.SelectedViewMode,
            ThumbnailScale = _viewModel.ThumbnailScale,
            PinnedFiles = _viewModel.PinnedFilePaths.ToList()
        });
    }

    /// <summary>While a scan or file operation runs, says so and returns true.</summary>
    private bool RefusedWhileBusy(string message, string title)
    {
        if (!_viewModel.IsBusy)
            return false;

        MessageBox.Show(LocalizationService.Translate(message), LocalizationService.Translate(title), MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (RefusedWhileBusy("Espera a que termine o cancela la operación actual antes de cambiar los ajustes PRO.", "ImageTwin Pro · Ajustes PRO"))
            return;

        // The dialog starts from the current values. They reach the view model only if ShowDialog
        // returns true.
        var dialog = new ProSettingsWindow(
            _viewModel.KeepPreference,
            _viewModel.MinimumFileSizeKb,
            _viewModel.ExcludeHiddenAndSystemFiles,
            _viewModel.ExcludedPathTokens,
            _viewModel.ProtectedFolders,
            _viewModel.AutoDeleteEmptyFolders,
            _viewModel.MatchExclusionsAgainstFullPath,
            _viewModel.ReadExifMetadata,
            _viewModel.TransformInvariantMatching,
            _viewModel.CropTolerantMatching,
            LocalizationService.RequestedLanguageCode)
        { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        ApplySettings(dialog.KeepPreference, dialog.MinimumFileSizeKb, dialog.ExcludeHiddenAndSystemFiles, dialog.ExcludedPathTokens,
            dialog.ProtectedFolders, dialog.AutoDeleteEmptyFolders, dialog.MatchExclusionsAgainstFullPath, dialog.ReadExifMetadata,
            dialog.TransformInvariantMatching, dialog.CropTolerantMatching, announce: true);

        // Compared case-insensitively, so "ES" against "es" causes no re-translation. On a real
        // change, Initialize runs first, then Apply re-translates the window tree and
        // RefreshLocalization updates the view model's texts.
        if (!string.Equals(dialog.UiLanguage, LocalizationService.RequestedLanguageCode, StringComparison.OrdinalIgnoreCase))
        {
            LocalizationService.Initialize(dialog.UiLanguage);
            LocalizationService.Apply(this);
            _viewModel.RefreshLocalization();
        }
    }

    private void Cloud_Click(object sender, RoutedEventArgs e)
    {
        if (RefusedWhileBusy("Espera a que termine o cancela la operación actual antes de modificar las fuentes cloud.", "ImageTwin Pro · Nube"))
            return;

        var dialog = new CloudSourcesWindow(_viewModel.SkipCloudOnlineOnlyFiles) { Owner = this };
        // In the ApplyCloudSettings call below, announce compares the dialog's choice with the
        // view model's value before it is applied, so only an actual change is announced.
        var addSelected = dialog.ShowDialog() == true;

        // The safe-mode checkbox counts however the dialog is closed; the selected folders are
        // added only on "Añadir seleccionadas".
        _viewModel.ApplyCloudSettings(dialog.SkipOnlineOnlyFiles, announce: dialog.SkipOnlineOnlyFiles != _viewModel.SkipCloudOnlineOnlyFiles);
        if (addSelected)
            _viewModel.AddCloudFolders(dialog.SelectedPaths);
    }

    // Template content is outside the logical tree that LocalizationService.Apply walks, so each
    // folder, group and image card is translated as it loads.
    private void Template_Loaded(object sender, RoutedEventArgs e) => LocalizationService.ApplyElement((DependencyObject)sender);

    private void Recovery_Click(object sender, RoutedEventArgs e)
    {
        // Restoring replaces the folder list and the groups, which a running scan still uses.
        if (RefusedWhileBusy("Espera a que termine o cancela la operación actual antes de restaurar una sesión.", "ImageTwin Pro · Análisis en curso"))
            return;

        // The recovery window gets the view model itself, so a restore there changes the main
        // window's state directly.
        new RecoveryCenterWindow(_viewModel) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// History, health, help and about open even while busy; none of them goes through
    /// RefusedWhileBusy.
    /// </summary>
    private void History_Click(object sender, RoutedEventArgs e) => new OperationHistoryWindow { Owner = this }.ShowDialog();

    private void Health_Click(object sender, RoutedEventArgs e) => new HealthCenterWindow { Owner = this }.ShowDialog();

    private void Help_Click(object sender, RoutedEventArgs e) => new HelpCenterWindow { Owner = this }.ShowDialog();

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        // With no groups there is nothing to summarise, so BuildScanSummaryReport is not called.
        if (!_viewModel.HasGroups)
        {
            MessageBox.Show(LocalizationService.Translate("Todavía no hay resultados para resumir."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        new ScanSummaryWindow(_viewModel.BuildScanSummaryReport()) { Owner = this }.ShowDialog();
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext must be an ImageFileInfo; a click from anything else
        // does nothing.
        if ((sender as FrameworkElement)?.DataContext is ImageFileInfo file)
            new ImagePreviewWindow(file) { Owner = this }.ShowDialog();
    }
}
