/*
 * Starts logging, then registers a handler that fits every window to the screen's work area when
 * it loads, and reads saved settings to set the interface language. It then routes unhandled
 * exceptions from the UI thread, the app domain and background tasks into the log before base
 * startup runs; exit writes a closing log entry.
 */
using ImageTwinPro.App.Services;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ImageTwinPro.App
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Logging is initialised first so that every later startup step and handler can write
            // to it.
            AppLogger.Initialize();

            // A class handler on Window fires for every window created afterwards, dialogs
            // included, so none needs its own sizing code.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    if (sender is Window window)
                        ResponsiveWindowService.FitToWorkArea(window);
                }));

            UserSettingsService languageSettings = new();
            UserSettings bootstrapSettings = languageSettings.Load();
            // The language is set before base.OnStartup runs.
            LocalizationService.Initialize(bootstrapSettings.UiLanguage);
            AppLogger.Info($"Idioma de interfaz: solicitado={LocalizationService.RequestedLanguageCode}, activo={LocalizationService.CurrentLanguageCode}.");

            DispatcherUnhandledException += (_, args) =>
            {
                AppLogger.Error("Excepción no controlada en la interfaz.", args.Exception);
                MessageBox.Show(
                    LocalizationService.Translate("ImageTwin Pro ha detectado un problema inesperado y lo ha registrado en el diagnóstico local.\n\nLa aplicación intentará continuar. Si observas un comportamiento anómalo, reiníciala y revisa el registro desde Acerca de."),
                    LocalizationService.Translate("ImageTwin Pro · Incidencia controlada"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Marking the exception handled keeps the application running after the warning
                // dialog instead of terminating.
                args.Handled = true;
            };

            // App-domain exceptions cannot be cancelled, so they are only logged; thrown objects
            // that are not Exception instances are skipped.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                    AppLogger.Error("Excepción no controlada del dominio de aplicación.", ex);
            };

            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                AppLogger.Error("Excepción no observada en una tarea en segundo plano.", args.Exception);
                // SetObserved keeps the task exception from being escalated once it has been
                // logged.
                args.SetObserved();
            };

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            AppLogger.Info("Aplicación cerrada.");
            base.OnExit(e);
        }
    }
}
