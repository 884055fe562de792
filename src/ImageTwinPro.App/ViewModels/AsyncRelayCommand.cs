/*
 * An ICommand for WPF bindings that runs an async delegate and blocks re-entry while it runs.
 * Execute sets _running and raises CanExecuteChanged so bound controls disable themselves. It then
 * awaits the delegate and clears the flag in a finally block. Cancellations are ignored, and other
 * exceptions are logged and shown as a warning instead of escaping the async void method.
 */
using System.Windows.Input;
using System.Windows;
using ImageTwinPro.App.Services;

namespace ImageTwinPro.App.ViewModels;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// This is set only while Execute awaits the delegate. A second call in that window fails
    /// CanExecute and returns without running.
    /// </summary>
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate, the command is enabled whenever it is not already running.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;

        try
        {
            _running = true;
            RaiseCanExecuteChanged();
            await _execute();
        }
        catch (OperationCanceledException)
        {
            // La cancelación del usuario se controla en la propia operación.
        }
        catch (Exception ex)
        {
            // Fallback de seguridad para comandos asíncronos de primer nivel.
            AppLogger.Error("Error no controlado al ejecutar una operación asíncrona.", ex);
            System.Windows.MessageBox.Show(
                "La operación no pudo completarse. El detalle técnico se ha guardado en el registro de ImageTwin Pro.",
                "ImageTwin Pro",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The command raises this itself only around Execute. A predicate that depends on outside
    /// state needs the owner to call this method to refresh bound controls.
    /// </summary>
    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
