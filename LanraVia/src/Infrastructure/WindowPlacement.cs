/*
 * Stores a window's normal bounds and maximized flag as one JSON object and applies them on the
 * next launch. Save writes the normal-state bounds even while the window is maximized, so Restore
 * can size the window first and then maximize it.
 */
using System.Text.Json.Nodes;
using System.Windows;
using Settings = LanraVia.Core.SettingsStore;

namespace LanraVia.Infrastructure;

/// <summary>Saves a window's position between launches instead of opening centred.</summary>
public static class WindowPlacement
{
    public static void Restore(Window window)
    {
        if (Settings.Shared.GetObject(Settings.WindowPlacement) is not { } node) return;
        // Any missing field, or a non-positive width or height, leaves the default placement in
        // effect.
        if ((double?)node["left"] is not { } left || (double?)node["top"] is not { } top
            || (double?)node["width"] is not { } width || width <= 0
            || (double?)node["height"] is not { } height || height <= 0) return;

        // Ignore the position when the screen it was on is gone (dock undocked, resolution change).
        var bounds = new Rect(left, top, width, height);
        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // Restore goes ahead if either point 40 px in from a top corner and 10 px down still lies
        // on some screen.
        if (!virtualScreen.Contains(new Point(bounds.Left + 40, bounds.Top + 10))
            && !virtualScreen.Contains(new Point(bounds.Right - 40, bounds.Top + 10))) return;

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        // A stored size never shrinks the window below its minimum.
        window.Width = Math.Max(bounds.Width, window.MinWidth);
        window.Height = Math.Max(bounds.Height, window.MinHeight);
        if (node["maximized"]?.GetValue<bool>() == true)
            window.WindowState = WindowState.Maximized;
    }

    public static void Save(Window window)
    {
        // When the window is not in the normal state, Left, Top, Width and Height do not describe
        // the normal window, so RestoreBounds supplies them.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;
        // Empty bounds skip the write and keep the previously saved placement.
        if (bounds.IsEmpty) return;
        Settings.Shared.Set(Settings.WindowPlacement, new JsonObject
        {
            ["left"] = bounds.Left,
            ["top"] = bounds.Top,
            ["width"] = bounds.Width,
            ["height"] = bounds.Height,
            ["maximized"] = window.WindowState == WindowState.Maximized,
        });
    }
}
