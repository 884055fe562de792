/*
 * Fills a read-only summary of a finished scan from a ScanSummaryReport. Counts use N0 formatting
 * and sizes use ImageFileInfo.FormatBytes. The advice text depends on whether any groups need
 * review. The report is kept so Copy_Click can build a plain-text version for the clipboard.
 */
using System.Windows;
using ImageTwinPro.App.Services;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.App;

/// <summary>
/// Ventana informativa que aparece después de un análisis y resume los grupos encontrados,
/// el espacio recuperable potencial y los grupos que conviene revisar.
/// </summary>
public partial class ScanSummaryWindow : Window
{
    private readonly ScanSummaryReport _report;

    public ScanSummaryWindow(ScanSummaryReport report)
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        _report = report;

        TotalFilesText.Text = report.TotalFiles.ToString("N0");
        GroupsText.Text = report.Groups.ToString("N0");
        RecoverableText.Text = ImageFileInfo.FormatBytes(report.RecoverableBytes);
        ExactText.Text = report.ExactGroups.ToString("N0");
        // The row is labelled "VISUAL / EXIF": similar groups, then EXIF groups.
        SimilarText.Text = $"{report.SimilarGroups:N0} / {report.ExifGroups:N0}";
        ReviewText.Text = report.NeedsReviewGroups.ToString("N0");
        GreenText.Text = report.GreenGroups.ToString("N0");
        // A quality of zero or less shows a dash. Other values are rounded to whole numbers, so
        // 87.6 shows as "88/100".
        QualityText.Text = report.AverageRecommendedQuality > 0
            ? $"{report.AverageRecommendedQuality:0}/100"
            : "—";
        PinnedText.Text = report.PinnedFiles.ToString("N0");
        CloudText.Text = report.CloudFolders.ToString("N0");
        // One decimal is kept, so 12.34 seconds shows as "12.3 s".
        ElapsedText.Text = $"{report.ElapsedSeconds:0.0} s";

        AdviceText.Text = report.NeedsReviewGroups > 0
            ? LocalizationService.TranslateFormat(
                "Hay {0:N0} grupos que conviene revisar manualmente. Puedes activar “Solo dudosos” para concentrarte únicamente en ellos.",
                report.NeedsReviewGroups)
            : LocalizationService.Translate("No hay grupos clasificados como dudosos. Aun así, revisa siempre la selección antes de una operación destructiva.");
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The copied text uses fixed labels instead of the localization service. It leaves out
        // EXIF groups, pinned files, cloud folders and elapsed time. It prints the quality even
        // when it is zero, as "0/100".
        string report = new System.Text.StringBuilder()
            .AppendLine("ImageTwin Pro · Smart Review Report")
            .AppendLine($"Imágenes: {_report.TotalFiles:N0}")
            .AppendLine($"Grupos: {_report.Groups:N0}")
            .AppendLine($"Exactos: {_report.ExactGroups:N0}")
            .AppendLine($"Similares: {_report.SimilarGroups:N0}")
            .AppendLine($"Necesitan revisión: {_report.NeedsReviewGroups:N0}")
            .AppendLine($"Verdes: {_report.GreenGroups:N0}")
            .AppendLine($"Recuperable: {ImageFileInfo.FormatBytes(_report.RecoverableBytes)}")
            .AppendLine($"Calidad media recomendada: {_report.AverageRecommendedQuality:0}/100")
            .ToString();

        // Clipboard.SetText can throw while another process holds the clipboard. Any error is
        // swallowed here, so a failed copy shows no message.
        try { Clipboard.SetText(report); } catch { }
    }
}
