using System.Windows.Threading;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.App.Services;

/// <summary>
/// Takes progress from the scan's worker threads and hands the latest value to the UI thread at
/// most once per interval, so thousands of reports a second cannot flood the dispatcher.
/// </summary>
public sealed class ThrottledUiScanProgress : IProgress<ScanProgress>, IDisposable
{
    private readonly Action<ScanProgress> _onReport;
    private readonly DispatcherTimer _timer;
    private ScanProgress? _pending;

    /// <summary>Create it on the UI thread: its timer ticks on the dispatcher it is created on.</summary>
    public ThrottledUiScanProgress(Action<ScanProgress> onReport, TimeSpan interval)
    {
        _onReport = onReport;
        _timer = new DispatcherTimer(interval, DispatcherPriority.Background, (_, _) => Flush(), Dispatcher.CurrentDispatcher);
        _timer.Start();
    }

    /// <summary>Any thread; a value not yet handed over is replaced by the newer one.</summary>
    public void Report(ScanProgress value) => Interlocked.Exchange(ref _pending, value);

    /// <summary>On the UI thread: hands over the pending value now, if there is one.</summary>
    public void Flush()
    {
        if (Interlocked.Exchange(ref _pending, null) is { } value)
            _onReport(value);
    }

    public void Dispose()
    {
        _timer.Stop();
        _pending = null;
    }
}
