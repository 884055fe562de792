/*
 * Dialog that lists cloud-synced folders found by CloudSourceDetector, plus folders the user adds
 * by hand, and returns the ticked, available ones. The bound collection is the state shared by
 * refresh, manual add and confirm. On confirm, the paths go to SelectedPaths and DialogResult
 * becomes true. The skip-online-only option comes in through the constructor and is read back
 * through SkipOnlineOnlyFiles.
 */
using ImageTwinPro.App.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace ImageTwinPro.App
{
    public partial class CloudSourcesWindow : Window
    {
        /// <summary>
        /// Bound to CloudList, so additions and clears appear in the list at once.
        /// </summary>
        private readonly ObservableCollection<CloudSourceInfo> _sources = new();
        /// <summary>
        /// Stays empty unless the user confirms a non-empty selection.
        /// </summary>
        public IReadOnlyList<string> SelectedPaths { get; private set; } = Array.Empty<string>();

        public CloudSourcesWindow(bool skipOnlineOnlyFiles)
        {
            InitializeComponent();
            SkipOnlineOnlyCheckBox.IsChecked = skipOnlineOnlyFiles;
            CloudList.ItemsSource = _sources;
            LocalizationService.Apply(this);
            RefreshSources();
        }

        public bool SkipOnlineOnlyFiles => SkipOnlineOnlyCheckBox.IsChecked == true;

        private void RefreshSources()
        {
            // Clearing and re-detecting also drops any folders added by hand.
            _sources.Clear();
            foreach (CloudSourceInfo source in CloudSourceDetector.Detect())
                _sources.Add(source);

            DetectionSummaryText.Text = _sources.Count == 0
                ? LocalizationService.Translate("No se han detectado carpetas cloud sincronizadas. Puedes añadir una manualmente.")
                : LocalizationService.TranslateFormat(
                    "{0:N0} fuentes cloud detectadas",
                    _sources.Count);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshSources();

        private void AddCustom_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dlg = new()
            {
                Title = LocalizationService.Translate("Selecciona una carpeta sincronizada o montada en la nube"),
                Multiselect = true
            };

            if (dlg.ShowDialog() != true)
                return;

            // Folders that no longer exist are skipped. A path already listed is ignored
            // regardless of case, so C:\Sync and c:\sync count as one entry.
            foreach (string path in dlg.FolderNames.Where(Directory.Exists))
            {
                if (_sources.Any(source => string.Equals(source.Path, path, StringComparison.OrdinalIgnoreCase)))
                    continue;

                _sources.Add(new CloudSourceInfo(
                    LocalizationService.Translate("Nube personalizada"),
                    path,
                    LocalizationService.Translate("Añadida manualmente")));
            }

            // The count includes both detected and manually added entries.
            DetectionSummaryText.Text = LocalizationService.TranslateFormat(
                "{0:N0} fuentes cloud disponibles",
                _sources.Count);
        }

        private void AddSelected_Click(object sender, RoutedEventArgs e)
        {
            // An entry counts only if it is both ticked and available; repeated paths that differ
            // only in case collapse to one.
            string[] selected = _sources
                .Where(source => source.IsSelected && source.IsAvailable)
                .Select(source => source.Path)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (selected.Length == 0)
            {
                MessageBox.Show(
                    LocalizationService.Translate("Selecciona al menos una fuente cloud disponible."),
                    LocalizationService.Translate("ImageTwin Pro · Nube"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            SelectedPaths = selected;
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
