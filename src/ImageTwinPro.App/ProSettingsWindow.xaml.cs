/*
 * Edits the advanced scan and cleanup settings as a modal dialog. The constructor fills the
 * controls from the caller's current values. Save_Click checks the minimum size, copies every
 * control into the properties and closes the dialog with a true result. The properties are set
 * only in Save_Click, so a caller must read them only after a true result. After a cancel they
 * still hold their initializer defaults, not the values passed in.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ImageTwinPro.App.Services;

namespace ImageTwinPro.App;

/// <summary>
/// Ajustes avanzados de preferencia automática, exclusiones y carpetas protegidas.
/// </summary>
public partial class ProSettingsWindow : Window
{
    public double MinimumFileSizeKb { get; private set; }

    public bool ExcludeHiddenAndSystemFiles { get; private set; } = true;

    public string ExcludedPathTokens { get; private set; } = string.Empty;

    public string ProtectedFolders { get; private set; } = string.Empty;

    public bool AutoDeleteEmptyFolders { get; private set; }

    public bool MatchExclusionsAgainstFullPath { get; private set; } = true;

    public bool ReadExifMetadata { get; private set; } = true;

    public bool TransformInvariantMatching { get; private set; } = true;

    public bool CropTolerantMatching { get; private set; }

    public string UiLanguage { get; private set; } = "auto";

    public string KeepPreference { get; private set; } = "Mejor calidad";

    public ProSettingsWindow(
        string keepPreference,
        double minimumFileSizeKb,
        bool excludeHiddenAndSystemFiles,
        string excludedPathTokens,
        string protectedFolders,
        bool autoDeleteEmptyFolders,
        bool matchExclusionsAgainstFullPath,
        bool readExifMetadata,
        bool transformInvariantMatching,
        bool cropTolerantMatching,
        string uiLanguage)
    {
        InitializeComponent();
        // The language and the keep preference are both matched against each item's Tag, the value
        // Save_Click stores.
        SelectLanguage(uiLanguage);
        SelectComboValue(KeepPreferenceCombo, keepPreference);
        // This uses the current culture, like the TryParse in Save_Click, so the value parses back
        // unchanged. With a comma-decimal culture, 1.5 shows as "1,5". The "0.##" format drops
        // trailing zeros, so 20 shows as "20".
        MinimumSizeTextBox.Text = minimumFileSizeKb.ToString("0.##", CultureInfo.CurrentCulture);
        ExcludeHiddenCheckBox.IsChecked = excludeHiddenAndSystemFiles;
        ExcludedPathsTextBox.Text = excludedPathTokens ?? string.Empty;
        ProtectedFoldersTextBox.Text = protectedFolders ?? string.Empty;
        AutoDeleteEmptyFoldersCheckBox.IsChecked = autoDeleteEmptyFolders;
        MatchFullPathCheckBox.IsChecked = matchExclusionsAgainstFullPath;
        ReadExifCheckBox.IsChecked = readExifMetadata;
        TransformInvariantCheckBox.IsChecked = transformInvariantMatching;
        CropTolerantCheckBox.IsChecked = cropTolerantMatching;
        LocalizationService.Apply(this);
    }

    /// <summary>
    /// A null or blank code becomes "auto". Otherwise the code is trimmed and lowercased before an
    /// ordinal, case-insensitive match on each item's Tag, so " EN " selects an item tagged "en".
    /// An unknown code selects the first item.
    /// </summary>
    private void SelectLanguage(string? languageCode)
    {
        string requested = string.IsNullOrWhiteSpace(languageCode) ? "auto" : languageCode.Trim().ToLowerInvariant();
        foreach (ComboBoxItem item in LanguageCombo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), requested, StringComparison.OrdinalIgnoreCase))
            {
                LanguageCombo.SelectedItem = item;
                return;
            }
        }

        LanguageCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// The comparison uses the current culture and ignores case, unlike the ordinal match in
    /// SelectLanguage. When no item matches, the first item is selected.
    /// </summary>
    private static void SelectComboValue(ComboBox comboBox, string value)
    {
        foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
        {
            // Compared with the Tag that Save_Click stores, or with the Content of an item that has
            // no Tag, so a saved value finds its item whatever the displayed text.
            if (string.Equals((item.Tag ?? item.Content)?.ToString(), value, StringComparison.CurrentCultureIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    private void AddProtectedFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = LocalizationService.Translate("Selecciona una carpeta que ImageTwin Pro nunca auto-marcará para Papelera"),
            Multiselect = false
        };

        // If the dialog is cancelled or returns no folder name, the text box is left as it was.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FolderName))
            return;

        // The list is rebuilt from the text box, dropping blank lines and surrounding spaces, so
        // manual edits survive. A folder already listed in any letter case is not added again. The
        // box is then rewritten with one folder per line.
        List<string> current = ProtectedFoldersTextBox.Text
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        if (!current.Contains(dialog.FolderName, StringComparer.OrdinalIgnoreCase))
            current.Add(dialog.FolderName);

        ProtectedFoldersTextBox.Text = string.Join(Environment.NewLine, current);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // NumberStyles.Number accepts a sign and thousands separators, so a negative value is
        // rejected here instead. When parsing fails, the dialog stays open with focus on the field
        // and no property is changed.
        if (!double.TryParse(
                MinimumSizeTextBox.Text,
                NumberStyles.Number,
                CultureInfo.CurrentCulture,
                out double minimumSize) || minimumSize < 0)
        {
            System.Windows.MessageBox.Show(
                LocalizationService.Translate("El tamaño mínimo debe ser un número igual o mayor que 0."),
                LocalizationService.Translate("ImageTwin Pro · Ajustes PRO"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            MinimumSizeTextBox.Focus();
            return;
        }

        // The Tag is the stored value, with the displayed Content and then "Mejor calidad" as
        // fallbacks. This matches what SelectComboValue compares against when the dialog is
        // reopened.
        KeepPreference = (KeepPreferenceCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                         ?? (KeepPreferenceCombo.SelectedItem as ComboBoxItem)?.Content?.ToString()
                         ?? "Mejor calidad";
        UiLanguage = (LanguageCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
        // Negative values were already rejected, so the clamp only caps the top: 20000000 becomes
        // 10000000.
        MinimumFileSizeKb = Math.Clamp(minimumSize, 0, 10_000_000);
        ExcludeHiddenAndSystemFiles = ExcludeHiddenCheckBox.IsChecked == true;
        ExcludedPathTokens = ExcludedPathsTextBox.Text?.Trim() ?? string.Empty;
        ProtectedFolders = ProtectedFoldersTextBox.Text?.Trim() ?? string.Empty;
        AutoDeleteEmptyFolders = AutoDeleteEmptyFoldersCheckBox.IsChecked == true;
        MatchExclusionsAgainstFullPath = MatchFullPathCheckBox.IsChecked == true;
        ReadExifMetadata = ReadExifCheckBox.IsChecked == true;
        TransformInvariantMatching = TransformInvariantCheckBox.IsChecked == true;
        CropTolerantMatching = CropTolerantCheckBox.IsChecked == true;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
