using System;
using System.Windows;

namespace Licensing;

/// <summary>Keeps windows within the screen's work area: no larger than it, and inside it.</summary>
public static class WindowFitter
{
    private static bool registered;

    /// <summary>Fits every Window when it has loaded. Only the first call registers.</summary>
    public static void RegisterLoadedHandler()
    {
        if (registered)
            return;
        registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Fit((Window)sender)));
    }

    /// <summary>Fits the window again whenever its size changes after it has loaded.</summary>
    public static void TrackWindow(Window window)
    {
        window.SizeChanged += (_, _) =>
        {
            if (window.IsLoaded)
                Fit(window);
        };
    }

    private static void Fit(Window window)
    {
        Rect area = SystemParameters.WorkArea;
        if (window.ActualWidth > area.Width)
            window.Width = area.Width;
        if (window.ActualHeight > area.Height)
            window.Height = area.Height;
        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - Math.Min(window.ActualWidth, area.Width)));
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - Math.Min(window.ActualHeight, area.Height)));
    }
}
