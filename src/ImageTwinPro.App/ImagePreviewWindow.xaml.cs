/*
 * Shows one ImageFileInfo, bound as the DataContext, and offers three actions on its FullPath:
 * open it with the default application, reveal it in Explorer, or copy the path. The two shell
 * actions first call EnsureFileAvailable, so a vanished file yields a message instead of a shell
 * error; copying the path needs no such check. Each action logs its failures through AppLogger and
 * reports them in an information message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using ImageTwinPro.App.Services;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.App
{
    public partial class ImagePreviewWindow : Window
    {
        private readonly ImageFileInfo _file;

        public ImagePreviewWindow(ImageFileInfo file)
        {
            InitializeComponent();
            LocalizationService.Apply(this);
            _file = file;
            DataContext = file;
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFileAvailable())
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(_file.FullPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Error("No se pudo abrir la imagen '" + _file.FullPath + "'.", ex);
                MessageBox.Show(LocalizationService.Translate("Windows no pudo abrir esta imagen con la aplicación predeterminada."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureFileAvailable())
            {
                return;
            }

            try
            {
                // The path is quoted after /select, so a path with spaces or commas stays one
                // argument, and Explorer opens the parent folder with the file selected.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _file.FullPath + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Error("No se pudo abrir la carpeta de '" + _file.FullPath + "'.", ex);
                MessageBox.Show(LocalizationService.Translate("No se pudo abrir el Explorador de Windows."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void CopyPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_file.FullPath);
            }
            catch (Exception ex)
            {
                AppLogger.Error("No se pudo copiar una ruta al portapapeles.", ex);
                MessageBox.Show(LocalizationService.Translate("El portapapeles está ocupado por otra aplicación. Inténtalo de nuevo."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// File.Exists returns false instead of throwing for a missing file, an unavailable drive
        /// or an inaccessible path. All of these show the same message and stop the action.
        /// </summary>
        private bool EnsureFileAvailable()
        {
            if (File.Exists(_file.FullPath))
            {
                return true;
            }

            MessageBox.Show(LocalizationService.Translate("El archivo ya no existe o la unidad donde se encontraba no está disponible."), "ImageTwin Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }
}
