/*
 * Builds a health report for the application's local data folder and shows an overall verdict. On
 * each Loaded event, RefreshChecks clears the bound Checks collection, fills the header texts,
 * then runs nine probes in a fixed order. Each probe appends exactly one HealthCheckItem whose
 * level is Ok, Warning or Error. The counts of those levels pick the headline text and colour, and
 * any error outranks any warning. The copy button turns the same collection into clipboard text,
 * and two buttons open the data and log folders through the shell.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using ImageTwinPro.App.Services;

namespace ImageTwinPro.App
{
    public partial class HealthCenterWindow : Window
    {
        /// <summary>
        /// Root for settings, cache and the operations journal. It is also the folder for the write
        /// probe and the drive-space check, and OpenDataFolder_Click opens it; only the log folder
        /// comes from elsewhere.
        /// </summary>
        private readonly string _appDataRoot = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ImageTwinPro");

        /// <summary>
        /// Bound by the XAML through DataContext = this. ObservableCollection lets the list update
        /// as each check is appended.
        /// </summary>
        public ObservableCollection<HealthCheckItem> Checks { get; } = new();

        public HealthCenterWindow()
        {
            InitializeComponent();
            LocalizationService.Apply(this);
            DataContext = this;
            Loaded += (_, _) => RefreshChecks();
        }

        private void RefreshChecks()
        {
            // Clearing first means a second Loaded does not duplicate rows, so every run ends with
            // exactly nine items.
            Checks.Clear();

            var settingsFile = System.IO.Path.Combine(_appDataRoot, "settings.json");
            var cacheFile = System.IO.Path.Combine(_appDataRoot, "cache.db");
            var operationsFolder = System.IO.Path.Combine(_appDataRoot, "Operations");
            var logsFolder = AppLogger.LogDirectory;

            DataFolderText.Text = _appDataRoot;
            DataFolderDetailText.Text = "Configuración, caché y journal local de la aplicación.";
            PathsText.Text = $"Logs: {logsFolder}{Environment.NewLine}Caché: {cacheFile}";
            PathsDetailText.Text = "Puedes abrir las carpetas auxiliares desde los botones inferiores.";

            // Order matters because the main folder is created here if missing, so the write probe
            // and file checks that follow find an existing root. The log and journal folders are
            // also created rather than reported missing, so opening this window can change the
            // disk.
            AddFolderCheck(LocalizationService.Translate("Carpeta principal"), _appDataRoot, createIfMissing: true);
            AddWriteCheck(LocalizationService.Translate("Permisos de escritura"), _appDataRoot);
            // A missing settings or cache file is only a Warning, and the supplied explanation
            // becomes its detail.
            AddFilePresenceCheck(LocalizationService.Translate("Configuración de usuario"), settingsFile, "Se creará al cerrar la aplicación si aún no existe.");
            AddFilePresenceCheck(LocalizationService.Translate("Caché SQLite"), cacheFile, "Puede aparecer después del primer análisis si todavía no existe.");
            AddFolderCheck(LocalizationService.Translate("Carpeta de logs"), logsFolder, createIfMissing: true);
            AddFolderCheck(LocalizationService.Translate("Journal de operaciones"), operationsFolder, createIfMissing: true);
            AddRecoveryCheck();
            AddCloudCheck();
            AddDriveSpaceCheck(_appDataRoot);

            // Only the folder, write and file checks can produce Error; the recovery, cloud and
            // drive checks report their own failures as Warning.
            var okCount = Checks.Count(x => x.Level == HealthLevel.Ok);
            var warningCount = Checks.Count(x => x.Level == HealthLevel.Warning);
            var errorCount = Checks.Count(x => x.Level == HealthLevel.Error);

            // Error outranks warning. Seven Ok and two Warning give the DarkGoldenrod headline,
            // while a single Error among eight Ok gives the red one.
            if (errorCount > 0)
            {
                OverallStatusText.Text = LocalizationService.Translate("Requiere atención");
                OverallStatusText.Foreground = Brushes.IndianRed;
            }
            else if (warningCount > 0)
            {
                OverallStatusText.Text = LocalizationService.Translate("Correcto con avisos");
                OverallStatusText.Foreground = Brushes.DarkGoldenrod;
            }
            else
            {
                OverallStatusText.Text = LocalizationService.Translate("Entorno saludable");
                OverallStatusText.Foreground = Brushes.SeaGreen;
            }

            OverallDetailText.Text = $"Correctos: {okCount} · Avisos: {warningCount} · Errores: {errorCount}";
            NotesText.Text = "Los avisos no siempre implican un problema. Por ejemplo, si todavía no hay settings.json o cache.db, ImageTwin Pro los creará cuando corresponda. Usa este centro para comprobar rápidamente permisos, carpetas auxiliares y estado local del entorno.";
        }

        /// <summary>
        /// A folder that exists is Ok. A missing one is either created (still Ok, with a different
        /// detail) or reported as a Warning. Any exception from the existence check or creation,
        /// such as denied access or an invalid path, becomes an Error row with the exception
        /// message.
        /// </summary>
        private void AddFolderCheck(string title, string path, bool createIfMissing)
        {
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    Checks.Add(HealthCheckItem.Ok(title, "Disponible en " + path));
                    return;
                }

                if (createIfMissing)
                {
                    System.IO.Directory.CreateDirectory(path);
                    Checks.Add(HealthCheckItem.Ok(title, "Carpeta creada correctamente en " + path));
                    return;
                }

                Checks.Add(HealthCheckItem.Warning(title, "La carpeta aún no existe: " + path));
            }
            catch (Exception ex)
            {
                Checks.Add(HealthCheckItem.Error(title, "No se pudo acceder a la carpeta " + path + ". " + ex.Message));
            }
        }

        /// <summary>
        /// Write access is proven by actually writing and deleting a temp file, after creating the
        /// folder. The GUID in N format (32 hex digits, no dashes) keeps the probe name from
        /// colliding with real files or another probe.
        /// </summary>
        private void AddWriteCheck(string title, string path)
        {
            try
            {
                System.IO.Directory.CreateDirectory(path);
                var probe = System.IO.Path.Combine(path, "probe_" + Guid.NewGuid().ToString("N") + ".tmp");
                System.IO.File.WriteAllText(probe, "ImageTwinPro");
                System.IO.File.Delete(probe);
                Checks.Add(HealthCheckItem.Ok(title, "La aplicación puede escribir en " + path));
            }
            catch (Exception ex)
            {
                Checks.Add(HealthCheckItem.Error(title, "No se pudo escribir en " + path + ". " + ex.Message));
            }
        }

        /// <summary>
        /// The Ok detail shows the size in KB to one decimal place, plus the local last-write time.
        /// For example, 1536 bytes reads 1.5 KB, with the decimal separator following the current
        /// culture. An exception while reading metadata is an Error.
        /// </summary>
        private void AddFilePresenceCheck(string title, string filePath, string whenMissingMessage)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    var info = new FileInfo(filePath);
                    Checks.Add(HealthCheckItem.Ok(title, $"Existe · {info.Length / 1024.0:0.0} KB · modificado {info.LastWriteTime:dd/MM/yyyy HH:mm}"));
                }
                else
                {
                    Checks.Add(HealthCheckItem.Warning(title, whenMissingMessage));
                }
            }
            catch (Exception ex)
            {
                Checks.Add(HealthCheckItem.Error(title, "No se pudo inspeccionar el archivo " + filePath + ". " + ex.Message));
            }
        }

        /// <summary>
        /// A null from TryLoad means no saved session and gives a Warning, not an error; exceptions
        /// are downgraded to Warning too.
        /// </summary>
        private void AddRecoveryCheck()
        {
            try
            {
                var recovery = RecoverySessionService.TryLoad();
                if (recovery == null)
                {
                    Checks.Add(HealthCheckItem.Warning(LocalizationService.Translate("Autosave / Recovery"), LocalizationService.Translate("Todavía no hay una sesión de recuperación guardada. Se creará automáticamente durante un análisis o una revisión con resultados.")));
                    return;
                }

                // Math.Max clamps a future timestamp to zero minutes, and N0 rounds, so 12.6
                // minutes shows as 13.
                var age = DateTime.UtcNow - recovery.SavedAtUtc;
                // State is matched case-insensitively. Scanning maps to an interrupted analysis
                // and Cancelled to a cancelled one. Any other value, including null, maps to a
                // saved review.
                var reason = string.Equals(recovery.State, "Scanning", StringComparison.OrdinalIgnoreCase)
                    ? LocalizationService.Translate("análisis interrumpido")
                    : string.Equals(recovery.State, "Cancelled", StringComparison.OrdinalIgnoreCase)
                        ? LocalizationService.Translate("análisis cancelado")
                        : LocalizationService.Translate("revisión guardada");

                Checks.Add(HealthCheckItem.Ok(LocalizationService.Translate("Autosave / Recovery"), LocalizationService.TranslateFormat("Sesión disponible · {0} · guardada hace {1:N0} min.", reason, Math.Max(0, age.TotalMinutes))));
            }
            catch (Exception ex)
            {
                Checks.Add(HealthCheckItem.Warning(LocalizationService.Translate("Autosave / Recovery"), LocalizationService.TranslateFormat("No se pudo comprobar la sesión de recuperación: {0}", ex.Message)));
            }
        }

        private void AddCloudCheck()
        {
            try
            {
                // Zero detected sources gives an informational Warning, as does any exception from
                // detection.
                var sources = CloudSourceDetector.Detect();
                if (sources.Count == 0)
                {
                    Checks.Add(HealthCheckItem.Warning(LocalizationService.Translate("Fuentes cloud"), LocalizationService.Translate("No se detectaron carpetas cloud sincronizadas. Es normal si no usas OneDrive, Dropbox, Google Drive o iCloud.")));
                    return;
                }

                // Builds a per-provider tally sorted by the resulting text. Two sources from
                // provider A and one from B give "A: 2 · B: 1", shown next to a total of 3.
                var providers = string.Join(" · ", sources
                    .GroupBy(source => source.Provider)
                    .Select(group => $"{group.Key}: {group.Count()}")
                    .OrderBy(text => text, StringComparer.CurrentCultureIgnoreCase));

                Checks.Add(HealthCheckItem.Ok(LocalizationService.Translate("Fuentes cloud"), LocalizationService.TranslateFormat("{0:N0} fuentes detectadas · {1}", sources.Count, providers)));
            }
            catch (Exception ex)
            {
                Checks.Add(HealthCheckItem.Warning(LocalizationService.Translate("Fuentes cloud"), LocalizationService.TranslateFormat("No se pudo completar la detección cloud: {0}", ex.Message)));
            }
        }

        /// <summary>
        /// GetPathRoot yields something like C:\ for a rooted local path. An empty root, a drive
        /// that is not ready, or any exception gives a Warning rather than an Error.
        /// </summary>
        private void AddDriveSpaceCheck(string folderPath)
        {
            try
            {
                var root = System.IO.Path.GetPathRoot(folderPath);
                if (string.IsNullOrWhiteSpace(root))
                {
                    Checks.Add(HealthCheckItem.Warning("Espacio libre", "No se pudo determinar la unidad local."));
                    return;
                }

                var drive = new DriveInfo(root);
                if (!drive.IsReady)
                {
                    Checks.Add(HealthCheckItem.Warning("Espacio libre", "La unidad " + drive.Name + " no está lista."));
                    return;
                }

                // Bytes are divided by 1024 three times. Below 2 the row is a Warning:
                // 1,610,612,736 free bytes (1.5) warns, while exactly 2.0 is Ok.
                var freeGb = drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
                var totalGb = drive.TotalSize / 1024.0 / 1024.0 / 1024.0;

                if (freeGb < 2)
                {
                    Checks.Add(HealthCheckItem.Warning("Espacio libre", $"Unidad {drive.Name}: {freeGb:0.0} GB libres de {totalGb:0.0} GB."));
                }
                else
                {
                    Checks.Add(HealthCheckItem.Ok("Espacio libre", $"Unidad {drive.Name}: {freeGb:0.0} GB libres de {totalGb:0.0} GB."));
                }
            }
            catch (Exception ex)
            {
                Checks.Add(HealthCheckItem.Warning("Espacio libre", "No se pudo medir el espacio libre. " + ex.Message));
            }
        }

        /// <summary>
        /// Serialises the rows in display order as "[StatusText] Title - Detail" lines. A header
        /// holds the local time, the headline status and the data folder. The headline is read from
        /// OverallStatusText, so it reflects the last RefreshChecks run.
        /// </summary>
        private void CopySummary_Click(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ImageTwin Pro · Centro de salud");
            sb.AppendLine($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"Estado: {OverallStatusText.Text}");
            sb.AppendLine($"Datos: {_appDataRoot}");
            sb.AppendLine();

            foreach (var check in Checks)
            {
                sb.AppendLine($"[{check.StatusText}] {check.Title} - {check.Detail}");
            }

            try
            {
                // Clipboard access can throw while another process holds it. The failure is logged
                // and reported, not rethrown.
                Clipboard.SetText(sb.ToString());
                MessageBox.Show(LocalizationService.Translate("Resumen copiado al portapapeles."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Error("No se pudo copiar el resumen del Centro de salud.", ex);
                MessageBox.Show(LocalizationService.Translate("No se pudo copiar el resumen al portapapeles."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(_appDataRoot);
        }

        private void OpenLogs_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(AppLogger.LogDirectory);
        }

        /// <summary>
        /// The folder is created first so the shell has an existing target. UseShellExecute lets
        /// the shell open a directory path instead of trying to run it as a program.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                System.IO.Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppLogger.Error("No se pudo abrir la carpeta " + path + ".", ex);
                MessageBox.Show(LocalizationService.Translate("No se pudo abrir la carpeta solicitada."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        public enum HealthLevel
        {
            Ok,
            Warning,
            Error
        }

        /// <summary>
        /// Immutable row model. The private constructor forces creation through Ok, Warning or
        /// Error, and each factory pairs the level with its label, glyph, text brush and pale
        /// background, so a row's look always matches its Level.
        /// </summary>
        public sealed class HealthCheckItem
        {
            private HealthCheckItem(HealthLevel level, string title, string detail, string statusText, string statusGlyph, Brush statusForeground, Brush statusBackground)
            {
                Level = level;
                Title = title;
                Detail = detail;
                StatusText = statusText;
                StatusGlyph = statusGlyph;
                StatusForeground = statusForeground;
                StatusBackground = statusBackground;
            }

            public HealthLevel Level { get; }
            public string Title { get; }
            public string Detail { get; }
            public string StatusText { get; }
            public string StatusGlyph { get; }
            public Brush StatusForeground { get; }
            public Brush StatusBackground { get; }

            public static HealthCheckItem Ok(string title, string detail)
            {
                return new HealthCheckItem(HealthLevel.Ok, title, detail, "OK", "✓", Brushes.SeaGreen, new SolidColorBrush(Color.FromRgb(232, 248, 239)));
            }

            public static HealthCheckItem Warning(string title, string detail)
            {
                return new HealthCheckItem(HealthLevel.Warning, title, detail, "AVISO", "!", Brushes.DarkGoldenrod, new SolidColorBrush(Color.FromRgb(255, 247, 224)));
            }

            public static HealthCheckItem Error(string title, string detail)
            {
                return new HealthCheckItem(HealthLevel.Error, title, detail, "ERROR", "×", Brushes.IndianRed, new SolidColorBrush(Color.FromRgb(252, 236, 236)));
            }
        }
    }
}
