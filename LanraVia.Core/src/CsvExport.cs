using System.Globalization;

namespace LanraVia.Core;

/// <summary>Export LanraVia transactions as CSV.
/// Columns: date, type, category, amount and note, with localized headers; the type is the localized
/// income or expense label. Rows are sorted by date, and the file starts with a UTF-8 byte order mark.
/// The amount uses the culture's decimal separator; the column delimiter is a semicolon where that
/// separator is a comma, else a comma.</summary>
public static class CsvExport
{
    public static string Make(IEnumerable<Transaction> transactions, IEnumerable<TransactionCategory> categories, CultureInfo? culture = null)
    {
        // The decimal separator comes from the given culture, or L.Culture when none is passed, so
        // one culture drives both the amount text and the delimiter.
        string sep = (culture ?? L.Culture).NumberFormat.NumberDecimalSeparator;
        // A comma decimal mark would split amounts into two columns, so such locales get a
        // semicolon; for example "12,50" stays one field.
        char delim  = sep == "," ? ';' : ',';

        var byId = new Dictionary<string, string>();
        // TryAdd keeps the first name for a repeated category id instead of throwing.
        foreach (TransactionCategory c in categories) byId.TryAdd(c.Id, c.Name);

        var lines = new List<string>
        {
            Csv.Line(new[] { L.T("Data"), L.T("Tipo"), L.T("Categoria"), L.T("Importo"), L.T("Nota") }, delim)
        };
        foreach (Transaction t in transactions.OrderBy(item => item.Date))
        {
            string kind   = t.Kind == TransactionKind.Income ? L.T("Entrata") : L.T("Uscita");
            // Formatting with the invariant culture and then swapping the dot gives two decimals
            // with the locale's mark, for example -12.5 becomes "-12,50".
            string amount = t.SignedAmount.ToString("0.00", CultureInfo.InvariantCulture).Replace(".", sep);
            // An id with no matching category is written as the raw id.
            lines.Add(Csv.Line(new[] { Fmt.IsoDay(t.Date), kind, byId.GetValueOrDefault(t.CategoryId, t.CategoryId), amount, t.Note }, delim));
        }
        // The leading byte order mark lets spreadsheet programs detect UTF-8, and every line ends
        // in CRLF, including the last.
        return "\uFEFF" + string.Join("\r\n", lines) + "\r\n";
    }
}

public sealed record CsvImportOptions
{
    /// <summary>The first row holds column names.</summary>
    public bool HasHeader { get; init; } = true;
    /// <summary>The column holding the date.</summary>
    public int? DateColumn { get; init; } = 0;
    /// <summary>How the date components are ordered.</summary>
    public DateOrder DateOrder { get; init; } = DateOrder.Automatic;
    public AmountMode AmountMode { get; init; } = AmountMode.Signed;
    /// <summary>The column holding the single, signed amount.</summary>
    public int? AmountColumn { get; init; } = 3;
    /// <summary>The column holding the income amounts, for two-column files.</summary>
    public int? IncomeColumn { get; init; }
    /// <summary>The column holding the expense amounts, for two-column files.</summary>
    public int? ExpenseColumn { get; init; }
    /// <summary>The column holding the note.</summary>
    public int? DescriptionColumn { get; init; } = 4;
    /// <summary>The column holding the category name.</summary>
    public int? CategoryColumn { get; init; }
    /// <summary>The category given to expense rows.</summary>
    public string? ExpenseCategoryId { get; init; } = TransactionCategory.FallbackId(TransactionKind.Expense);
    /// <summary>The category given to income rows.</summary>
    public string? IncomeCategoryId { get; init; } = TransactionCategory.FallbackId(TransactionKind.Income);
}

/// <summary>One CSV data line, mapped onto a <see cref="Transaction"/>, or the problem that kept it from being mapped.</summary>
public sealed record CsvImportRow(int Line, Transaction Transaction, string Problem)
{
    /// <summary>The same as <see cref="Line"/>.</summary>
    public int Id => Line;
}
