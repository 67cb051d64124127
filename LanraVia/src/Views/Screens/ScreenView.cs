/*
 * Provides the layout panels and base classes that screens are built on. TileGrid lays visible
 * children out in equal-width columns whose count adapts to the available width. SplitPanel places
 * two children side by side, or stacks them when the space is narrow. ScreenView listens to model
 * and theme changes while loaded and merges bursts of them into one deferred Update.
 * ScrollingScreen implements Update by asking the subclass to Build fresh content, then restores
 * the scroll position and keyboard focus that the rebuild would otherwise lose.
 */
using System.Windows;
using System.Windows.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

public sealed class TileGrid : Panel
{
    /// <summary>
    /// All three properties are registered with AffectsMeasure, so changing any of them re-runs
    /// measure and, through it, the column choice.
    /// </summary>
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(TileGrid),
            new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(TileGrid),
            new FrameworkPropertyMetadata(176.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(TileGrid),
            new FrameworkPropertyMetadata(4, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public double MinItemWidth { get => (double)GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }

    /// <summary>
    /// The column count and row heights are computed in MeasureOverride and reused by
    /// ArrangeOverride, so arranging depends on the measure pass that came before it.
    /// </summary>
    private int columns = 1;
    private readonly List<double> rowHeights = [];

    /// <summary>
    /// Collapsed children take no cell, but hidden ones still occupy one.
    /// </summary>
    private List<UIElement> Visible => InternalChildren.Cast<UIElement>()
        .Where(child => child.Visibility != Visibility.Collapsed).ToList();

    /// <summary>
    /// Picks the largest column count up to MaxColumns that keeps cells at least MinItemWidth wide,
    /// preferring one that divides count evenly. Example: 6 items, 600 wide, spacing 12, min 176: 4
    /// columns would be (600-36)/4 = 141 wide, too narrow; 3 fit at (600-24)/3 = 192 and divide 6, so 3.
    /// </summary>
    private int Columns(int count, double width)
    {
        bool Fits(int candidate) => (width - (candidate - 1) * Spacing) / candidate >= MinItemWidth;

        // Zero items still yield one column, so later divisions by columns stay valid.
        if (count == 0) return 1;
        // An unbounded width takes as many columns as there are items, up to MaxColumns.
        if (double.IsInfinity(width)) return Math.Min(count, MaxColumns);
        var fallback = 1;
        // Tries column counts from high to low and stops at 2, leaving 1 as the last fallback.
        // Example: 5 items, 600 wide, spacing 12, minimum 176. Four columns don't fit. Three fit
        // but leave a remainder, so 3 becomes the fallback. Two also leave a remainder, so 3 is
        // returned.
        for (var candidate = Math.Min(count, MaxColumns); candidate > 1; candidate--)
        {
            if (!Fits(candidate)) continue;
            if (count % candidate == 0) return candidate;
            fallback = Math.Max(fallback, candidate);
        }
        return fallback;
    }

    protected override Size MeasureOverride(Size available)
    {
        var visible = Visible;
        columns = Columns(visible.Count, available.Width);
        // An unbounded width lets each child choose its own width. Otherwise the cells share the
        // width left after the gaps, never going below zero.
        var cellWidth = double.IsInfinity(available.Width)
            ? double.PositiveInfinity
            : Math.Max(0, (available.Width - (columns - 1) * Spacing) / columns);

        rowHeights.Clear();
        var widest = 0d;

        for (var index = 0; index < visible.Count; index++)
        {
            visible[index].Measure(new Size(cellWidth, double.PositiveInfinity));
            widest = Math.Max(widest, visible[index].DesiredSize.Width);
            // Each row's height tracks the tallest child in that row, so every cell in the row is
            // arranged at that height.
            var row = index / columns;
            if (row == rowHeights.Count) rowHeights.Add(0);
            rowHeights[row] = Math.Max(rowHeights[row], visible[index].DesiredSize.Height);
        }

        // Example: rows of 100 and 80 with spacing 12 need 100 + 80 + 12 = 192.
        var height = rowHeights.Sum() + Math.Max(0, rowHeights.Count - 1) * Spacing;
        // With an unbounded width, the panel reports one column per widest child plus the gaps;
        // otherwise it claims the whole available width.
        return new Size(double.IsInfinity(available.Width) ? widest * columns + (columns - 1) * Spacing : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var visible = Visible;
        // The cell width is recomputed from the final width, which can differ from the width used
        // during measure.
        var cellWidth = Math.Max(0, (final.Width - (columns - 1) * Spacing) / columns);
        var top = 0d;

        for (var index = 0; index < visible.Count; index++)
        {
            var row = index / columns;
            var column = index % columns;
            // top advances by the previous row's height plus the spacing, and only at the first
            // cell of each new row.
            if (column == 0 && row > 0) top += rowHeights[row - 1] + Spacing;
            // If a row has no recorded height, its child is arranged with zero height.
            var height = row < rowHeights.Count ? rowHeights[row] : 0;
            visible[index].Arrange(new Rect(column * (cellWidth + Spacing), top, cellWidth, height));
        }

        return final;
    }
}

public sealed class SplitPanel : Panel
{
    /// <summary>Colonna di riferimento della parte in evidenza, in pixel indipendenti dal display.</summary>
    public double LeadWidth { get; init; } = 300;

    public double Spacing { get; init; } = 20;

    /// <summary>Sotto questa larghezza le due parti si impilano una sopra l'altra.</summary>
    public double StackBelow { get; init; } = 680;

    /// <summary>
    /// An infinite width never stacks, so the side-by-side layout is used whenever the panel is
    /// unconstrained.
    /// </summary>
    private bool IsStacked(double width) => !double.IsInfinity(width) && width < StackBelow;

    protected override Size MeasureOverride(Size available)
    {
        // Only the first two children take part. With fewer than two, the panel asks for no space
        // and arranges nothing, and further children are never measured.
        if (InternalChildren.Count < 2) return new Size();
        var lead = InternalChildren[0];
        var rest = InternalChildren[1];

        if (IsStacked(available.Width))
        {
            lead.Measure(new Size(available.Width, double.PositiveInfinity));
            rest.Measure(new Size(available.Width, double.PositiveInfinity));
            return new Size(available.Width, lead.DesiredSize.Height + Spacing + rest.DesiredSize.Height);
        }

        // Side by side, the lead is measured at exactly LeadWidth and the rest gets what remains
        // after the gap. At 900 wide with the defaults, the rest gets 900 - 300 - 20 = 580.
        lead.Measure(new Size(LeadWidth, double.PositiveInfinity));
        var restWidth = double.IsInfinity(available.Width) ? double.PositiveInfinity
            : Math.Max(0, available.Width - LeadWidth - Spacing);
        rest.Measure(new Size(restWidth, double.PositiveInfinity));

        var width = double.IsInfinity(available.Width) ? LeadWidth + Spacing + rest.DesiredSize.Width : available.Width;
        return new Size(width, Math.Max(lead.DesiredSize.Height, rest.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (InternalChildren.Count < 2) return final;
        var lead = InternalChildren[0];
        var rest = InternalChildren[1];

        if (IsStacked(final.Width))
        {
            // When stacked, both parts take the full width, and the second part starts one Spacing
            // below the lead's desired height.
            lead.Arrange(new Rect(0, 0, final.Width, lead.DesiredSize.Height));
            rest.Arrange(new Rect(0, lead.DesiredSize.Height + Spacing, final.Width, rest.DesiredSize.Height));
        }
        else
        {
            lead.Arrange(new Rect(0, 0, LeadWidth, lead.DesiredSize.Height));
            // The second part starts at x = LeadWidth + Spacing, which is 320 with the defaults.
            rest.Arrange(new Rect(LeadWidth + Spacing, 0, Math.Max(0, final.Width - LeadWidth - Spacing), rest.DesiredSize.Height));
        }
        return final;
    }
}

/// <summary>Schermata che si aggiorna da sola non appena i dati o il tema cambiano e ricostruisce tutto quanto visibile.</summary>
public abstract class ScreenView : UserControl
{
    /// <summary>
    /// Set while an update is queued, so further notifications that arrive before it runs add
    /// nothing.
    /// </summary>
    private bool isPending;

    protected LedgerViewModel Model { get; }
    protected MainWindow Main { get; }
    protected Ledger Ledger => Model.Ledger;

    protected abstract void Update();

    protected ScreenView(LedgerViewModel model, MainWindow main)
    {
        Model = model;
        Main = main;
        Focusable = false;

        // Subscribes only while loaded and updates at once, because changes made while unloaded
        // were not heard. Unloaded removes the handlers, so a screen that has left the tree stops
        // being rebuilt.
        Loaded += (_, _) =>
        {
            Model.Changed += OnChanged;
            Theme.Changed += OnChanged;
            Update();
        };
        Unloaded += (_, _) =>
        {
            Model.Changed -= OnChanged;
            Theme.Changed -= OnChanged;
        };
    }

    private void OnChanged(object? sender, EventArgs e)
    {
        // Merges bursts of notifications: any number of them before the dispatcher runs lead to a
        // single Update at DataBind priority.
        if (isPending) return;
        isPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before Update, so a change raised during the update queues
            // another pass. The update is skipped if the screen was unloaded while it waited.
            isPending = false;
            if (IsLoaded) Update();
        }, System.Windows.Threading.DispatcherPriority.DataBind);
    }

    /// <summary>Pianifica un aggiornamento, ad esempio dopo una modifica fatta pochi istanti prima.</summary>
    protected void Refresh() => OnChanged(this, EventArgs.Empty);
}

public abstract class ScrollingScreen : ScreenView
{
    /// <summary>
    /// Content sits in one scroller created once. Each Update swaps the scroller's content, which
    /// starts as an empty Border.
    /// </summary>
    private readonly ScrollViewer scroller = UI.Scroller(new Border());

    protected ScrollingScreen(LedgerViewModel model, MainWindow main) : base(model, main) => Content = scroller;

    /// <summary>
    /// Sealed so that subclasses supply content only through Build, and always get the scroll and
    /// focus preservation.
    /// </summary>
    protected sealed override void Update()
    {
        // The focus key and the offset are captured before the old content is discarded.
        var focus = UI.FocusedKey(this);
        var offset = scroller.VerticalOffset;

        scroller.Content = Build();
        // Forces layout of the new content so its extent is known before the offset is restored;
        // otherwise the scroll could be limited by an extent not yet recomputed.
        scroller.UpdateLayout();
        scroller.ScrollToVerticalOffset(offset);

        // Focus is restored later, at Loaded priority, once the newly built elements have been
        // loaded.
        if (focus is not null)
            Dispatcher.BeginInvoke(() => UI.RestoreFocus(this, focus), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    protected abstract UIElement Build();
}
