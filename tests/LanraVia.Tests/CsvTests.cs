/*
 * Checks that CSV export text is read back by the importer with its default columns, that column
 * roles and date order are guessed from a header or from raw values, and that bad rows are
 * reported with their line.
 */
using System.Globalization;

namespace LanraVia.Tests;

public class CsvTests
{
    [Fact]
    public void ExportWritesLocalizedAmountsWithSemicolons()
    {
        var spesa = new Transaction { Kind = TransactionKind.Expense, Amount = 12.5m, Date = new DateTime(2026, 3, 2, 12, 0, 0), CategoryId = "spesa", Note = "Pane; latte" };
        var text = CsvExport.Make([spesa], TransactionCategory.Defaults, CultureInfo.GetCultureInfo("it-IT"));
        // The expected text has a byte-order mark, semicolon separators, an ISO date, the expense
        // as a negative it-IT amount and the note quoted because it contains a semicolon.
        Assert.Equal("\uFEFFData;Tipo;Categoria;Importo;Nota\r\n2026-03-02;Uscita;Spesa alimentare;-12,50;\"Pane; latte\"\r\n", text);
        // The import's default columns are those of the export.
        var read = CsvImporter.Rows(Csv.Parse(text).Select(row => (IReadOnlyList<string>)row).ToList(), new CsvImportOptions(), TransactionCategory.Defaults);
        // Date, signed amount and note must survive the round trip through the default import
        // options.
        Assert.Equal((spesa.Date, spesa.SignedAmount, spesa.Note), (read[0].Transaction.Date, read[0].Transaction.SignedAmount, read[0].Transaction.Note));
    }

    [Fact]
    public void ImportGuessesTheColumnsThenReadsTheRows()
    {
        var rows = Csv.Parse("Data;Descrizione;Importo\n2026-03-05;Esselunga;-12,50\n2026-03-27;Stipendio;1.850,00\n2026-13-01;Errata;3\n")
            .Select(row => (IReadOnlyList<string>)row).ToList();
        var options = CsvImporter.SuggestOptions(rows);
        // From the header the guess is date in column 0, amount in 2, description in 1, read year
        // first.
        Assert.Equal((0, 2, 1, DateOrder.YearMonthDay), (options.DateColumn, options.AmountColumn, options.DescriptionColumn, options.DateOrder));

        var read = CsvImporter.Rows(rows, options, TransactionCategory.Defaults);
        Assert.Equal(new DateTime(2026, 3, 5, 12, 0, 0), read[0].Transaction.Date);
        // The minus sign makes it an expense of 12.5, filed under the default category
        // "altre-uscite".
        Assert.Equal((TransactionKind.Expense, 12.5m, "altre-uscite"), (read[0].Transaction.Kind, read[0].Transaction.Amount, read[0].Transaction.CategoryId));
        Assert.Equal((TransactionKind.Income, 1850m), (read[1].Transaction.Kind, read[1].Transaction.Amount));
        Assert.Equal(4, read[2].Line);
        Assert.Null(read[2].Transaction);
        Assert.NotNull(read[2].Problem);

        // Without a header, dates with a time part after a 'T' are still found and read year first.
        IReadOnlyList<IReadOnlyList<string>> plain = [["2026-03-05T10:00:00", "Esselunga", "-12,50"]];
        // The time after the T is dropped and the date is stored at noon.
        Assert.Equal(new DateTime(2026, 3, 5, 12, 0, 0), CsvImporter.Rows(plain, CsvImporter.SuggestOptions(plain), TransactionCategory.Defaults)[0].Transaction.Date);
    }

    [Fact]
    public void ImportWithoutAChosenDateOrderGuessesIt()
    {
        IReadOnlyList<IReadOnlyList<string>> rows = [["Data", "Importo"], ["03/25/2026", "-4"]];
        var read = CsvImporter.Rows(rows, new CsvImportOptions { DateColumn = 0, AmountColumn = 1 }, TransactionCategory.Defaults);
        // 25 cannot be a month, so month first is the only order that reads the date.
        Assert.Equal(new DateTime(2026, 3, 25, 12, 0, 0), read[0].Transaction.Date);
    }
}
