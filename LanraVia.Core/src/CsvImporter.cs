/*
 * Turns rows of already-split CSV fields into transactions, each paired with its line number, or
 * into lines flagged with a message. SuggestOptions looks at the first row and at up to fifty date
 * cells to guess whether there is a header, which columns hold what, and the date order. Rows
 * applies those options to every data row through Interpret, which reads dates with ParseDate and
 * amounts with ParseSignedAmount. ParseDate, LooksLikeDate and GuessDateOrder all treat a cell the
 * same way: they keep the text before the first space or 'T' and split it at '/', '-' or '.'.
 */
namespace LanraVia.Core;

/// <summary>importazione di operazioni da file CSV</summary>
public static class CsvImporter
{
    private static readonly char[] DateSeparators = ['/', '-', '.'];

    /// <summary>
    /// Gives null for an unset column or an index past the end of a short row, so a missing cell is
    /// reported as a problem instead of throwing.
    /// </summary>
    private static string? At(IReadOnlyList<string> fields, int? index)
        => index is { } i && i >= 0 && i < fields.Count ? fields[i] : null;

    /// <summary>propone delle impostazioni partendo dal CSV così come è</summary>
    public static CsvImportOptions SuggestOptions(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var options = new CsvImportOptions();
        if (rows.Count == 0) return options;
        var first = rows[0];
        // Header cells are passed through Fmt.Folded and trimmed of spaces and tabs, then matched
        // against keywords by substring.
        var names = first.Select(name => Fmt.Folded(name).Trim([' ', '\t'])).ToList();

        // Takes the first column that contains a keyword and none of the avoided words; if every
        // hit has an avoided word, it falls back to the first hit. With "Data valuta" and "Data
        // operazione", index 1 is chosen.
        int? Find(string[] keywords, string[]? avoiding = null)
        {
            var hits = Enumerable.Range(0, names.Count)
                .Where(index => keywords.Any(keyword => names[index].Contains(keyword))).ToList();
            if (hits.Count == 0) return null;
            foreach (var index in hits)
                if (avoiding is null || !avoiding.Any(word => names[index].Contains(word))) return index;
            return hits[0];
        }

        var dateColumn = Find(["data", "date"], ["valuta", "value"]);
        // The first row is a header when the date column's cell parses neither day-first nor
        // year-first, or when no cell in that row has the shape of a date.
        var headerByDate = dateColumn is int d && ParseDate(first[d], DateOrder.DayMonthYear) is null
                        && ParseDate(first[d], DateOrder.YearMonthDay) is null;
        var hasHeader = headerByDate || !first.Any(LooksLikeDate);
        options = options with { HasHeader = hasHeader };
        if (hasHeader)
        {
            options = options with
            {
                DateColumn = dateColumn,
                AmountColumn = Find(["importo", "amount", "ammontare", "valore"]),
                IncomeColumn = Find(["entrate", "accrediti", "avere", "income", "credit"]),
                ExpenseColumn = Find(["uscite", "addebiti", "dare", "expense", "debit"]),
                DescriptionColumn = Find(["descrizione", "causale", "description", "dettagli", "details",
                                          "memo", "nota", "note"]),
                CategoryColumn = Find(["categoria", "category"])
            };
            // Separate mode is chosen only when no single amount column was found but both an
            // income and an expense column were.
            if (options.AmountColumn is null && options.IncomeColumn is not null
                && options.ExpenseColumn is not null)
                options = options with { AmountMode = AmountMode.Separate };
        }
        else
        {
            // Without a header, the first cell shaped like a date is taken as the date column. The
            // amount column is the last cell that parses as an amount without looking like a date,
            // because later matches overwrite earlier ones.
            int? guessedDate = null, guessedAmount = null;
            for (var index = 0; index < first.Count; index++)
            {
                if (guessedDate is null && LooksLikeDate(first[index])) guessedDate = index;
                if (ParseSignedAmount(first[index]) is not null && !LooksLikeDate(first[index]))
                    guessedAmount = index;
            }
            options = options with { DateColumn = guessedDate, AmountColumn = guessedAmount };
        }

        if (options.DateColumn is int dateIndex)
        {
            // Only the first fifty data rows are sampled, and the header is left out of the
            // sample.
            var dates = rows.Skip(options.HasHeader ? 1 : 0).Take(50)
                .Select(row => At(row, dateIndex)).OfType<string>().ToList();
            options = options with { DateOrder = GuessDateOrder(dates) };
        }
        return options;
    }

    /// <summary>
    /// Allows a leading sign only, under the invariant culture, so pieces with spaces, commas or
    /// letters give null and are dropped.
    /// </summary>
    private static int? Int(string text) => int.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign,
        System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>trasforma le righe del file in operazioni e righe segnalate</summary>
    public static List<CsvImportRow> Rows(IReadOnlyList<IReadOnlyList<string>> rows, CsvImportOptions options,
        IReadOnlyList<TransactionCategory> categories)
    {
        var parsed = new List<CsvImportRow>();
        // An order not chosen is guessed from the file's dates, as SuggestOptions does.
        if (options.DateOrder == DateOrder.Automatic && options.DateColumn is int dateIndex)
            options = options with { DateOrder = GuessDateOrder(rows.Skip(options.HasHeader ? 1 : 0).Take(50)
                .Select(row => At(row, dateIndex)).OfType<string>()) };
        for (var index = options.HasHeader ? 1 : 0; index < rows.Count; index++)
            parsed.Add(Interpret(rows[index], index + 1, options, categories));
        return parsed;
    }

    private static CsvImportRow Interpret(IReadOnlyList<string> fields, int line, CsvImportOptions options,
        IReadOnlyList<TransactionCategory> categories)
    {
        CsvImportRow Problem(string text) => new(line, null, text);
        // Each failure returns a row with no transaction and a message, so one bad line doesn't
        // stop the import.
        if (options.DateColumn is not int dateColumn) return Problem(L.T("Scegli la colonna della data."));
        var dateText = At(fields, dateColumn) ?? "";
        if (ParseDate(dateText, options.DateOrder) is not DateTime day)
            return Problem(L.F("Data non leggibile: «%@».", dateText));

        decimal? signed = null;
        switch (options.AmountMode)
        {
            case AmountMode.Signed:
                if (options.AmountColumn is not int amountColumn) return Problem(L.T("Scegli la colonna dell'importo."));
                var text = At(fields, amountColumn) ?? "";
                if (ParseSignedAmount(text) is not decimal value) return Problem(L.F("Importo non leggibile: «%@».", text));
                signed = value;
                break;
            case AmountMode.Separate:
                if (options.IncomeColumn is null && options.ExpenseColumn is null)
                    return Problem(L.T("Scegli le colonne di entrate e uscite."));
                // In Separate mode a nonzero income wins over the expense. The sign comes from the
                // column, not from the file, so an expense read as 30 or -30 both give -30.
                decimal? income = At(fields, options.IncomeColumn) is { } rawIncome ? ParseSignedAmount(rawIncome) : null;
                decimal? expense = At(fields, options.ExpenseColumn) is { } rawExpense ? ParseSignedAmount(rawExpense) : null;
                if (income is not null && income != 0) signed = Math.Abs(income.Value);
                else if (expense is not null && expense != 0) signed = -Math.Abs(expense.Value);
                break;
        }
        // A blank or zero amount is flagged. This covers Separate mode when both cells are empty
        // or zero and signed stays null.
        if (signed is not decimal amount || amount == 0) return Problem(L.T("Importo assente o uguale a zero."));
        var kind = amount < 0 ? TransactionKind.Expense : TransactionKind.Income;
        // Runs of whitespace in the description collapse to single spaces before the note is cut
        // to 200 text elements.
        var note = string.Join(' ', (At(fields, options.DescriptionColumn) ?? "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var categoryName = At(fields, options.CategoryColumn)?.Trim([' ', '\t']);
        // A category name matches only categories of the same kind. With no match, the default id
        // that options gives for that kind is used.
        var match = categoryName is null ? null
            : categories.FirstOrDefault(item => item.Kind == kind && Fmt.SameText(item.Name, categoryName));
        var fallback = kind == TransactionKind.Expense ? options.ExpenseCategoryId : options.IncomeCategoryId;
        return new CsvImportRow(line, new Transaction
        {
            Kind = kind, Amount = Math.Abs(amount), Date = Cal.Midday(day),
            CategoryId = match?.Id ?? fallback, Note = Prefix(note, 200)
        }, null);
    }

    private static string Prefix(string text, int count)
    {
        // Counts text elements, so a combined accent or an emoji is never split by the cut.
        var info = new System.Globalization.StringInfo(text);
        return info.LengthInTextElements <= count ? text : info.SubstringByTextElements(0, count);
    }

    /// <summary>data da un testo secondo l'ordine indicato, a mezzogiorno; null se non è valida</summary>
    public static DateTime? ParseDate(string text, DateOrder order)
    {
        // "2024-03-12T10:00" keeps "2024-03-12", which gives [2024, 3, 12]; year-first order then
        // yields 12 March 2024. A month written in letters drops a piece and fails the count of
        // three.
        var piece = text.Trim([' ', '\t']).Split([' ', 'T'], StringSplitOptions.RemoveEmptyEntries);
        var numbers = (piece.FirstOrDefault() ?? "").Split(DateSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(Int).OfType<int>().ToList();
        if (numbers.Count != 3) return null;
        var (day, month, year) = order switch
        {
            DateOrder.YearMonthDay => (numbers[2], numbers[1], numbers[0]),
            DateOrder.MonthDayYear => (numbers[1], numbers[0], numbers[2]),
            _ => (numbers[0], numbers[1], numbers[2])
        };
        // Two-digit years are read as 2000s, so "12/03/24" gives 2024.
        if (year < 100) year += 2000;
        // The range check comes before DaysInMonth, which would throw on a month or year out of
        // range; the next check then rejects a day such as 31/04.
        if (month is < 1 or > 12 || day is < 1 or > 31 || year is < 1900 or > 2200) return null;
        if (day > DateTime.DaysInMonth(year, month)) return null;
        return new DateTime(year, month, day, 12, 0, 0);
    }

    /// <summary>importo con segno da un testo; parentesi e segno meno lo rendono negativo</summary>
    public static decimal? ParseSignedAmount(string text)
    {
        // Spaces, non-breaking spaces and the euro sign are removed anywhere in the text before
        // parsing.
        var value = new string(text.Where(character => !char.IsWhiteSpace(character) && character != '€'
                                                     && character != '\u00A0').ToArray());
        if (value.Length == 0) return null;
        var negative = false;
        // Accounting parentheses mark a negative, as in "(45)". A '+' inside them does not undo
        // that.
        if (value.StartsWith('(') && value.EndsWith(')') && value.Length >= 2)
        {
            negative = true;
            value = value[1..^1];
        }
        // A leading '-', the Unicode minus '−', or '+' is removed. A trailing minus such as "45-"
        // counts only when there is no leading sign. The digits themselves are read by
        // AmountParser.
        if (value.Length > 0 && "-−+".Contains(value[0]))
        {
            negative = negative || value[0] != '+';
            value = value[1..];
        }
        else if (value.Length > 0 && "-−".Contains(value[^1]))
        {
            negative = true;
            value = value[..^1];
        }
        if (AmountParser.Parse(value) is not decimal amount) return null;
        return negative ? -amount : amount;
    }

    /// <summary>
    /// Checks only the shape, three pieces made of digits; it never checks the ranges, unlike
    /// ParseDate.
    /// </summary>
    private static bool LooksLikeDate(string text)
    {
        var pieces = (text.Trim([' ', '\t']).Split([' ', 'T']).FirstOrDefault() ?? "")
            .Split(DateSeparators, StringSplitOptions.RemoveEmptyEntries);
        return pieces.Length == 3 && pieces.All(piece => piece.Length > 0 && piece.All(char.IsAsciiDigit));
    }

    /// <summary>
    /// If any first number is above 31, the order is year-first. Otherwise, a middle number above
    /// 12, as in 03/25/2024, means month-first. Anything ambiguous, such as 03/04/2024, is read
    /// day-first.
    /// </summary>
    private static DateOrder GuessDateOrder(IEnumerable<string> samples)
    {
        var some = samples.Select(sample => (sample.Split([' ', 'T'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "")
            .Split(DateSeparators, StringSplitOptions.RemoveEmptyEntries).Select(Int).OfType<int>().ToList())
            .Where(parts => parts.Count == 3).ToList();
        if (some.Any(parts => parts[0] > 31)) return DateOrder.YearMonthDay;
        if (some.Any(parts => parts[1] > 12)) return DateOrder.MonthDayYear;
        return DateOrder.DayMonthYear;
    }
}
