using System.Windows;

namespace ImageTwinPro.App.Services;

public static class ResponsiveWindowService
{
    /// <summary>
    /// Shrinks a window larger than the screen's work area and moves it back inside, so no part of
    /// it opens under the taskbar or off a smaller screen.
    /// </summary>
    public static void FitToWorkArea(Window window)
    {
        if (window.WindowState != WindowState.Normal)
            return;

        Rect area = SystemParameters.WorkArea;
        if (window.ActualWidth > area.Width)
            window.Width = area.Width;
        if (window.ActualHeight > area.Height)
            window.Height = area.Height;

        double width = Math.Min(window.ActualWidth, area.Width);
        double height = Math.Min(window.ActualHeight, area.Height);
        window.Left = Math.Clamp(window.Left, area.Left, area.Right - width);
        window.Top = Math.Clamp(window.Top, area.Top, area.Bottom - height);
    }
}
