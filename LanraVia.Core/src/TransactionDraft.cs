/*
 * Holds a transaction as editable text fields, built either blank for a new entry or from an
 * existing Transaction, and turns back into a Transaction only when the amount text parses to a
 * positive number. ToTransaction also normalizes the result: transfers become Expense in the
 * transfer category, shares are dropped for transfers and income, the note is trimmed, the date
 * goes through Cal.Midday, and the currency fields are kept only for a non-EUR currency.
 */
namespace LanraVia.Core;

/// <summary>Editable working copy of a transaction. Holds raw text so partial input
/// ("12,") can be edited without the field snapping back to zero.</summary>
public sealed record TransactionDraft
{
    private readonly System.Guid id;
    private readonly bool isNew;

    public TransactionDraft(System.DateTime date,
                            string categoryId,
                            TransactionKind kind = TransactionKind.Expense,
                            string accountId = Account.MainId)
    {
        // Each new draft gets a fresh Guid; with-expressions copy this private field, so every
        // edited copy of a draft keeps the same identity.
        this.id = System.Guid.NewGuid();
        this.isNew = true;
        this.Kind = kind;
        this.AmountText = "";
        this.Date = date;
        this.CategoryId = categoryId;
        this.Note = "";
        this.Attachments = System.Array.Empty<Attachment>();
        this.AccountId = accountId;
        this.TransferToAccountId = null;
        this.Shares = System.Array.Empty<PersonShare>();
        this.Currency = null;
        this.OriginalAmountText = "";
    }

    public TransactionDraft(Transaction transaction)
    {
        this.id = transaction.Id;
        this.isNew = false;
        this.Kind = transaction.Kind;
        this.AmountText = Fmt.Editable(transaction.Amount, 2, 2);
        this.Date = transaction.Date;
        this.CategoryId = transaction.CategoryId;
        this.Note = transaction.Note;
        this.Attachments = transaction.Attachments;
        this.AccountId = transaction.AccountId;
        // RecurringRuleId has no init accessor, so only this constructor sets it; drafts from the
        // other constructor always have null.
        this.RecurringRuleId = transaction.RecurringRuleId;
        this.TransferToAccountId = transaction.TransferToAccountId;
        this.Shares = transaction.Shares;
        this.Currency = transaction.Currency;
        this.OriginalAmountText = transaction.OriginalAmount is decimal oa
            ? Fmt.Editable(oa, 2, 2)
            : "";
    }

    public System.Guid Id => this.id;

    public bool IsNew => this.isNew;

    public TransactionKind Kind { get; init; }

    public string AmountText { get; init; }

    public System.DateTime Date { get; init; }

    public string CategoryId { get; init; }

    public string Note { get; init; }

    public System.Collections.Generic.IReadOnlyList<Attachment> Attachments { get; init; }

    public string AccountId { get; init; }

    public System.Guid? RecurringRuleId { get; }

    public string? TransferToAccountId { get; init; }

    public System.Collections.Generic.IReadOnlyList<PersonShare> Shares { get; init; }

    public string? Currency { get; init; }

    public string OriginalAmountText { get; init; }

    public bool IsTransfer => this.TransferToAccountId is not null;

    /// <summary>
    /// Text that parses but is not positive, such as "0" or "-5", still yields null, the same as
    /// unparseable text.
    /// </summary>
    public decimal? Amount => AmountParser.Parse(this.AmountText) is decimal value && value > 0 ? value : null;

    public Transaction? ToTransaction()
    {
        // An invalid amount produces no transaction rather than a record with a zero amount.
        if (this.Amount is not decimal amount)
        {
            return null;
        }

        // A null currency or "EUR" counts as not foreign, and then both Currency and
        // OriginalAmount are cleared; "USD" keeps both, with OriginalAmount parsed from
        // OriginalAmountText.
        bool foreign = this.Currency is not null && this.Currency != "EUR";
        // For a transfer the draft's Kind and CategoryId are ignored and Expense with TransferId
        // is stored instead.
        return new Transaction
        {
            Id = this.Id,
            Kind = this.IsTransfer ? TransactionKind.Expense : this.Kind,
            Amount = amount,
            Date = Cal.Midday(this.Date),
            CategoryId = this.IsTransfer ? TransactionCategory.TransferId : this.CategoryId,
            Note = this.Note.Trim(),
            Attachments = this.Attachments,
            AccountId = this.AccountId,
            RecurringRuleId = this.RecurringRuleId,
            TransferToAccountId = this.TransferToAccountId,
            Shares = this.IsTransfer || this.Kind == TransactionKind.Income
                ? System.Array.Empty<PersonShare>()
                : this.Shares,
            Currency = foreign ? this.Currency : null,
            OriginalAmount = foreign ? AmountParser.Parse(this.OriginalAmountText) : null,
        };
    }
}
