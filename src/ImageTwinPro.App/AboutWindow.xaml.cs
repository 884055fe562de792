/*
 * Shows the about dialog. On construction it localizes the window and resolves a version string
 * once, and both the version label and the copied info text reuse it. The link buttons all go
 * through one helper that opens the system browser; if that fails, it logs the error and shows a
 * localized notice instead of throwing. The other buttons copy a diagnostic summary to the
 * clipboard, open a modal health window or open the log folder.
 */
using ImageTwinPro.App.Services;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows;

namespace ImageTwinPro.App
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Each link constant is used twice: by its click handler and in the text built by
        /// CopyInfo_Click, so editing one value changes both places.
        /// </summary>
        private const string WebsiteUrl = "https://autor.example";
        private const string BlogUrl = "https://autor.example/blog/";
        private const string PaypalUrl = "https://www.paypal.com/paypalme/example-author";
        /// <summary>
        /// Set only in the constructor and read again by CopyInfo_Click, so the label and the
        /// copied text always show the same version.
        /// </summary>
        private readonly string _version;

        public AboutWindow()
        {
            InitializeComponent();
            LocalizationService.Apply(this);

            Assembly assembly = Assembly.GetExecutingAssembly();
            string? informationalVersion = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            _version = string.IsNullOrWhiteSpace(informationalVersion)
                ? assembly.GetName().Version?.ToString(3) ?? "1.9.1"
                : informationalVersion;

            VersionText.Text = LocalizationService.Translate("Versión") + " " + _version;
        }

        private void Website_Click(object sender, RoutedEventArgs e) => OpenUrl(WebsiteUrl, "autor.example");

        private void Blog_Click(object sender, RoutedEventArgs e) => OpenUrl(BlogUrl, "el blog de autor.example");

        private void Paypal_Click(object sender, RoutedEventArgs e) => OpenUrl(PaypalUrl, "PayPal");

        /// <summary>
        /// destination is a readable name that goes into the log entry and, through the {0} slot,
        /// into the message shown to the user.
        /// </summary>
        private static void OpenUrl(string url, string destination)
        {
            try
            {
                // UseShellExecute is required so the URL goes to the default browser; without it
                // Process.Start would try to run the URL as an executable and throw.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Error($"No se pudo abrir {destination} desde Acerca de.", ex);
                MessageBox.Show(
                    LocalizationService.TranslateFormat("No se pudo abrir {0} con el navegador predeterminado.", destination),
                    "ImageTwin Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void CopyInfo_Click(object sender, RoutedEventArgs e)
        {
            // Builds a plain-text summary with one item per line, ending with the log directory so
            // a pasted report says where diagnostics are written.
            string info = new StringBuilder()
                .AppendLine("ImageTwin Pro")
                .AppendLine($"{LocalizationService.Translate("Versión")}: {_version}")
                .AppendLine(LocalizationService.Translate("Creado por Nombre Autor - autor.example"))
                .AppendLine($"Web: {WebsiteUrl}")
                .AppendLine($"Blog: {BlogUrl}")
                .AppendLine($"Colaborar: {PaypalUrl}")
                .AppendLine($"Diagnóstico: {AppLogger.LogDirectory}")
                .ToString();

            // The clipboard can be held by another process and SetText then throws; this is
            // reported as a message instead of being raised.
            try
            {
                Clipboard.SetText(info);
                MessageBox.Show(
                    LocalizationService.Translate("Información copiada al portapapeles."),
                    "ImageTwin Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Error("No se pudo copiar la información de Acerca de.", ex);
                MessageBox.Show(
                    LocalizationService.Translate("No se pudo acceder al portapapeles."),
                    "ImageTwin Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// ShowDialog blocks this handler until the health window is closed.
        /// </summary>
        private void OpenHealth_Click(object sender, RoutedEventArgs e)
        {
            // Owner makes the dialog center over this window and stay above it while modal.
            new HealthCenterWindow { Owner = this }.ShowDialog();
        }

        private void OpenLogs_Click(object sender, RoutedEventArgs e) => AppLogger.OpenLogFolder();
    }
}
