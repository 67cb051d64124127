using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;

namespace LanraVia.Views;

/// <summary>
/// A modal window that looks like a native macOS sheet: content above a
/// separated action bar. <see cref="SheetWindow" /> leaves the button style to
/// the caller; <see cref="AlertWindow" /> chooses its own from whether the
/// action is destructive.
/// </summary>
public class SheetWindow : Window
{
    private Button[] actions = [];

    /// <summary>
    /// Every sheet is 440 wide and grows only in height to fit its content, with the title bar
    /// styling applied once the window handle exists.
    /// </summary>
    public SheetWindow()
    {
        Title = "LanraVia";
        SizeToContent = SizeToContent.Height;
        Width = 440;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        FontSize = 14;
        SourceInitialized += (_, _) => TitleBar.Apply(this);
        // Return closes a sheet without a default button, so a settings dialog closes on Return
        // rather than being cancelled; where there is one, Return is left to it.
        PreviewKeyDown += (_, e) =>
        {
            // Only Return is handled here; every other key reaches the focused control, and Escape
            // is left to any button marked IsCancel.
            if (e.Key != Key.Return || actions.Any(button => button.IsDefault)) return;
            Close();
            e.Handled = true;
        };
    }

    /// <summary>
    /// The window's body: content above a bottom bar of actions, with the one
    /// styled as primary made the default. <see cref="SheetWindow" /> leaves the
    /// styling of those actions to the caller.
    /// </summary>
    protected void SetBody(UIElement content, params Button[] buttons)
        => SetBody(content, null, buttons);

    /// <summary>
    /// A null leading element still occupies the first slot of the bar, ahead of the spacer that
    /// pushes the remaining buttons to the right edge.
    /// </summary>
    protected void SetBody(UIElement content, Button? leading, Button[] buttons)
    {
        HStack bar = UI.HStack(8, [leading, UI.Spacer(), .. buttons]);
        foreach (Button button in buttons)
        {
            // The style is compared with the shared PrimaryButton resource, so only buttons
            // created with that exact style become the default; a copied or derived style does
            // not.
            if (Equals(button.Style, UI.Style("PrimaryButton")))
                button.IsDefault = true;
        }
        actions = buttons;

        Border footer = new()
        {
            Child = bar,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 16, 24, 16)
        };
        // Resource references rather than fixed values let the footer follow a theme switch while
        // the sheet is open.
        footer.SetResourceReference(Border.BackgroundProperty, "SidebarBrush");
        footer.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");

        Border body = new() { Child = content, Padding = new Thickness(24, 20, 24, 20) };

        DockPanel panel = new();
        // The footer is docked and added before the body, so the body takes whatever height is
        // left above the action bar.
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        panel.Children.Add(body);
        Content = panel;
    }

    /// <summary>
    /// Attaches the sheet to its owner and shows it modally.
    /// </summary>
    public bool? ShowOver(Window? owner)
    {
        // An owner that is hidden, or the sheet itself, cannot own a modal window; in those cases
        // the sheet centres on the screen instead.
        if (owner != null && owner.IsVisible && owner != this) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return ShowDialog();
    }
}

/// <summary>
/// A confirmation or message sheet with its own logo, message and buttons.
/// </summary>
public sealed class AlertWindow : SheetWindow
{
    /// <summary>
    /// The value stays -1 unless a button sets it, so closing by other means reports no choice.
    /// </summary>
    private int choice = -1;

    private AlertWindow(string title, string message,
        IReadOnlyList<string> buttons, int primary, bool destructive)
    {
        Width = 420;

        Image logo = new()
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/LanraVia;component/Assets/Logo.png")),
            Width = 48, Height = 48, VerticalAlignment = VerticalAlignment.Top
        };

        // An empty title or message is passed as null and leaves no gap in the stack.
        VStack text = UI.VStack(6,
            string.IsNullOrEmpty(title) ? null : new TextBlock
            {
                Text = title, Style = UI.Style("SubtitleText"), TextWrapping = TextWrapping.Wrap
            },
            string.IsNullOrEmpty(message) ? null : new TextBlock
            {
                Text = message, TextWrapping = TextWrapping.Wrap
            });

        HStack content = UI.HStack(16, logo, UI.Fill(text));
        content.AlignTop = true;

        // macOS orders these right to left, so the primary button sits on the right.
        Button[] actions = [.. buttons
            .Select((text, index) =>
            {
                Button button = UI.Button(text, () =>
                {
                    choice = index;
                    Close();
                }, index == primary && !destructive ? "PrimaryButton" : "DialogButton");
                // A destructive primary keeps the plain dialog style but is tinted with the
                // expense colour, so it still acts as default without looking like an invitation.
                if (index == primary && destructive)
                    UI.Colored(button, "ExpenseBrush");
                if (index == primary)
                    button.IsDefault = true;
                // Escape answers as the dialog's "no" would – every button but the
                // primary one – instead of simply dismissing it.
                if (index != primary && buttons.Count > 1)
                    button.IsCancel = true;
                return button;
            })
            .Reverse()];
        SetBody(content, actions);
    }

    /// <summary>
    /// Shows an alert and returns the index of the button that closed it, or -1
    /// when it was dismissed otherwise.
    /// </summary>
    public static int Show(Window? owner, string title, string message,
        IReadOnlyList<string> buttons, int primary = 0, bool destructive = false)
    {
        AlertWindow alert = new(title, message, buttons, primary, destructive);
        alert.ShowOver(owner);
        return alert.choice;
    }
}

/// <summary>
/// A text sheet for everything that would otherwise ask with a plain Rename or
/// New Project prompt.
/// </summary>
public sealed class PromptWindow : SheetWindow
{
    private readonly TextBox field;
    private string? result;

    private PromptWindow(string title, string message, string text, string placeholder, string confirm)
    {
        Width = 400;
        Title = title + " – LanraVia";

        field = UI.Field(text, placeholder);
        VStack content = UI.VStack(10,
            new TextBlock { Text = title, Style = UI.Style("SubtitleText"), TextWrapping = TextWrapping.Wrap },
            string.IsNullOrEmpty(message) ? null : UI.Secondary(message),
            UI.WithMargin(field, 0, 4, 0, 0));
        SetBody(content,
            UI.Button(L.T("Annulla"), Close, "DialogButton"),
            UI.Primary(confirm, () =>
            {
                // The text is stored untrimmed; cancelling or closing the window leaves the result
                // null, which tells the caller apart from an empty answer.
                result = field.Text;
                Close();
            }));

        // Focus and selection wait for Loaded, since the field cannot take focus before it is in a
        // shown window; selecting all lets the user overwrite the suggested text at once.
        Loaded += (_, _) =>
        {
            field.Focus();
            field.SelectAll();
        };
    }

    /// <summary>
    /// Asks for a single piece of text; the owner decides whether an answer may be
    /// empty, trim it and complain.
    /// </summary>
    public static string? Ask(Window? owner, string title, string message,
        string text, string placeholder, string confirm)
    {
        PromptWindow prompt = new(title, message, text, placeholder, confirm);
        prompt.ShowOver(owner ?? Dialogs.Active);
        return prompt.result;
    }
}

public static class Dialogs
{
    /// <summary>
    /// The mail feedback is filed under, including its subject line.
    /// </summary>
    public const string InfoMail = "mailto:info@vendor.example?subject=LanraVia%20Pro%20e%20Avanzato%3A%20informazioni";

    /// <summary>
    /// Falls back to any visible window when none is active, for example while the app is in the
    /// background, and to null when nothing is shown.
    /// </summary>
    public static Window? Active => Application.Current.Windows.OfType<Window>()
        .FirstOrDefault(window => window.IsActive)
        ?? Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsVisible);

    /// <summary>
    /// A message for the user, shown as a sheet with the app's own logo.
    /// </summary>
    public static void Message(Window? owner, string message, string title = "")
        => AlertWindow.Show(owner ?? Active, title, message, [L.T("OK")]);

    /// <summary>
    /// Asks whether to carry out an action, confirming with its name.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message,
        string confirm, bool destructive = true)
        => AlertWindow.Show(owner ?? Active, title, message,
                [confirm, L.T("Annulla")], destructive: destructive) == 0;

    /// <summary>
    /// An entry with an SF Symbol in its menu, as macOS menus carry.
    /// </summary>
    public static MenuItem MenuItem(string header, string? symbol, Action action, string? gesture = null)
    {
        // An empty gesture string keeps the shortcut column blank rather than showing null.
        MenuItem item = new() { Header = header, InputGestureText = gesture ?? "" };
        if (symbol != null)
            item.Icon = new SymbolIcon { Symbol = symbol, FontSize = 16 };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Shows a context menu under the element that asked for it, as macOS menus
    /// appear, instead of at wherever the pointer happens to be.
    /// </summary>
    public static void Open(ContextMenu menu, FrameworkElement target)
    {
        menu.PlacementTarget = target;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.VerticalOffset = 4;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens a web address in the default browser.
    /// </summary>
    public static void OpenUrl(string url)
    {
        // Shell execution is needed for a URL to open in the default handler; a launch failure is
        // shown to the user as a message instead of being thrown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        { Message(null, ex.Message); }
    }

    /// <summary>
    /// Reveals a file or folder in Explorer, as Finder's "Show in Finder" does.
    /// </summary>
    public static void Reveal(string path)
    {
        // The path is quoted so that spaces survive; a path that is neither an existing file nor
        // an existing folder does nothing.
        if (File.Exists(path))
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        else if (Directory.Exists(path))
            Process.Start("explorer.exe", "\"" + path + "\"");
    }
}
