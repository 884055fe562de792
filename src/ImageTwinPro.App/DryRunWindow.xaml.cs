/*
 * Fills a read-only summary window from a DryRunReport. Each count is shown with thousand
 * separators, the byte total goes through ImageFileInfo.FormatBytes, and the risk level is both
 * translated and coloured.
 */
using System.Windows;
using ImageTwinPro.App.Services;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.App;

/// <summary>
/// Shows what a file operation on the current selection would touch; it changes nothing.
/// </summary>
public partial class DryRunWindow : Window
{
    public DryRunWindow(DryRunReport report)
    {
        InitializeComponent();
        // Translates the static XAML text once the elements exist. The report's values are set
        // afterwards, and only the risk level and the recommendation go through Translate.
        LocalizationService.Apply(this);

        RiskText.Text = LocalizationService.Translate(report.RiskLevel);
        // The colour is chosen from the untranslated level, so the match on "Alto" and "Medio"
        // holds in any UI language. Any other level shows green.
        RiskText.Foreground = report.RiskLevel switch
        {
            "Alto" => System.Windows.Media.Brushes.IndianRed,
            "Medio" => System.Windows.Media.Brushes.DarkGoldenrod,
            _ => System.Windows.Media.Brushes.SeaGreen
        };
        SelectedText.Text = report.SelectedFiles.ToString("N0");
        BytesText.Text = ImageFileInfo.FormatBytes(report.SelectedBytes);
        GroupsText.Text = report.AffectedGroups.ToString("N0");
        RiskGroupsText.Text = report.GroupsAtRisk.ToString("N0");
        ProtectedText.Text = report.ProtectedFiles.ToString("N0");
        MissingText.Text = report.MissingFiles.ToString("N0");
        ExactText.Text = report.ExactFiles.ToString("N0");
        // The similar and EXIF counts share one field, so 12 similar and 3 EXIF files read "12 /
        // 3".
        VisualText.Text = $"{report.SimilarFiles:N0} / {report.ExifFiles:N0}";
        RecommendationText.Text = LocalizationService.Translate(report.Recommendation);
    }
}
