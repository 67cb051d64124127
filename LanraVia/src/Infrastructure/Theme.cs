/*
 * Maps the app's theme choices onto WPF resources. Each choice is saved as a settings key,
 * resolved to light or dark, and painted as frozen solid brushes stored under named keys in the
 * application resource dictionary. Apply does the work: it sets the WPF ThemeMode, removes Fluent
 * overrides left by an earlier custom palette, rewrites them for Solarized palettes only, sets the
 * accent and app brushes, then raises Changed. Consumers read colors back by key through Brush,
 * ColorOf, CategoryBrush and KindBrush, which fall back to gray when a key is absent. A one-time
 * system preference hook re-applies Follow System when Windows changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using LanraVia.Core;

namespace LanraVia.Infrastructure;

/// <summary>Palettes and utilities for adaptive UI colors.</summary>
public static class Theme
{
    /// <summary>
    /// Ordered list of selectable themes; Saved searches it to turn a stored key back into a theme.
    /// </summary>
    public static readonly IReadOnlyList<AppTheme> All = [
        AppTheme.System, AppTheme.Light, AppTheme.Dark, AppTheme.SolarizedLight, AppTheme.SolarizedDark];

    public static AppTheme Current { get; private set; } = AppTheme.System;

    /// <summary>
    /// Any value not listed, including System, falls through to the automatic label.
    /// </summary>
    public static string Title(this AppTheme theme) => theme switch
    {
        AppTheme.Light => L.T("Chiaro"),
        AppTheme.Dark => L.T("Scuro"),
        AppTheme.SolarizedLight => L.T("Solarized chiaro"),
        AppTheme.SolarizedDark => L.T("Solarized scuro"),
        _ => L.T("Automatico")
    };

    /// <summary>
    /// These strings are what gets persisted and what Saved compares against, so renaming one makes
    /// an earlier stored choice unrecognized and it reverts to System.
    /// </summary>
    private static string Key(AppTheme theme) => theme switch
    {
        AppTheme.Light => "light",
        AppTheme.Dark => "dark",
        AppTheme.SolarizedLight => "solarizedLight",
        AppTheme.SolarizedDark => "solarizedDark",
        _ => "system"
    };

    /// <summary>
    /// Reads the setting on every access; a missing or unknown stored string matches no theme and
    /// yields System.
    /// </summary>
    public static AppTheme Saved => All.FirstOrDefault(theme => Key(theme) == SettingsStore.Shared.GetString(SettingsStore.Theme), AppTheme.System);
    /// <summary>
    /// For System this reflects the registry at the time of the last Apply, not a live reading.
    /// </summary>
    public static bool IsDark { get; private set; }
    /// <summary>
    /// Raised with a null sender at the end of every Apply, after all brushes are in place.
    /// </summary>
    public static event EventHandler? Changed;
    /// <summary>
    /// Starts as the native light sidebar color and is replaced by the palette's sidebar color on
    /// each Apply.
    /// </summary>
    public static Color CaptionColor { get; private set; } = Hex(0xEBEBEB);
    public static readonly FontFamily TextFont = new("Segoe UI Variable Text, Segoe UI");
    public static readonly FontFamily DisplayFont = new("Segoe UI Variable Display, Segoe UI");

    // Makes the text font the inherited default for windows, context menus and tool tips.
    public static void UseAppFont()
    {
        // OverrideMetadata throws if the same type is overridden twice, so this must run only once
        // per process, before any of these elements is created.
        foreach (var type in new[] { typeof(Window), typeof(System.Windows.Controls.ContextMenu), typeof(System.Windows.Controls.ToolTip) })
        {
            TextElement.FontFamilyProperty.OverrideMetadata(
                type, new FrameworkPropertyMetadata(TextFont, FrameworkPropertyMetadataOptions.Inherits));
        }
    }

    /// <summary>Stores the chosen theme and repaints.</summary>
    public static void Choose(AppTheme theme)
    {
        // Saving first means Saved already returns the new choice when Changed handlers run inside
        // Apply.
        SettingsStore.Shared.Set(SettingsStore.Theme, Key(theme));
        Apply(theme);
    }

    /// <summary>Repaints all dynamic resources for an explicit theme choice.</summary>
    public static void Apply(AppTheme theme)
    {
        Current = theme;
        // Explicit themes fix darkness; only Follow System consults Windows.
        IsDark = theme switch
        {
            AppTheme.Light or AppTheme.SolarizedLight => false,
            AppTheme.Dark or AppTheme.SolarizedDark => true,
            _ => WindowsUsesDarkTheme()
        };
        var app = Application.Current;
        // Follow System leaves WPF tracking Windows itself, while every other choice pins the
        // mode, so Solarized light gets Light and Solarized dark gets Dark.
        app.ThemeMode = theme == AppTheme.System ? ThemeMode.System : IsDark ? ThemeMode.Dark : ThemeMode.Light;
        var resources = app.Resources;
        // Drop earlier custom overrides so native themes fall back to the Fluent defaults.
        foreach (var key in FluentOverrides) resources.Remove(key);
        var palette = theme switch
        {
            AppTheme.SolarizedLight => Palette.SolarizedLight,
            AppTheme.SolarizedDark => Palette.SolarizedDark,
            _ => IsDark ? Palette.NativeDark : Palette.NativeLight
        };
        // Only the Solarized palettes are custom; native palettes keep the Fluent defaults
        // restored by the removal above.
        if (palette.IsCustom)
        {
            OverrideFluent(resources, palette);
        }
        // Accent colors are written for every palette, native ones included, so switching away
        // from Solarized restores the Windows blue.
        UseAccent(resources, palette.Accent);
        CaptionColor = palette.Sidebar;

        Set(resources, "WindowBrush", palette.Window);
        Set(resources, "CardBrush", palette.Card);
        Set(resources, "SidebarBrush", palette.Sidebar);
        Set(resources, "SeparatorBrush", palette.Separator);
        Set(resources, "TextBrush", palette.Text);
        Set(resources, "SecondaryTextBrush", palette.SecondaryText);
        Set(resources, "IncomeBrush", palette.Income);
        Set(resources, "ExpenseBrush", palette.Expense);
        // Transfer and warning colors depend only on darkness, not on the palette.
        Set(resources, "TransferBrush", IsDark ? Hex(0x0A84FF) : Hex(0x007AFF));
        Set(resources, "WarningBrush", IsDark ? Hex(0xFF9F0A) : Hex(0xAD5400));

        // Interactive fills are text-tinted translucent layers; Solarized Dark uses fixed black overlays.
        var fill = IsDark ? Colors.White : palette.Text;
        // Record equality compares every field; since the four palettes differ in their colors,
        // this matches only the Solarized dark palette.
        if (palette == Palette.SolarizedDark)
        {
            Set(resources, "SubtleFillBrush", Hex(0x000000, 64));
            Set(resources, "HoverBrush", Hex(0x000000, 38));
            Set(resources, "PressedBrush", Hex(0x000000, 26));
            Set(resources, "SelectedFillBrush", Hex(0x000000, 56));
        }
        else
        {
            // Example: Light tints the text color 0x1B1B1B with alpha 18, about 7% opacity; native
            // dark tints white with alpha 36.
            Set(resources, "SubtleFillBrush", Translucent(fill, IsDark ? (byte)36 : (byte)18));
            Set(resources, "HoverBrush", Translucent(fill, IsDark ? (byte)18 : (byte)11));
            Set(resources, "PressedBrush", Translucent(fill, IsDark ? (byte)11 : (byte)7));
            Set(resources, "SelectedFillBrush", Translucent(fill, IsDark ? (byte)23 : (byte)16));
        }
        Set(resources, "TrackBrush", IsDark ? Hex(0x000000, 56) : Translucent(fill, 11));
        // Only native dark gets a translucent white raised layer; Solarized dark and all light
        // palettes reuse the solid card color.
        Set(resources, "RaisedBrush", IsDark && palette != Palette.SolarizedDark ? Hex(0xFFFFFF, 31) : palette.Card);
        Set(resources, "ControlStrokeBrush", Translucent(fill, 23));
        Set(resources, "StrongStrokeBrush", Translucent(fill, IsDark ? (byte)139 : (byte)128));

        // Category tones have a light and a dark variant; charts reuse the first two for expense and income.
        for (var index = 0; index < CategoryColors.Length; index++)
            Set(resources, $"Category{index + 1}Brush", IsDark ? CategoryColors[index].Dark : CategoryColors[index].Light);
        // The fallback tone is the same in light and dark.
        Set(resources, "CategoryOtherBrush", Hex(0x898781));
        Set(resources, "ChartIncomeBrush", IsDark ? CategoryColors[1].Dark : CategoryColors[1].Light);
        Set(resources, "ChartExpenseBrush", IsDark ? CategoryColors[0].Dark : CategoryColors[0].Light);
        Set(resources, "ChartGridBrush", Translucent(fill, IsDark ? (byte)31 : (byte)26));

        // Apply runs on every theme change, so the flag keeps the system handler subscribed
        // exactly once.
        if (!listening)
        {
            // Only Follow System must react to Windows reversing its theme between activations.
            listening = true;
            SystemEvents.UserPreferenceChanged += (_, args) =>
            {
                // Ignored unless the user is following Windows; BeginInvoke runs Apply on the
                // application's dispatcher thread, which owns the resource dictionary.
                if (args.Category == UserPreferenceCategory.General && Current == AppTheme.System)
                    app.Dispatcher.BeginInvoke(() => Apply(AppTheme.System));
            };
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static bool listening;

    // Sets the system accent family and the app's accent brushes derived from it.
    private static void UseAccent(ResourceDictionary resources, AccentPalette accent)
    {
        // Writing the system accent keys into app resources makes lookups of these keys from the
        // application's resources resolve to the chosen palette instead of the Windows accent.
        resources[SystemColors.AccentColorKey] = accent.Base;
        resources[SystemColors.AccentColorLight1Key] = accent.Light1;
        resources[SystemColors.AccentColorLight2Key] = accent.Light2;
        resources[SystemColors.AccentColorLight3Key] = accent.Light3;
        resources[SystemColors.AccentColorDark1Key] = accent.Dark1;
        resources[SystemColors.AccentColorDark2Key] = accent.Dark2;
        resources[SystemColors.AccentColorDark3Key] = accent.Dark3;

        // Dark themes use a lighter shade, light themes a darker one.
        var selected = IsDark ? accent.Light2 : accent.Dark1;
        // Example: dark themes get Light2, 0x60CDFF for the Windows family; light themes get
        // Dark1, 0x005FB8.
        Set(resources, "AccentBrush", selected);
        Set(resources, "TextOnAccentBrush", IsDark ? Colors.Black : Colors.White);
        // Alpha 38 is about 15% opacity of the chosen accent.
        Set(resources, "AccentSoftBrush", Translucent(selected, 38));
        Set(resources, "SelectionBrush", Translucent(selected, IsDark ? (byte)64 : (byte)51));
    }

    /// <summary>
    /// Index is zero-based, so index 0 reads Category1Brush; indices of six or more share the
    /// fallback tone, and a negative index builds a key that is never set, so Brush returns gray.
    /// </summary>
    public static Brush CategoryBrush(int index, bool isOthers = false)
        => Brush(isOthers || index >= CategoryColors.Length ? "CategoryOtherBrush" : $"Category{index + 1}Brush");

    /// <summary>
    /// TryFindResource yields null for a missing key, and any resource that is not a Brush also
    /// ends in gray.
    /// </summary>
    public static Brush Brush(string key) => Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

    // Solid color behind a themed brush, gray when the resource is not a solid brush.
    public static Color ColorOf(string key) => Brush(key) is SolidColorBrush solid ? solid.Color : Colors.Gray;

    /// <summary>
    /// The transfer flag wins over the kind; every kind other than Income is painted as expense.
    /// </summary>
    public static Brush KindBrush(TransactionKind kind, bool isTransfer = false)
        => Brush(isTransfer ? "TransferBrush" : kind == TransactionKind.Income ? "IncomeBrush" : "ExpenseBrush");

    /// <summary>Accent color family: base, then light and dark shades 1-3.</summary>
    private sealed record AccentPalette(
        Color Base, Color Light1, Color Light2, Color Light3, Color Dark1, Color Dark2, Color Dark3)
    {
        /// <summary>
        /// Fixed shades, not read from the system accent setting.
        /// </summary>
        public static readonly AccentPalette Windows = new(
            Hex(0x0078D4), Hex(0x0093F9), Hex(0x60CDFF), Hex(0x99EBFF),
            Hex(0x005FB8), Hex(0x003E92), Hex(0x001A68));
        public static readonly AccentPalette Solarized = new(
            Hex(0x268BD2), Hex(0x479CD9), Hex(0x5CA8DD), Hex(0x88BFE6),
            Hex(0x1C689E), Hex(0x17537E), Hex(0x113F5E));
    }

    /// <summary>
    /// IsCustom decides whether Apply replaces the Fluent brushes listed in FluentOverrides.
    /// </summary>
    private sealed record Palette(Color Window, Color Card, Color Sidebar, Color Separator, Color Text,
        Color SecondaryText, AccentPalette Accent, Color Income, Color Expense, bool IsCustom)
    {
        public static readonly Palette NativeLight = new(Hex(0xF3F3F3), Hex(0xFFFFFF), Hex(0xEBEBEB), Hex(0xE0E0E0),
            Hex(0x1B1B1B), Hex(0x616161), AccentPalette.Windows, Hex(0x1F7A1F), Hex(0xC62828), false);
        public static readonly Palette NativeDark = new(Hex(0x202020), Hex(0x2B2B2B), Hex(0x1C1C1C), Hex(0x3B3B3B),
            Hex(0xFFFFFF), Hex(0xC5C5C5), AccentPalette.Windows, Hex(0x4CC764), Hex(0xFF8A80), false);
        public static readonly Palette SolarizedLight = new(Hex(0xEEE8D5), Hex(0xFDF6E3), Hex(0xE6DFC8), Hex(0xC9C8BA),
            Hex(0x073642), Hex(0x4F6369), AccentPalette.Solarized, Hex(0x5F6F00), Hex(0xB8281F), true);
        public static readonly Palette SolarizedDark = new(Hex(0x002B36), Hex(0x073642), Hex(0x00252F), Hex(0x2F4D55),
            Hex(0x93A1A1), Hex(0x8D9D9F), AccentPalette.Solarized, Hex(0xA3B81C), Hex(0xF47A70), true);
    }

    // Six ordered category tones, each with a light and a dark variant.
    private static readonly (Color Light, Color Dark)[] CategoryColors =
    [
        (Hex(0x2A78D6), Hex(0x3987E5)), (Hex(0xEB6834), Hex(0xD95926)), (Hex(0x1BAF7A), Hex(0x199E70)),
        (Hex(0xEDA100), Hex(0xC98500)), (Hex(0xE87BA4), Hex(0xD55181)), (Hex(0x008300), Hex(0x008300))
    ];

    /// <summary>
    /// Plain colors, not resources, so they stay the same in every theme.
    /// </summary>
    public static readonly Color StatusGood = Hex(0x0CA30C);
    public static readonly Color StatusWarning = Hex(0xFAB219);
    public static readonly Color StatusCritical = Hex(0xD03B3B);
    /// <summary>
    /// Must list every key OverrideFluent writes; a key left out would keep its Solarized color
    /// after switching to a native theme.
    /// </summary>
    private static readonly string[] FluentOverrides =
    [
        "ApplicationBackgroundBrush",
        "WindowBackground",
        "SolidBackgroundFillColorBaseBrush",
        "SolidBackgroundFillColorSecondaryBrush",
        "SolidBackgroundFillColorTertiaryBrush",
        "SolidBackgroundFillColorQuarternaryBrush",
        "LayerFillColorDefaultBrush",
        "LayerFillColorAltBrush",
        "CardBackgroundFillColorDefaultBrush",
        "CardBackgroundFillColorSecondaryBrush",
        "TextFillColorPrimaryBrush",
        "TextFillColorSecondaryBrush",
        "TextFillColorTertiaryBrush",
        "ControlFillColorDefaultBrush",
        "ControlFillColorSecondaryBrush",
        "ControlFillColorTertiaryBrush",
        "ControlFillColorInputActiveBrush",
        "ControlStrokeColorDefaultBrush",
        "CardStrokeColorDefaultBrush",
        "DividerStrokeColorDefaultBrush",
        "SubtleFillColorSecondaryBrush",
        "SubtleFillColorTertiaryBrush"
    ];

    private static void OverrideFluent(ResourceDictionary resources, Palette palette)
    {
        var primaryText = palette.Text;
        Set(resources, "ApplicationBackgroundBrush", palette.Window);
        Set(resources, "WindowBackground", palette.Window);
        Set(resources, "SolidBackgroundFillColorBaseBrush", palette.Window);
        Set(resources, "SolidBackgroundFillColorSecondaryBrush", palette.Window);
        Set(resources, "SolidBackgroundFillColorTertiaryBrush", palette.Card);
        Set(resources, "SolidBackgroundFillColorQuarternaryBrush", palette.Card);
        Set(resources, "LayerFillColorDefaultBrush", palette.Card);
        Set(resources, "LayerFillColorAltBrush", palette.Card);
        Set(resources, "CardBackgroundFillColorDefaultBrush", palette.Card);
        Set(resources, "CardBackgroundFillColorSecondaryBrush", palette.Card);

        Set(resources, "TextFillColorPrimaryBrush", primaryText);
        Set(resources, "TextFillColorSecondaryBrush", palette.SecondaryText);
        // Alpha 160 gives the primary text color at about 63% opacity.
        Set(resources, "TextFillColorTertiaryBrush", Translucent(primaryText, 160));

        // Control fills are the card color blended slightly toward the text color.
        Set(resources, "ControlFillColorDefaultBrush", palette.Card);
        // Example for Solarized light: card 0xFDF6E3 moved 6% toward text 0x073642 gives R
        // 253-14.76, G 246-11.52, B 227-9.66, truncated to 0xEEEAD9.
        Set(resources, "ControlFillColorSecondaryBrush", Blend(palette.Card, primaryText, 0.06));
        Set(resources, "ControlFillColorTertiaryBrush", Blend(palette.Card, primaryText, 0.03));
        Set(resources, "ControlFillColorInputActiveBrush", palette.Card);
        Set(resources, "ControlStrokeColorDefaultBrush", palette.Separator);
        Set(resources, "CardStrokeColorDefaultBrush", palette.Separator);
        Set(resources, "DividerStrokeColorDefaultBrush", palette.Separator);
        Set(resources, "SubtleFillColorSecondaryBrush", Translucent(primaryText, 24));
        Set(resources, "SubtleFillColorTertiaryBrush", Translucent(primaryText, 14));
    }

    /// <summary>
    /// Linear interpolation per channel: amount 0 returns from, 1 returns to; the cast truncates,
    /// and the result is always opaque because alpha is not carried over.
    /// </summary>
    private static Color Blend(Color from, Color to, double amount)
        => Color.FromRgb(
            (byte)(from.R + (to.R - from.R) * amount),
            (byte)(from.G + (to.G - from.G) * amount),
            (byte)(from.B + (to.B - from.B) * amount));

    /// <summary>
    /// Keeps the RGB channels and replaces alpha, whatever alpha the input had.
    /// </summary>
    private static Color Translucent(Color color, byte alpha)
        => Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Each call stores a new frozen brush under the key, so elements bound with DynamicResource
    /// pick up the new instance; frozen brushes are immutable.
    /// </summary>
    private static void Set(ResourceDictionary resources, string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        resources[key] = brush;
    }

    private static bool WindowsUsesDarkTheme()
    {
        try
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // AppsUseLightTheme equal to 0 means dark; a missing key, a missing value or a
            // non-integer value all read as light.
            return personalize?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // A registry read blocked by permissions falls back to light; other exceptions still
            // propagate.
            return false;
        }
    }

    /// <summary>Swatch colors representing a theme, for the settings preview cards.</summary>
    public static (Color Window, Color Card, Color Text, Color Income, Color Expense) Swatch(AppTheme theme)
    {
        // Follow System always previews the native light palette, whatever Windows currently uses,
        // unlike Apply.
        var palette = theme switch
        {
            AppTheme.Dark => Palette.NativeDark,
            AppTheme.SolarizedLight => Palette.SolarizedLight,
            AppTheme.SolarizedDark => Palette.SolarizedDark,
            _ => Palette.NativeLight
        };
        return (palette.Window, palette.Card, palette.Text, palette.Income, palette.Expense);
    }

    /// <summary>
    /// Expects 0xRRGGBB; each shift is cast to a byte, keeping only its low eight bits, so 0x0A84FF
    /// gives R 0x0A, G 0x84, B 0xFF, and bits above the 24th are ignored.
    /// </summary>
    public static Color Hex(uint value, byte alpha = 255)
        => Color.FromArgb(alpha, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
}
