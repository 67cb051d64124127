using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LanraVia.Infrastructure;

/// <summary>
/// Paints the windows' title bars in the theme: dark or light, in the sidebar's colour
/// (<see cref="Theme.CaptionColor"/>), through the Desktop Window Manager. Where Windows does not
/// support it the title bar simply keeps the system look.
/// </summary>
public static class TitleBar
{
    private const int UseImmersiveDarkMode = 20;
    private const int CaptionColor = 35;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>Keeps every window's title bar in the theme, now and whenever the theme changes.</summary>
    public static void Register()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) => Apply((Window)sender)));
        Theme.Changed += (_, _) =>
        {
            foreach (Window window in Application.Current.Windows) Apply(window);
        };
    }

    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Before the window has its handle there is nothing to paint yet; SourceInitialized comes back here.
        if (handle == IntPtr.Zero) return;
        try
        {
            var dark = Theme.IsDark ? 1 : 0;
            DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref dark, sizeof(int));
            Color color = Theme.CaptionColor;
            // COLORREF is 0x00BBGGRR.
            var colorRef = color.R | color.G << 8 | color.B << 16;
            DwmSetWindowAttribute(handle, CaptionColor, ref colorRef, sizeof(int));
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
