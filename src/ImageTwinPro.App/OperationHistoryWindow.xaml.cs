/*
 * Shows the operation journal in a grid and lets the user reload it or open its folder. The
 * constructor localizes the window and loads the entries, and the refresh button repeats that
 * load. The folder button opens the journal directory in Explorer, and shows a message instead of
 * throwing if that fails.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using ImageTwinPro.App.Services;

namespace ImageTwinPro.App;

public partial class OperationHistoryWindow : Window
{
    public OperationHistoryWindow()
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        Refresh();
    }

    private void Refresh()
    {
        // The service is asked for up to 500 entries, and the summary shows how many came back,
        // with its own message when there are none.
        IReadOnlyList<OperationJournalEntry> entries = OperationJournalService.ReadRecent(500);
        JournalGrid.ItemsSource = entries;
        SummaryText.Text = entries.Count == 0
            ? LocalizationService.Translate("Todavía no hay operaciones registradas.")
            : LocalizationService.TranslateFormat("{0:N0} operaciones recientes.", entries.Count);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the directory first gives Explorer a folder that exists even before any
            // entry has been written. CreateDirectory does nothing if the folder is already there.
            Directory.CreateDirectory(OperationJournalService.JournalDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", OperationJournalService.JournalDirectory) { UseShellExecute = true });
        }
        catch
        {
            System.Windows.MessageBox.Show(
                LocalizationService.Translate("No se pudo abrir la carpeta del historial."),
                "ImageTwin Pro",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
