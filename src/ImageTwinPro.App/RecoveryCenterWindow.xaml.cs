/*
 * Shows the autosaved recovery session and lets the user restore it, restore and rescan, discard
 * it or open its folder. LoadSession reads the session into _session and fills the panel, or shows
 * an empty layout with both restore buttons disabled. The restore handlers pass that stored
 * session to the view model and close the window once the restore finishes. Discarding reloads the
 * session, so the panel shows whatever the service still returns.
 */
using System.Windows;
using ImageTwinPro.App.Services;
using ImageTwinPro.App.ViewModels;

namespace ImageTwinPro.App;

/// <summary>
/// Muestra la sesion autoguardada y permite restaurarla o descartarla.
/// </summary>
public partial class RecoveryCenterWindow : Window
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// This is replaced on every LoadSession call, and null means there is no recoverable session.
    /// </summary>
    private RecoverySession? _session;

    public RecoveryCenterWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        _viewModel = viewModel;
        LoadSession();
    }

    private void LoadSession()
    {
        _session = RecoverySessionService.TryLoad();
        if (_session is null)
        {
            StateText.Text = LocalizationService.Translate("SIN SESIÓN");
            SavedAtText.Text = LocalizationService.Translate("No hay ninguna sesión recuperable.");
            FoldersText.Text = "0";
            GroupsText.Text = "0";
            ProgressValueText.Text = "—";
            StatusTextBlock.Text = LocalizationService.Translate("ImageTwin Pro guardará automáticamente una sesión durante los análisis y la revisión de resultados.");
            ProgressTextBlock.Text = string.Empty;
            RecoveryProgress.Value = 0;
            // Only the two restore buttons are disabled here, so discarding and opening the folder
            // are still possible.
            RestoreButton.IsEnabled = false;
            RestartButton.IsEnabled = false;
            AdviceText.Text = LocalizationService.Translate("No necesitas hacer nada. El autosave se activa de forma automática.");
            return;
        }

        ImageTwinProject project = _session.Project;
        // The state is compared without regard to case. "Scanning" means the scan was interrupted,
        // "Cancelled" means it was cancelled, and any other state is treated as a saved review.
        bool interrupted = string.Equals(_session.State, "Scanning", StringComparison.OrdinalIgnoreCase);
        bool cancelled = string.Equals(_session.State, "Cancelled", StringComparison.OrdinalIgnoreCase);

        StateText.Text = LocalizationService.Translate(interrupted
            ? "ANÁLISIS INTERRUMPIDO"
            : cancelled
                ? "ANÁLISIS CANCELADO"
                : "REVISIÓN GUARDADA");
        SavedAtText.Text = LocalizationService.TranslateFormat(
            "Guardado: {0}",
            _session.SavedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"));

        FoldersText.Text = project.Folders.Count.ToString("N0");
        GroupsText.Text = project.Results.Count.ToString("N0");
        // Progress of zero or less shows a dash. The bar is clamped to 0–100, so a value of 130
        // fills the bar while the text still reads "130%".
        ProgressValueText.Text = _session.ProgressValue > 0 ? $"{_session.ProgressValue:0}%" : "—";
        StatusTextBlock.Text = _session.StatusText;
        ProgressTextBlock.Text = _session.ProgressText;
        RecoveryProgress.Value = Math.Clamp(_session.ProgressValue, 0, 100);
        // The restart option appears only for interrupted or cancelled scans. A saved review can
        // only be restored as it is.
        RestartButton.Visibility = interrupted || cancelled ? Visibility.Visible : Visibility.Collapsed;
        AdviceText.Text = interrupted
            ? LocalizationService.Translate("Restaurar y buscar reinicia el análisis con las mismas carpetas y ajustes. La caché persistente reutiliza hashes y huellas ya calculados antes de la interrupción.")
            : cancelled
                ? LocalizationService.Translate("El análisis se canceló de forma controlada. Puedes restaurar su configuración o volver a buscar reutilizando la caché ya calculada.")
            : LocalizationService.Translate("Restaurar sesión recupera los grupos, selecciones, puntuaciones de calidad y protecciones que sigan siendo válidos en disco.");
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null)
            return;

        // Passing false restores the saved groups without scanning again. Restart_Click passes
        // true to run the scan again.
        await _viewModel.RestoreRecoverySessionAsync(_session, restartInterruptedScan: false);
        // The window closes only after the restore finishes, so the caller sees a true result once
        // the view model holds the session.
        DialogResult = true;
    }

    private async void Restart_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null)
            return;

        await _viewModel.RestoreRecoverySessionAsync(_session, restartInterruptedScan: true);
        DialogResult = true;
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        RecoverySessionService.Discard();
        LoadSession();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        RecoverySessionService.OpenFolder();
    }
}
