using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// An expense or income transaction.
/// </summary>
public sealed record Transaction
{
    /// <summary>Create one, generating a fresh id when none is supplied.</summary>
    public Transaction()
    {
        // Each construction draws a new Guid; FromJson and Read overwrite it with the stored id
        // through the initializer.
        Id = Guid.NewGuid();
        CategoryId = "";
        Note = "";
        Attachments = [];
        // This matches the fallback FromJson and Read use when the "account" key is missing.
        AccountId = Account.MainId;
        Shares = [];
    }

    /// <summary>The transaction id.</summary>
    public Guid Id { get; init; }

    /// <summary>Whether it is an expense or income.</summary>
    public TransactionKind Kind { get; init; }

    /// <summary>The amount, always a positive number. The direction is given by <see cref="Kind"/>.</summary>
    public decimal Amount { get; init; }

    /// <summary>The transaction date.</summary>
    public DateTime Date { get; init; }

    /// <summary>The category id, matching a <see cref="TransactionCategory"/> or the transfer sentinel.</summary>
    public string CategoryId { get; init; }

    /// <summary>A free-form note, possibly empty.</summary>
    public string Note { get; init; }

    /// <summary>The photo attachments linked to this transaction.</summary>
    public IReadOnlyList<Attachment> Attachments { get; init; }

    /// <summary>The account the transaction belongs to. For a transfer, the source account.</summary>
    public string AccountId { get; init; }

    /// <summary>The id of the recurring rule that generated this transaction, or null if entered manually.</summary>
    public Guid? RecurringRuleId { get; init; }

    /// <summary>The destination account id when this is a transfer between two accounts, otherwise null.</summary>
    public string TransferToAccountId { get; init; }

    /// <summary>Expense split shares; empty when not split between people.</summary>
    public IReadOnlyList<PersonShare> Shares { get; init; }

    /// <summary>ISO 4217 currency code if captured in a non-default currency, otherwise null.</summary>
    public string Currency { get; init; }

    /// <summary>Amount in the captured <see cref="Currency"/>, set alongside <see cref="Amount"/> only when a rate was applied.</summary>
    public decimal? OriginalAmount { get; init; }

    /// <summary>Whether this is a transfer between accounts rather than a real expense or income.</summary>
    public bool IsTransfer => TransferToAccountId != null;

    /// <summary>Whether this transaction counts towards totals and statistics. Transfers don't.</summary>
    public bool CountsInTotals => !IsTransfer;

    /// <summary>The amount with sign: negative for expenses, positive for income.</summary>
    public decimal SignedAmount => Kind == TransactionKind.Expense ? -Amount : Amount;

    /// <summary>Value equality, comparing attachments and shares element by element.</summary>
    public bool Equals(Transaction? other) =>
        other is not null && Id == other.Id && Kind == other.Kind && Amount == other.Amount && Date == other.Date
        && CategoryId == other.CategoryId && Note == other.Note && Seq.Eq(Attachments, other.Attachments)
        && AccountId == other.AccountId && RecurringRuleId == other.RecurringRuleId
        && TransferToAccountId == other.TransferToAccountId && Seq.Eq(Shares, other.Shares)
        && Currency == other.Currency && OriginalAmount == other.OriginalAmount;

    /// <summary>Hash over the scalar fields.</summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Kind, Amount, Date, CategoryId, Note, AccountId);

    /// <summary>Serialise to a transactions archive entry.</summary>
    public JsonObject ToJson()
    {
        // The shares key is given a null value when the list is empty, the same way as the other
        // optional fields.
        return J.Obj(
            ("id", J.Id(Id)),
            ("kind", J.Str(TransactionKinds.ToText(Kind))),
            ("amount", J.Amount(Amount)),
            ("date", J.Date(Date)),
            ("category", J.Str(CategoryId)),
            ("note", J.Str(Note)),
            ("attachments", J.Arr(Attachments, item => item.ToJson())),
            ("account", J.Str(AccountId)),
            ("recurring", J.OptId(RecurringRuleId)),
            ("transferTo", J.OptStr(TransferToAccountId)),
            ("shares", Shares.Count > 0 ? J.Arr(Shares, share => share.ToJson()) : null),
            ("currency", J.OptStr(Currency)),
            ("originalAmount", J.OptAmount(OriginalAmount)));
    }

    /// <summary>Parse a transaction from its archive entry.</summary>
    public static Transaction FromJson(JsonObject json)
    {
        // Note and AccountId get the constructor's defaults again when their keys are missing, so
        // an entry read back matches one built in code.
        return new()
        {
            Id = J.ReqId(json, "id"),
            Kind = TransactionKinds.Parse(J.ReqStr(json, "kind")),
            Amount = J.ReqAmount(json, "amount"),
            Date = J.ReqDate(json, "date"),
            CategoryId = J.ReqStr(json, "category"),
            Note = J.GetStr(json, "note") ?? "",
            Attachments = J.GetList(json, "attachments", Attachment.FromJson),
            AccountId = J.GetStr(json, "account") ?? Account.MainId,
            RecurringRuleId = J.GetId(json, "recurring"),
            TransferToAccountId = J.GetStr(json, "transferTo"),
            Shares = J.GetList(json, "shares", PersonShare.FromJson),
            Currency = J.GetStr(json, "currency"),
            OriginalAmount = J.GetAmount(json, "originalAmount")
        };
    }

    /// <summary>
    /// Read a transaction straight from a parsed document. Null for a duplicate key, a
    /// missing or malformed required field, an unknown kind, or non-empty attachments or
    /// shares, which this reader does not handle.
    /// </summary>
    internal static Transaction? Read(JsonElement json)
    {
        static bool IsFilledArray(JsonElement element) =>
            element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0;

        // Every slot starts as a default JsonElement, whose ValueKind is Undefined, so a key that
        // never appears reads as absent in Text and is not a filled array in IsFilledArray.
        JsonElement id = default, kind = default, amount = default, date = default, category = default;
        JsonElement note = default, attachments = default, account = default, recurring = default;
        JsonElement transferTo = default, shares = default, currency = default, originalAmount = default;

        // One bit per known key, thirteen in all, so a repeated key is spotted without a set;
        // unknown keys go into a set built only when the first one turns up.
        int seen = 0;
        HashSet<string>? extra = null;
        foreach (JsonProperty property in json.EnumerateObject())
        {
            JsonElement value = property.Value;
            bool accepted;
            if (property.NameEquals("id"u8)) accepted = Slot(ref seen, bit: 1 << 0, ref id, value);
            else if (property.NameEquals("kind"u8)) accepted = Slot(ref seen, bit: 1 << 1, ref kind, value);
            else if (property.NameEquals("amount"u8)) accepted = Slot(ref seen, bit: 1 << 2, ref amount, value);
            else if (property.NameEquals("date"u8)) accepted = Slot(ref seen, bit: 1 << 3, ref date, value);
            else if (property.NameEquals("category"u8)) accepted = Slot(ref seen, bit: 1 << 4, ref category, value);
            else if (property.NameEquals("note"u8)) accepted = Slot(ref seen, bit: 1 << 5, ref note, value);
            else if (property.NameEquals("attachments"u8)) accepted = Slot(ref seen, bit: 1 << 6, ref attachments, value);
            else if (property.NameEquals("account"u8)) accepted = Slot(ref seen, bit: 1 << 7, ref account, value);
            else if (property.NameEquals("recurring"u8)) accepted = Slot(ref seen, bit: 1 << 8, ref recurring, value);
            else if (property.NameEquals("transferTo"u8)) accepted = Slot(ref seen, bit: 1 << 9, ref transferTo, value);
            else if (property.NameEquals("shares"u8)) accepted = Slot(ref seen, bit: 1 << 10, ref shares, value);
            else if (property.NameEquals("currency"u8)) accepted = Slot(ref seen, bit: 1 << 11, ref currency, value);
            else if (property.NameEquals("originalAmount"u8)) accepted = Slot(ref seen, bit: 1 << 12, ref originalAmount, value);
            else accepted = (extra ??= new HashSet<string>(StringComparer.Ordinal)).Add(property.Name);
            // A duplicate key, known or unknown, rejects the whole entry instead of letting the
            // last value win.
            if (!accepted) return null;
        }

        // This reader fills Attachments and Shares with empty lists, so an entry that has any
        // would lose data; returning null leaves such an entry to another reader.
        if (IsFilledArray(attachments) || IsFilledArray(shares)) return null;

        // Only a string that parses as a Guid is accepted; a missing or numeric id rejects the
        // entry.
        if (Text(id) is not { } idText || !Guid.TryParse(idText, out Guid transactionId)) return null;

        TransactionKind transactionKind;
        // Only the exact lowercase texts are taken, so "Expense" or any other kind is rejected
        // here.
        if (kind.ValueKind == JsonValueKind.String && kind.ValueEquals("expense"u8)) transactionKind = TransactionKind.Expense;
        else if (kind.ValueKind == JsonValueKind.String && kind.ValueEquals("income"u8)) transactionKind = TransactionKind.Income;
        else return null;
        // An amount given as a JSON number rather than a string reads as absent through Text and
        // rejects the entry.
        if (Dec.Parse(Text(amount)) is not { } transactionAmount) return null;
        if (Cal.FromIso(Text(date)) is not { } transactionDate) return null;
        if (Text(category) is not { } categoryId) return null;

        // Optional fields fall back the same way FromJson does: an empty note, the "principale"
        // account, and null for the rest, while a recurring id that is not a Guid becomes null
        // without rejecting the entry.
        return new Transaction
        {
            Id = transactionId,
            Kind = transactionKind,
            Amount = transactionAmount,
            Date = transactionDate,
            CategoryId = categoryId,
            Note = Text(note) ?? "",
            Attachments = [],
            AccountId = Text(account) ?? Account.MainId,
            RecurringRuleId = Text(recurring) is { } recurringText && Guid.TryParse(recurringText, out Guid recurringId) ? recurringId : null,
            TransferToAccountId = Text(transferTo),
            Shares = [],
            Currency = Text(currency),
            OriginalAmount = Dec.Parse(Text(originalAmount))
        };

        // String values only; any other kind of value reads as absent.
        static string? Text(JsonElement element) =>
            element.ValueKind != JsonValueKind.String ? null : element.GetString();

        // Stores the value in its slot unless the key was already seen.
        static bool Slot(ref int seen, int bit, ref JsonElement slot, JsonElement value)
        {
            if ((seen & bit) != 0) return false;
            seen |= bit;
            slot = value;
            return true;
        }
    }

    /// <summary>
    /// Write this transaction straight to a document writer, leaving out null values.
    /// </summary>
    internal void Write(Utf8JsonWriter writer)
    {
        // Keys are written in ordinal order and null strings are left out, so only keys that carry
        // a value appear.
        writer.WriteStartObject();
        WriteString("account", AccountId);
        WriteString("amount", Dec.ToText(Amount));
        // Attachments are always written, even when empty, while shares are written only when
        // there is at least one; FromJson and Read accept either shape.
        writer.WriteStartArray("attachments");
        foreach (Attachment item in Attachments)
            item.ToJson().WriteTo(writer, J.Pretty);
        writer.WriteEndArray();
        WriteString("category", CategoryId);
        WriteString("currency", Currency);
        WriteString("date", Cal.ToIso(Date));
        WriteString("id", J.GuidText(Id));
        WriteString("kind", TransactionKinds.ToText(Kind));
        WriteString("note", Note);
        if (OriginalAmount is { } originalAmount)
            WriteString("originalAmount", Dec.ToText(originalAmount));
        if (RecurringRuleId is { } recurringRuleId)
            WriteString("recurring", J.GuidText(recurringRuleId));
        if (Shares.Count > 0)
        {
            writer.WriteStartArray("shares");
            foreach (PersonShare share in Shares)
                share.ToJson().WriteTo(writer, J.Pretty);
            writer.WriteEndArray();
        }
        // A null TransferToAccountId writes no key, so the entry reads back as a non-transfer.
        WriteString("transferTo", TransferToAccountId);
        writer.WriteEndObject();

        void WriteString(string key, string? value)
        {
            if (value != null)
                writer.WriteString(key, value);
        }
    }
}
