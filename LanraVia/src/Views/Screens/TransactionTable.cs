/*
 * Shows a ledger's transactions in a read-only, sortable grid and routes edit and delete requests
 * back to the caller. The constructor builds every column from a XAML cell fragment that is parsed
 * once and cached. Show replaces the rows with new TransactionRow objects and then puts back the
 * sort order and the selection, matching rows by Id. Double-click, Enter, Delete/Back and the
 * context menu all act on the Id list from Selected. Each TransactionRow copies its display values
 * when it is built and formats its text on first read, using one RowBrushes set per Show call.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridLength = System.Windows.Controls.DataGridLength;

namespace LanraVia.Views.Screens;

/// <summary>A DataGrid of movements: clicking a header sorts the table, and the account column is shown
/// only when the caller asks for it (several accounts in view). Sorting and selection survive a refresh.</summary>
public sealed class TransactionTable : DataGrid
{
    /// <summary>
    /// Used for editing requests and passed to each row so it can look up category, account and
    /// transfer text.
    /// </summary>
    private readonly LedgerViewModel model;
    private readonly DataGridTemplateColumn dateColumn;
    private readonly DataGridTemplateColumn accountColumn;
    /// <summary>
    /// The year setting last applied by Show; it starts false, which matches the initial 76-wide
    /// date column.
    /// </summary>
    private bool datesShowYear;

    /// <summary>
    /// When delete is null, Delete/Back do nothing and the context menu offers at most an edit
    /// entry.
    /// </summary>
    public TransactionTable(LedgerViewModel model, Action<IReadOnlyList<Guid>>? delete)
    {
        this.model = model;
        AutoGenerateColumns = false;
        IsReadOnly = true;
        CanUserAddRows = false;
        CanUserDeleteRows = false;
        CanUserResizeRows = false;
        SelectionMode = DataGridSelectionMode.Extended;
        SelectionUnit = DataGridSelectionUnit.FullRow;
        HeadersVisibility = DataGridHeadersVisibility.Column;
        GridLinesVisibility = DataGridGridLinesVisibility.None;
        RowHeight = 36;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);

        // Sorting uses Date rather than the formatted DateText, so the order is by time, not by
        // text.
        dateColumn = Column(L.T("Data"), "Date", 76,
            "<TextBlock Text=\"{Binding DateText}\" Typography.NumeralAlignment=\"Tabular\" VerticalAlignment=\"Center\" />");
        Columns.Add(dateColumn);
        // Flexible replaces the fixed width given to Column, so this column takes a star share
        // clamped between 150 and 210.
        Columns.Add(Flexible(Column(L.T("Categoria"), "CategoryText", 210,
            "<StackPanel Orientation=\"Horizontal\" VerticalAlignment=\"Center\">\n" +
            "  <c:CategoryBadge Symbol=\"{Binding CategorySymbol}\" Tint=\"{Binding CategoryTint}\" Size=\"22\" />\n" +
            "  <TextBlock Text=\"{Binding CategoryText}\" Margin=\"8,0,0,0\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" />\n" +
            "</StackPanel>"), 1, 150, 210));
        // The -1 width becomes a star in Column and is then replaced by 1.4 stars with no upper
        // limit, so the note column takes most of the spare width.
        Columns.Add(Flexible(Column(L.T("Nota"), "Note", -1,
            "<StackPanel Orientation=\"Horizontal\" VerticalAlignment=\"Center\">\n" +
            "  <c:SymbolIcon Symbol=\"arrow.triangle.2.circlepath\" FontSize=\"11\" Margin=\"0,0,6,0\" Visibility=\"{Binding RecurringVisibility}\"\n" +
            "                Foreground=\"{DynamicResource SecondaryTextBrush}\" ToolTip=\"{Binding RecurringTip}\" />\n" +
            "  <TextBlock Text=\"{Binding Note}\" Foreground=\"{DynamicResource SecondaryTextBrush}\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" />\n" +
            "</StackPanel>"), 1.4, 90, double.PositiveInfinity));
        // Kept in a field so Show can collapse or show it on each refresh.
        accountColumn = Flexible(Column(L.T("Conto"), "AccountText", 140,
            "<StackPanel Orientation=\"Horizontal\" VerticalAlignment=\"Center\">\n" +
            "  <c:SymbolIcon Symbol=\"{Binding AccountSymbol}\" FontSize=\"12\" Margin=\"0,0,6,0\" Foreground=\"{DynamicResource SecondaryTextBrush}\" />\n" +
            "  <TextBlock Text=\"{Binding AccountText}\" Foreground=\"{DynamicResource SecondaryTextBrush}\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" />\n" +
            "</StackPanel>"), 0.7, 96, 140);
        Columns.Add(accountColumn);
        // The header text is empty because the next line puts an icon there; the column sorts by
        // attachment count.
        var attachmentColumn = Column("", "AttachmentCount", 52,
            "<StackPanel Orientation=\"Horizontal\" VerticalAlignment=\"Center\" Visibility=\"{Binding AttachmentVisibility}\" ToolTip=\"{Binding AttachmentTip}\">\n" +
            "  <c:SymbolIcon Symbol=\"paperclip\" FontSize=\"11\" Margin=\"0,0,3,0\" Foreground=\"{DynamicResource SecondaryTextBrush}\" />\n" +
            "  <TextBlock Text=\"{Binding AttachmentCount}\" FontSize=\"12\" Foreground=\"{DynamicResource SecondaryTextBrush}\" VerticalAlignment=\"Center\" />\n" +
            "</StackPanel>");
        attachmentColumn.Header = new SymbolIcon { Symbol = "paperclip", FontSize = 12 };
        Columns.Add(attachmentColumn);
        // Sorts on the decimal SignedAmount, so amounts order by number and not by their formatted
        // text.
        var amountColumn = Column(L.T("Importo"), "SignedAmount", 130,
            "<StackPanel Orientation=\"Horizontal\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\" Margin=\"0,0,8,0\">\n" +
            "  <TextBlock Text=\"{Binding OriginalText}\" FontSize=\"12\" Margin=\"0,0,6,0\" Foreground=\"{DynamicResource SecondaryTextBrush}\" VerticalAlignment=\"Center\" />\n" +
            "  <TextBlock Text=\"{Binding AmountText}\" Foreground=\"{Binding AmountBrush}\" Typography.NumeralAlignment=\"Tabular\" VerticalAlignment=\"Center\" />\n" +
            "</StackPanel>");
        Columns.Add(amountColumn);

        MouseDoubleClick += (_, e) =>
        {
            // Walks up from the clicked element to its row; a double-click on a header or on empty
            // space finds no TransactionRow and does nothing.
            if (e.OriginalSource is DependencyObject source
                && (ContainerFromElement(this, source) as DataGridRow)?.Item is TransactionRow row)
                model.StartEditing(row.Id);
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && Selected.Count == 1)
            {
                model.StartEditing(Selected[0]);
                // Marking the key handled stops the grid from also acting on Enter.
                e.Handled = true;
            }
            else if ((e.Key == Key.Delete || e.Key == Key.Back) && delete != null && Selected.Count > 0)
            {
                delete(Selected);
                e.Handled = true;
            }
        };
        // Right-clicking a row outside the selection selects it, so the menu applies to the row under the cursor.
        PreviewMouseRightButtonDown += (_, e) =>
        {
            // A right-click on a row that is already selected keeps a multi-row selection as it
            // is.
            if (e.OriginalSource is DependencyObject source && ContainerFromElement(this, source) is DataGridRow row
                && !row.IsSelected)
            {
                SelectedItems.Clear();
                row.IsSelected = true;
            }
        };
        ContextMenuOpening += (_, e) =>
        {
            // The lambdas below capture this snapshot, so a later change in selection does not
            // change which rows the menu acts on.
            var ids = Selected;
            if (ids.Count == 0)
            {
                // Cancels the menu when nothing is selected.
                e.Handled = true;
                return;
            }
            // The edit action is passed only for a single selection; with several rows only delete
            // is offered.
            if (delete != null)
                ContextMenu = Parts.EditDelete(ids.Count == 1 ? () => model.StartEditing(ids[0]) : null,
                    () => delete(ids));
            else if (ids.Count == 1)
                ContextMenu = new ContextMenu { Items = { Dialogs.MenuItem(L.T("Modifica…"), "pencil", () => model.StartEditing(ids[0])) } };
            else
                e.Handled = true;
        };

        // Gives the grid a non-null menu from the start; the opening handler replaces it on each
        // opening with one built for the current selection.
        ContextMenu = new ContextMenu();
    }

    public void Show(IEnumerable<Transaction> transactions, bool showsAccount, bool showsYear = false)
    {
        accountColumn.Visibility = showsAccount ? Visibility.Visible : Visibility.Collapsed;
        // The width is only reassigned when the year setting changes, so a refresh with the same
        // setting keeps a width the user dragged; 76 fits day and month, 104 adds the year.
        if (datesShowYear != showsYear)
            dateColumn.Width = new DataGridLength(showsYear ? 104 : 76);
        datesShowYear = showsYear;
        // Both are read before ItemsSource is replaced, because the new source brings a new item
        // view that has neither the old selection nor the old sort order.
        HashSet<Guid> selected = Selected.ToHashSet();
        List<SortDescription> sorts = Items.SortDescriptions.ToList();
        RowBrushes brushes = RowBrushes.Current();   // the theme brushes, resolved once for the whole page
        // Materialised once, so the list handed to the grid holds the same instances that are
        // selected again below; rows are new objects, so matching is by Id.
        var rows = transactions.Select(transaction => new TransactionRow(model, transaction, brushes, showsYear)).ToList();
        ItemsSource = rows;
        foreach (SortDescription sort in sorts)
            Items.SortDescriptions.Add(sort);
        // Ids that are no longer in the new rows simply stay unselected.
        foreach (TransactionRow row in rows.Where(row => selected.Contains(row.Id)))
            SelectedItems.Add(row);
    }

    /// <summary>
    /// Returns a new list on each read, in selection order.
    /// </summary>
    public List<Guid> Selected =>
        SelectedItems.OfType<TransactionRow>().Select(row => row.Id).ToList();

    /// <summary>
    /// Keyed by the full fragment text and static, so every table parses each fragment only once.
    /// </summary>
    private static readonly Dictionary<string, DataTemplate> Templates = [];

    private static DataGridTemplateColumn Column(string header, string sortPath, double width, string template)
    {
        // Wraps the fragment in a DataTemplate with the WPF namespace as default and the prefix c
        // mapped to LanraVia.Controls, inside a padded Border.
        if (!Templates.TryGetValue(template, out DataTemplate? cached))
            Templates[template] = cached = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
                "              xmlns:c=\"clr-namespace:LanraVia.Controls;assembly=LanraVia\"><Border Padding=\"7,0,4,0\">" +
                template + "</Border></DataTemplate>");
        return new DataGridTemplateColumn
        {
            Header = header,
            SortMemberPath = sortPath,
            CellTemplate = cached,
            Width = width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
            MinWidth = 40
        };
    }

    private static DataGridTemplateColumn Flexible(DataGridTemplateColumn column, double star, double min, double max)
    {
        // MaxWidth of positive infinity, as used for the note column, leaves the star width
        // unbounded.
        column.Width = new DataGridLength(star, DataGridLengthUnitType.Star);
        column.MinWidth = min;
        column.MaxWidth = max;
        return column;
    }
}

/// <summary>The brushes of the movements table, resolved once and shared by every row of a Show call.</summary>
internal sealed record RowBrushes(Brush Transfer, Brush Income, Brush Expense, Brush Text)
{
    /// <summary>
    /// Looked up on each call, so a Show after a theme change picks up the current brushes.
    /// </summary>
    public static RowBrushes Current() => new(
        Theme.Brush("TransferBrush"), Theme.Brush("IncomeBrush"),
        Theme.Brush("ExpenseBrush"), Theme.Brush("TextBrush"));

    /// <summary>
    /// Only Income gets the income brush; every other kind is painted with the expense brush.
    /// </summary>
    public Brush Kind(TransactionKind kind) => kind == TransactionKind.Income ? Income : Expense;
}

/// <summary>
/// Display model for one grid row; its values are fixed when it is built, so a change in the ledger
/// shows only after Show builds new rows.
/// </summary>
public sealed class TransactionRow
{
    private readonly Transaction transaction;
    private readonly bool showsYear;
    /// <summary>
    /// This overload resolves the theme brushes for each row; Show uses the internal overload to
    /// share one set across the page.
    /// </summary>
    public TransactionRow(LedgerViewModel model, Transaction transaction, bool showsYear = false)
        : this(model, transaction, RowBrushes.Current(), showsYear)
    {
    }

    internal TransactionRow(LedgerViewModel model, Transaction transaction, RowBrushes brushes, bool showsYear)
    {
        this.transaction = transaction;
        this.showsYear = showsYear;
        Id = transaction.Id;
        Date = transaction.Date;
        // Transfers take their text from the model instead of a category, and their amount is
        // painted in the plain text brush.
        if (transaction.IsTransfer)
        {
            CategoryText = model.TransferDescription(transaction);
            CategorySymbol = "arrow.left.arrow.right";
            CategoryTint = brushes.Transfer;
        }
        else
        {
            TransactionCategory? category = model.CategoryOf(transaction);
            CategoryText = category?.Name ?? L.T("Senza categoria");
            CategorySymbol = category?.Symbol ?? "questionmark.circle";
            // Without a category the row gets a fallback text, a question-mark symbol and a gray
            // tint.
            CategoryTint = category == null ? Brushes.Gray : brushes.Kind(category.Kind);
        }
        Note = transaction.Note;
        RecurringVisibility = transaction.RecurringRuleId.HasValue ? Visibility.Visible : Visibility.Collapsed;
        Account? account = model.AccountOf(transaction);
        // A transaction without an account shows blank account text and an empty icon symbol.
        AccountText = account?.Name ?? "";
        AccountSymbol = account?.Symbol ?? "";
        AttachmentCount = transaction.Attachments.Count;
        AttachmentVisibility = transaction.Attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SignedAmount = transaction.SignedAmount;
        AmountBrush = transaction.IsTransfer ? brushes.Text : brushes.Kind(transaction.Kind);
    }

    public Guid Id { get; }
    public DateTime Date { get; }
    /// <summary>
    /// The format is chosen by the showsYear value given to the constructor and is cached after the
    /// first read.
    /// </summary>
    public string DateText => dateText ??= showsYear ? Fmt.DateAbbreviated(transaction.Date) : Fmt.DayMonthAbbreviated(transaction.Date);
    public string CategoryText { get; }
    public string CategorySymbol { get; }
    public Brush CategoryTint { get; }
    public string Note { get; }
    public Visibility RecurringVisibility { get; }
    public string RecurringTip => L.T("Movimento ricorrente");
    public string AccountText { get; }
    public string AccountSymbol { get; }
    public int AttachmentCount { get; }
    public Visibility AttachmentVisibility { get; }
    public string AttachmentTip => attachmentTip ??= L.F("%lld allegati", AttachmentCount);
    public decimal SignedAmount { get; }
    /// <summary>
    /// Transfers show the unsigned Amount; other kinds show SignedAmount with its sign.
    /// </summary>
    public string AmountText => amountText ??= transaction.IsTransfer
        ? Fmt.Currency(transaction.Amount) : Fmt.CurrencySigned(transaction.SignedAmount);
    public Brush AmountBrush { get; }
    /// <summary>
    /// Empty unless both the currency code and the original amount are set, so the extra amount
    /// text shows only for foreign-currency movements.
    /// </summary>
    public string OriginalText => originalText ??= transaction.Currency is { } code && transaction.OriginalAmount is { } original
        ? Fmt.CurrencyIn(original, code) : "";

    // Formatted on first read and memoized.
    private string? dateText, attachmentTip, amountText, originalText;
}
