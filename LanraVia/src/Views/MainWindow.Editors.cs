/*
 * Shows the view model's pending requests one at a time: errors, the upsell window, the import
 * file dialog, the import window, the export dialog and the movement editor. It clears each
 * request as it answers it. The movement editor works on an immutable draft that every edit
 * replaces with a changed copy. It rebuilds the category, account and shares area whenever the
 * mode or a choice changes. Saving hands the draft back to the model, and the window closes only
 * when the model has cleared its own draft. The import window keeps the raw rows and its options,
 * re-reads the rows after each option change to redraw the form and preview, and re-reads them
 * once more to import.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using LanraVia.Views.Screens;

namespace LanraVia.Views;

/// <summary>
/// Settings sections.
/// </summary>
public enum SettingsTab { General, Backup, Appearance, License, Profiles }

/// <summary>What the main window does for the model: the movement editor, import, export, the paywall and errors.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Set while requests are being answered, so a call made from inside an open dialog returns at
    /// once and the running loop picks up the new request on its next pass.
    /// </summary>
    private bool isAnswering;

    /// <summary>
    /// Answers each request the model holds, one after the other, until none is left. A request
    /// made while a sheet is open waits for it to close.
    /// </summary>
    private void AnswerRequests()
    {
        // Requests made before the window has loaded stay in the model until a later call.
        if (isAnswering || !IsLoaded) return;
        isAnswering = true;
        try
        {
            while (AnswerOne()) { }
        }
        finally
        {
            // Reset in finally, so a dialog that throws does not leave every later request
            // unanswered.
            isAnswering = false;
        }
    }

    /// <summary>
    /// Answers at most one request, in a fixed priority: model error, profile error, upsell, import
    /// file choice, import session, export, draft. Returns true when it handled one, which keeps
    /// the loop in AnswerRequests going; a cancelled dialog also counts as handled.
    /// </summary>
    private bool AnswerOne()
    {
        if (model.ErrorMessage is { } message)
        {
            // Cleared before the dialog opens, so the next pass does not find the same message
            // again.
            model.ErrorMessage = null;
            Dialogs.Message(this, message);
        }
        else if (profiles.ErrorMessage is { } profileMessage)
        {
            profiles.ErrorMessage = null;
            Dialogs.Message(this, profileMessage);
        }
        else if (model.UpsellFeature is { } feature)
        {
            model.UpsellFeature = null;
            new UpsellWindow(feature).ShowOver(this);
        }
        else if (model.IsChoosingImportFile)
        {
            model.IsChoosingImportFile = false;
            var dialog = new OpenFileDialog { Filter = L.T("File CSV") + " (*.csv)|*.csv|" + L.T("Tutti i file") + " (*.*)|*.*" };
            // On cancel nothing is opened; the request is still consumed.
            if (dialog.ShowDialog(this) == true) model.OpenImportFile(dialog.FileName);
        }
        else if (model.ImportSession is { } session)
        {
            new ImportWindow(model, session).ShowOver(this);
            // Cleared only once the import window has closed, so the session stays set while the
            // window is open.
            model.ImportSession = null;
        }
        else if (model.ExportRequest is { } request)
        {
            model.ExportRequest = null;
            var dialog = new SaveFileDialog { FileName = request.FileName + ".csv", DefaultExt = ".csv", Filter = L.T("File CSV") + " (*.csv)|*.csv" };
            // A cancelled save still consumes the request and returns true, so the loop moves on
            // to the next one.
            if (dialog.ShowDialog(this) != true) return true;
            // The text carries its own byte order mark, so the encoding adds none.
            try { File.WriteAllText(dialog.FileName, request.Text, new System.Text.UTF8Encoding(false)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Dialogs.Message(this, error.Message); }
        }
        else if (model.Draft is { } draft)
        {
            new TransactionEditorWindow(model, draft).ShowOver(this);
            // Closed however it was, the editor is no longer open.
            model.Draft = null;
        }
        else
        {
            // Nothing is pending, which ends the loop.
            return false;
        }
        return true;
    }
}

/// <summary>
/// The movement editor, on the model's draft: an expense, an income or a transfer, with its
/// category, account, note, date, attachments, shares, currency and repetition.
/// </summary>
public sealed class TransactionEditorWindow : SheetWindow
{
    private readonly LedgerViewModel model;
    /// <summary>
    /// Not readonly: every edit replaces the draft with a changed copy, and the handlers read this
    /// field, so each one sees the latest copy.
    /// </summary>
    private TransactionDraft draft;
    /// <summary>
    /// Holds the category, account and shares area that RebuildWhat replaces as a whole.
    /// </summary>
    private readonly ContentControl what = new() { Focusable = false };
    /// <summary>
    /// Holds one row per attachment, filled by RebuildFiles.
    /// </summary>
    private readonly VStack files = new() { Spacing = 6 };
    /// <summary>
    /// Shared by the amount check, the model's save error and attachment failures.
    /// </summary>
    private readonly TextBlock error = Parts.ErrorLine();
    // Converts the other currency's amount again; set by the currency row, if there is one.
    private Action? convert;

    public TransactionEditorWindow(LedgerViewModel model, TransactionDraft start)
    {
        this.model = model;
        draft = start;
        Width = 520;
        Title = (start.IsNew ? L.T("Nuovo movimento") : L.T("Movimento")) + " – LanraVia";

        var modes = new List<(int, string)> { (0, L.T("Uscita")), (1, L.T("Entrata")) };
        // An existing transfer keeps its mode even when the model would not offer transfers for a
        // new movement.
        if (model.CanTransfer || draft.IsTransfer) modes.Add((2, L.T("Giroconto")));
        // Chooses the starting segment: 2 for a transfer, 1 for an income, 0 otherwise.
        var mode = UI.Segmented(modes, draft.IsTransfer ? 2 : draft.Kind == TransactionKind.Income ? 1 : 0, SetMode);

        var amount = UI.Field(draft.AmountText, L.T("0,00"), null, true);
        amount.TextChanged += (_, _) =>
        {
            // An unreadable amount gives a null Amount, and the shares are then split from 0.
            draft = draft with { AmountText = amount.Text };
            // Shares are equal parts of the amount, so they follow it.
            if (draft.Shares.Count > 0)
                draft = draft with { Shares = Ledger.EqualShares(draft.Amount ?? 0, draft.Shares.Select(share => share.PersonId).ToList()) };
        };
        var note = UI.Field(draft.Note, L.T("Facoltativa"));
        note.TextChanged += (_, _) => draft = draft with { Note = note.Text };
        // Rows that do not apply are null and are dropped when the body is built.
        var rows = new List<UIElement?>
        {
            mode,
            UI.FormRow(L.T("Importo (€)"), amount, Parts.LabelWidth),
            model.Allows(PaidFeature.MultiCurrency) ? Currency(amount) : null,
            UI.FormRow(L.T("Data"), UI.Date(draft.Date, value => { draft = draft with { Date = value }; convert?.Invoke(); }), Parts.LabelWidth),
            what,
            UI.FormRow(L.T("Nota"), note, Parts.LabelWidth),
        };

        // Repeating makes a recurring movement of a new one.
        Frequency? frequency = null;
        // Repetition is offered only for a new movement. The picker writes the local frequency,
        // which the save handler reads; -1 stands for never and becomes null.
        if (draft.IsNew && model.Allows(PaidFeature.RecurringTransactions))
            rows.Add(UI.FormRow(L.T("Ripeti"), UI.Picker(new[]
            {
                (-1, L.T("Mai")), ((int)Frequency.Weekly, L.T("Ogni settimana")), ((int)Frequency.Monthly, L.T("Ogni mese")),
                ((int)Frequency.Quarterly, L.T("Ogni tre mesi")), ((int)Frequency.Yearly, L.T("Ogni anno")),
            }, -1, value => frequency = value < 0 ? null : (Frequency)value), Parts.LabelWidth));

        // RebuildFiles fills the list before the row is shown, so existing attachments appear at
        // once.
        if (model.CanAttachFiles)
        {
            RebuildFiles();
            rows.Add(UI.FormRow(L.T("Allegati"), UI.VStack(6, files, UI.Button(L.T("Allega file…"), AttachFiles, "DialogButton", "paperclip")), Parts.LabelWidth));
        }
        rows.Add(error);
        // Fills the what area for the starting mode.
        RebuildWhat();

        // Only an existing movement can be deleted; a new one gets no delete button.
        var delete = draft.IsNew ? null : UI.Button(L.T("Elimina"), () =>
        {
            if (!Dialogs.Confirm(this, L.T("Eliminare il movimento?"), "", L.T("Elimina"))) return;
            // Deletes by the draft's id and closes without saving.
            model.Delete([draft.Id]);
            Close();
        }, "DialogButton", "trash");
        var save = UI.Primary(L.T("Salva"), () =>
        {
            // A null Amount stops the save here, before the model sees the draft.
            if (draft.Amount is null)
            {
                Parts.ShowError(error, L.T("Scrivi un importo maggiore di zero, per esempio 12,50."));
                return;
            }
            // A null frequency saves a single movement rather than a repeating one.
            model.Save(draft, frequency);
            // The model keeps the draft, with its error, when the save is refused.
            if (model.Draft is null) { Close(); return; }
            // The message is shown inline and then cleared, so AnswerRequests does not show it
            // again as a dialog.
            Parts.ShowError(error, model.ErrorMessage ?? "");
            model.ErrorMessage = null;
        });
        SetBody(Parts.Section(null, null, rows.OfType<UIElement>().ToArray()), delete, [UI.Button(L.T("Annulla"), Close), save]);
        // Focus waits for Loaded, since the field cannot take focus before the window is shown.
        Loaded += (_, _) => amount.Focus();
    }

    /// <summary>Mode 2 is a transfer, 1 an income, anything else an expense.</summary>
    private void SetMode(int mode)
    {
        // A transfer is stored as an expense in the transfer category, with no shares. Its
        // destination is the first account other than the source, or null when the ledger has only
        // one account.
        if (mode == 2)
            draft = draft with
            {
                Kind = TransactionKind.Expense, CategoryId = TransactionCategory.TransferId, Shares = [],
                TransferToAccountId = model.Ledger.Accounts.FirstOrDefault(account => account.Id != draft.AccountId)?.Id,
            };
        else
        {
            var kind = mode == 1 ? TransactionKind.Income : TransactionKind.Expense;
            var categories = model.Ledger.CategoriesFor(kind);
            // The category is kept when it is of the new kind, otherwise the first one is taken.
            var category = categories.Any(item => item.Id == draft.CategoryId) ? draft.CategoryId : categories.FirstOrDefault()?.Id ?? "";
            // Leaving transfer mode clears the destination account.
            draft = draft with { Kind = kind, CategoryId = category, TransferToAccountId = null };
        }
        // Rebuilt so the pickers match the new mode.
        RebuildWhat();
    }

    /// <summary>Category and account, or the two accounts of a transfer; the shares of an expense.</summary>
    private void RebuildWhat()
    {
        // A fresh stack replaces the old content, so pickers never hold stale lists.
        var stack = new VStack { Spacing = 12 };
        var accounts = model.Ledger.Accounts;
        if (draft.IsTransfer)
        {
            stack.Children.Add(UI.FormRow(L.T("Da"), UI.AccountPicker(accounts, draft.AccountId, id =>
            {
                draft = draft with { AccountId = id };
                // When the destination becomes the same as the source, it moves to the first other
                // account.
                if (draft.TransferToAccountId == id)
                    draft = draft with { TransferToAccountId = accounts.FirstOrDefault(account => account.Id != id)?.Id };
                // Deferred through the dispatcher, so the picker that raised the change is not
                // replaced from inside its own handler.
                Dispatcher.BeginInvoke(RebuildWhat);
            }), Parts.LabelWidth));
            // The source account is left out of the destination list.
            stack.Children.Add(UI.FormRow(L.T("Verso"), UI.AccountPicker(accounts.Where(account => account.Id != draft.AccountId),
                draft.TransferToAccountId, id => draft = draft with { TransferToAccountId = id }), Parts.LabelWidth));
        }
        else
        {
            stack.Children.Add(UI.FormRow(L.T("Categoria"), UI.CategoryPicker(model.Ledger.CategoriesFor(draft.Kind), draft.CategoryId,
                id => draft = draft with { CategoryId = id }), Parts.LabelWidth));
            if (model.ShowsAccounts)
                stack.Children.Add(UI.FormRow(L.T("Conto"), UI.AccountPicker(accounts, draft.AccountId, id => draft = draft with { AccountId = id }), Parts.LabelWidth));
            // Shares appear only for an expense, with the feature allowed and at least one person
            // in the ledger.
            if (draft.Kind == TransactionKind.Expense && model.Allows(PaidFeature.SharedExpenses) && model.Ledger.People.Count > 0)
                stack.Children.Add(UI.FormRow(L.T("Divisa con"), Shares(), Parts.LabelWidth));
        }
        what.Content = stack;
    }

    /// <summary>One check per person: the expense is split equally between me and the people checked.</summary>
    private VStack Shares()
    {
        // One set is shared by all the check handlers, so each toggle adds to or removes from the
        // others' choices.
        var chosen = draft.Shares.Select(share => share.PersonId).ToHashSet();
        var list = new VStack { Spacing = 4 };
        foreach (var person in model.Ledger.People)
        {
            var share = draft.Shares.FirstOrDefault(item => item.PersonId == person.Id);
            // A person included in the split shows their current share next to the name.
            list.Children.Add(UI.Check(share is null ? person.Name : $"{person.Name} ({Fmt.Currency(share.Amount)})", share is not null, on =>
            {
                if (on) chosen.Add(person.Id); else chosen.Remove(person.Id);
                draft = draft with { Shares = Ledger.EqualShares(draft.Amount ?? 0, chosen.ToList()) };
                Dispatcher.BeginInvoke(RebuildWhat);
            }));
        }
        return list;
    }

    /// <summary>Another currency: the amount in it and the ECB rate of the day give the amount in euros.</summary>
    private FrameworkElement Currency(TextBox euros)
    {
        var original = UI.Field(draft.OriginalAmountText, L.T("Importo nella valuta"), 140, true);
        var rate = UI.Caption("");
        // The amount in the other currency is hidden while the currency is euro or unset.
        var row = UI.HStack(8, original, UI.Fill(rate)).Hidden(draft.Currency is null or "EUR");
        async void Convert()
        {
            // No lookup is made for euro or for an unreadable amount.
            if (draft.Currency is not { } code || code == "EUR" || AmountParser.Parse(draft.OriginalAmountText) is null) return;
            rate.Text = L.T("Cerco il cambio…");
            // Code and date are captured before the await, so the result can be checked against
            // the draft once it arrives.
            var date = draft.Date;
            if (await model.ExchangeRateAsync(code, date) is { } value)
            {
                // Lookups overlap while typing: the amount is the one held when the rate comes back,
                // and a rate for another currency or day is left to the lookup that asked for those.
                if ((code, date) != (draft.Currency, draft.Date) || AmountParser.Parse(draft.OriginalAmountText) is not { } amount) return;
                // Writing the euro field fires its TextChanged, which updates AmountText and
                // recomputes any shares.
                euros.Text = Fmt.Editable(ExchangeRates.Euros(amount, value));
                rate.Text = L.F("1 € = %@ %@", Fmt.Editable(value, 2, 4), code);
            }
            else rate.Text = L.T("Cambio non disponibile: scrivi l'importo in euro.");
        }
        // Stored so that a change of date reruns the conversion.
        convert = Convert;
        original.TextChanged += (_, _) => { draft = draft with { OriginalAmountText = original.Text }; Convert(); };
        // Euro is listed first, followed by the supported currencies.
        var picker = UI.Picker(new[] { "EUR" }.Concat(Currencies.Supported).Select(code => (code, code)), draft.Currency ?? "EUR", code =>
        {
            // Euro is stored as a null currency.
            draft = draft with { Currency = code == "EUR" ? null : code };
            row.Hidden(code == "EUR");
            Convert();
        }, 100);
        return UI.FormRow(L.T("Valuta"), UI.VStack(6, picker, row), Parts.LabelWidth);
    }

    private void AttachFiles()
    {
        var dialog = new OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        // The files that were added are kept even when a failure is reported for others.
        var (added, failure) = model.ImportAttachments(dialog.FileNames);
        draft = draft with { Attachments = [.. draft.Attachments, .. added] };
        if (failure is not null) Parts.ShowError(error, failure);
        RebuildFiles();
    }

    /// <summary>
    /// Clears and rebuilds every row. Removing a file filters the draft's attachments by id and
    /// rebuilds the list.
    /// </summary>
    private void RebuildFiles()
    {
        files.Children.Clear();
        foreach (var file in draft.Attachments)
            files.Children.Add(UI.HStack(6, UI.Icon("doc", 12, "SecondaryTextBrush"),
                UI.Fill(UI.Text(file.FileName)),
                UI.IconButton("eye", L.T("Apri"), () => { if (model.FilePath(file) is { } path) Dialogs.OpenUrl(path); }),
                UI.IconButton("trash", L.T("Togli"), () =>
                {
                    draft = draft with { Attachments = draft.Attachments.Where(item => item.Id != file.Id).ToList() };
                    RebuildFiles();
                })));
    }
}

/// <summary>
/// The CSV import: the columns the importer guessed, which the person can change, a preview of
/// the rows with the ones that cannot be read and why, then the import.
/// </summary>
public sealed class ImportWindow : SheetWindow
{
    private readonly LedgerViewModel model;
    /// <summary>
    /// Raw cell text from the session, re-read whenever the options change.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyList<string>> rows;
    private CsvImportOptions options;
    /// <summary>
    /// The imported movements go to this account: the selected one, or the main account.
    /// </summary>
    private string accountId;
    /// <summary>
    /// Transfers are detected by default only when the model allows them.
    /// </summary>
    private bool detectTransfers;
    private readonly ContentControl body = new() { Focusable = false };

    public ImportWindow(LedgerViewModel model, ImportSession session)
    {
        this.model = model;
        rows = session.Rows.Select(row => (IReadOnlyList<string>)row).ToList();
        // The importer's guessed columns are the starting options.
        options = CsvImporter.SuggestOptions(rows);
        accountId = model.SelectedAccountId ?? Account.MainId;
        detectTransfers = model.CanTransfer;
        Width = 760;
        Title = session.FileName + " – LanraVia";
        Rebuild();
        SetBody(body, UI.Button(L.T("Annulla"), Close), UI.Primary(L.T("Importa"), Import));
    }

    /// <summary>
    /// Parses every row again with the current options and the ledger's categories; used by both
    /// the preview and the import.
    /// </summary>
    private List<CsvImportRow> Read() => CsvImporter.Rows(rows, options, model.Ledger.Categories);

    private void Change(CsvImportOptions changed)
    {
        options = changed;
        // Deferred, so the control that raised the change is not replaced from inside its handler.
        Dispatcher.BeginInvoke(Rebuild);
    }

    private void Rebuild()
    {
        // Columns are named after the header, or numbered when the file has none.
        var width = rows.Max(row => row.Count);
        var columns = new List<(int, string)> { (-1, L.T("Nessuna")) };
        for (var index = 0; index < width; index++)
            columns.Add((index, options.HasHeader && index < rows[0].Count && rows[0][index].Trim().Length > 0
                ? rows[0][index].Trim() : L.F("Colonna %lld", index + 1)));
        // In the column picker -1 stands for none and is stored as null.
        UIElement Column(string label, int? value, Func<int?, CsvImportOptions> set) =>
            UI.FormRow(label, UI.Picker(columns, value ?? -1, index => Change(set(index < 0 ? null : index)), 220), 180);

        var settings = Parts.Section(null, null,
            UI.Check(L.T("La prima riga ha i nomi delle colonne"), options.HasHeader, value => Change(options with { HasHeader = value })),
            Column(L.T("Data"), options.DateColumn, index => options with { DateColumn = index }),
            UI.FormRow(L.T("Ordine della data"), UI.Picker(new[]
            {
                (DateOrder.Automatic, L.T("Automatico")), (DateOrder.DayMonthYear, L.T("Giorno, mese, anno")),
                (DateOrder.MonthDayYear, L.T("Mese, giorno, anno")), (DateOrder.YearMonthDay, L.T("Anno, mese, giorno")),
            }, options.DateOrder, value => Change(options with { DateOrder = value }), 220), 180),
            UI.Segmented(new[] { (AmountMode.Signed, L.T("Un importo con segno")), (AmountMode.Separate, L.T("Entrate e uscite separate")) },
                options.AmountMode, value => Change(options with { AmountMode = value })),
            options.AmountMode == AmountMode.Signed
                ? Column(L.T("Importo"), options.AmountColumn, index => options with { AmountColumn = index })
                : UI.VStack(12, Column(L.T("Entrate"), options.IncomeColumn, index => options with { IncomeColumn = index }),
                    Column(L.T("Uscite"), options.ExpenseColumn, index => options with { ExpenseColumn = index })),
            Column(L.T("Descrizione"), options.DescriptionColumn, index => options with { DescriptionColumn = index }),
            Column(L.T("Categoria"), options.CategoryColumn, index => options with { CategoryColumn = index }),
            model.ShowsAccounts ? UI.FormRow(L.T("Conto"), UI.AccountPicker(model.Ledger.Accounts, accountId, id => accountId = id), 180) : null!,
            model.CanTransfer ? UI.Check(L.T("Riconosci i giroconti con gli altri conti"), detectTransfers, value => detectTransfers = value) : null!);

        var read = Read();
        // Counts the rows that parse into a movement.
        var good = read.Count(row => row.Transaction is not null);
        // At most the first 100 rows are previewed. A row that cannot be read shows its line
        // number and the problem.
        var preview = read.Take(100).Select(row => (UIElement)(row.Transaction is { } item
            ? UI.HStack(12, UI.WithWidth(UI.Amount(Fmt.DateAbbreviated(item.Date)), 110),
                UI.Fill(UI.Text(item.Note)),
                UI.Amount(Fmt.CurrencySigned(item.SignedAmount), item.Kind == TransactionKind.Income ? "IncomeBrush" : "ExpenseBrush"))
            : UI.HStack(12, UI.WithWidth(UI.Caption(L.F("Riga %lld", row.Line)), 110), UI.Fill(UI.Error(row.Problem)))));
        // With 120 rows read and 115 good, the header reads 115 movements and 5 rows not read,
        // while the list shows only the first 100.
        var list = Parts.Block(Parts.SectionHeader(L.F("%lld movimenti da importare", good),
                read.Count > good ? L.F("%lld righe non lette", read.Count - good) : null),
            Parts.ListCard(preview));

        body.Content = UI.WithMaxWidth(new ScrollViewer
        {
            Content = UI.VStack(20, settings, list), MaxHeight = 620, Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }, 712);
    }

    private void Import()
    {
        // Re-reads the rows rather than reusing the preview, so the current options apply.
        var items = Read().Select(row => row.Transaction).OfType<Transaction>().ToList();
        // With nothing to import, the window stays open so the columns can be changed.
        if (items.Count == 0) { Dialogs.Message(this, L.T("Nessuna riga da importare: controlla le colonne scelte.")); return; }
        // The movements are first prepared for the chosen account, then imported with transfer
        // detection as set.
        var result = model.ImportTransactions(model.PrepareImport(items, accountId), detectTransfers);
        var message = L.F("Importati %lld movimenti.", result.Added);
        if (result.Transfers > 0) message += " " + L.F("%lld giroconti riconosciuti.", result.Transfers);
        if (result.Skipped > 0) message += " " + L.F("%lld righe scartate.", result.Skipped);
        // The window closes first, so the summary is shown over the owner.
        Close();
        Dialogs.Message(Owner, message);
    }
}
