using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>Lo stato dell’app è un file «movimenti.json».</summary>
public sealed class LedgerStore
{
    /// <summary>
    /// Versione del formato scritta da questa app; i file con una versione più recente non si aprono.
    /// </summary>
    public const int FormatVersion = 7;

    public LedgerStore(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    /// <summary>
    /// La cartella dati dell’app, dentro la cartella locale dei dati applicativi dell’utente.
    /// </summary>
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraVia");

    public static string DefaultFilePath => Path.Combine(DefaultRoot, "movimenti.json");

    /// <summary>The fingerprint of the file as this store last read or wrote it; null when there was no file.</summary>
    private string? seen;

    public Ledger Load()
    {
        // The file is read once, so what is decoded and what is remembered are the same bytes.
        var data = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        seen = data is null ? null : Fingerprint(data);
        // A missing file gives an empty ledger, so the first run needs no setup.
        return data is not null ? Decode(data) : new Ledger(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
    }

    public void Save(Ledger ledger)
    {
        var data = Encode(ledger);
        FileUtil.WriteAtomic(FilePath, data);
        seen = Fingerprint(data);
    }

    /// <summary>
    /// Saves unless the file changed on disk since this store last read or wrote it: then it
    /// returns false and leaves the file alone. After a save, the attachments that neither the
    /// ledger nor <paramref name="unsaved"/> refer to are removed from <paramref name="reconcileWith"/>.
    /// </summary>
    public bool SaveUnlessChangedElsewhere(Ledger ledger, IReadOnlyList<Attachment> unsaved, AttachmentStore? reconcileWith, DateTime now)
    {
        var current = File.Exists(FilePath) ? Fingerprint(File.ReadAllBytes(FilePath)) : null;
        if (current != seen) return false;
        Save(ledger);
        reconcileWith?.RemoveOrphans(ledger.Transactions.SelectMany(item => item.Attachments).Concat(unsaved), now);
        return true;
    }

    private static string Fingerprint(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));

    // ---- JSON ----

    public static byte[] Encode(Ledger ledger)
    {
        // Sorting by date, then by id, gives a stable order, so saving the same ledger twice
        // writes the same bytes.
        var transactions = ledger.Transactions.OrderBy(static item => item.Date).ThenBy(static item => item.Id).ToArray();
        var budgets = new JsonObject();
        foreach (var (category, amount) in ledger.Budgets.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
            budgets[category] = J.Amount(amount);

        // The "transactions" entry is an empty placeholder that only fixes its place among the
        // keys; the loop below writes the real array in that spot.
        var root = J.Obj(
            ("version", J.Int(FormatVersion)),
            ("transactions", new JsonArray()),
            ("customCategories", J.Arr(ledger.CustomCategories, static item => item.ToJson())),
            ("budgets", budgets),
            ("accounts", J.Arr(ledger.Accounts, static item => item.ToJson())),
            ("recurringRules", J.Arr(ledger.RecurringRules, static item => item.ToJson())),
            ("categoryRules", J.Arr(ledger.CategoryRules, static item => item.ToJson())),
            ("unemploymentPeriods", J.Arr(ledger.UnemploymentPeriods, static item => item.ToJson())),
            ("savedSearches", J.Arr(ledger.SavedSearches, static item => item.ToJson())),
            ("savingsGoals", J.Arr(ledger.SavingsGoals, static item => item.ToJson())),
            ("loans", J.Arr(ledger.Loans, static item => item.ToJson())),
            ("assets", J.Arr(ledger.Assets, static item => item.ToJson())),
            ("ignoredSubscriptions", J.Arr(ledger.IgnoredSubscriptions.Order(StringComparer.Ordinal), J.Str)),
            ("dismissedAlerts", J.Arr(ledger.DismissedAlerts.Order(StringComparer.Ordinal), J.Str)),
            ("people", J.Arr(ledger.People, static item => item.ToJson())),
            ("sharedEntries", J.Arr(ledger.SharedEntries, static item => item.ToJson())));

        // This is only a starting capacity guess of about 400 bytes per transaction; the buffer
        // still grows past it if needed.
        var output = new ArrayBufferWriter<byte>(65536 + ledger.Transactions.Count * 400);
        using (var writer = new Utf8JsonWriter(output, J.PrettyWriter))
        {
            writer.WriteStartObject();
            foreach (var (key, value) in root)
            {
                writer.WritePropertyName(key);
                // Transactions go straight to the writer, so no node tree is built for them.
                if (key == "transactions")
                {
                    writer.WriteStartArray();
                    foreach (var transaction in transactions) transaction.Write(writer);
                    writer.WriteEndArray();
                }
                else
                {
                    value!.WriteTo(writer, J.Pretty);
                }
            }
            writer.WriteEndObject();
        }

        return output.WrittenSpan.ToArray();
    }

    public static Ledger Decode(byte[] data)
    {
        JsonElement root;
        try
        {
            // Reading the transactions straight from the JsonElement avoids building
            // a JsonNode tree for every one of them before Transaction.Read.
            root = JsonElement.Parse(data);
        }
        catch (JsonException e)
        {
            throw new FormatException("Il file dei movimenti non è JSON valido", e);
        }
        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("Il file dei movimenti non è un oggetto JSON");
        var sections = JsonObject.Create(root)!;

        // A missing or non-integer version counts as a damaged file, not as an old one.
        var version = J.GetInt(sections, "version") ?? throw new FormatException("Manca «version»");
        // A version above FormatVersion is rejected, while any lower version is read with the same
        // rules.
        if (version > FormatVersion) throw CoreException.Of(ErrorCode.NewerFormat, version);
        // Only "transactions" is required; every other section may be missing.
        if (sections["transactions"] is not JsonArray) throw new FormatException("Manca «transactions»");

        var budgets = new Dictionary<string, decimal>();
        // Budgets whose value is not a string, or that Dec.Parse rejects, are skipped without an
        // error.
        if (sections["budgets"] is JsonObject budgetsJson)
        {
            foreach (var (key, node) in budgetsJson)
                if (node is JsonValue value && value.TryGetValue(out string? text) && Dec.Parse(text!) is { } amount) budgets[key] = amount;
        }

        // The transactions are read from the JsonElement, and the other sections from its node
        // copy.
        return new Ledger(
            transactions: ReadTransactions(root.GetProperty("transactions")),
            customCategories: J.GetList(sections, "customCategories", TransactionCategory.FromJson),
            budgets: budgets,
            accounts: J.GetList(sections, "accounts", Account.FromJson),
            recurringRules: J.GetList(sections, "recurringRules", RecurringRule.FromJson),
            categoryRules: J.GetList(sections, "categoryRules", CategoryRule.FromJson),
            unemploymentPeriods: J.GetList(sections, "unemploymentPeriods", UnemploymentPeriod.FromJson),
            savedSearches: J.GetList(sections, "savedSearches", SavedSearch.FromJson),
            savingsGoals: J.GetList(sections, "savingsGoals", SavingsGoal.FromJson),
            loans: J.GetList(sections, "loans", Loan.FromJson),
            assets: J.GetList(sections, "assets", Asset.FromJson),
            ignoredSubscriptions: J.GetStrings(sections, "ignoredSubscriptions"),
            dismissedAlerts: J.GetStrings(sections, "dismissedAlerts"),
            people: J.GetList(sections, "people", Person.FromJson),
            sharedEntries: J.GetList(sections, "sharedEntries", SharedEntry.FromJson));
    }

    private static List<Transaction> ReadTransactions(JsonElement array)
    {
        var result = new List<Transaction>(array.GetArrayLength());
        foreach (var item in array.EnumerateArray())
        {
            // One non-object entry fails the whole file instead of being skipped.
            if (item.ValueKind != JsonValueKind.Object) throw new FormatException("transactions: oggetto atteso");
            // Transaction.Read is tried first; when it returns null, the slower node-based
            // FromJson reads the entry instead.
            result.Add(Transaction.Read(item) ?? Transaction.FromJson(JsonObject.Create(item)!));
        }
        return result;
    }

    /// <summary>
    /// Sposta il file illeggibile da parte, nella stessa cartella, e restituisce il nuovo percorso.
    /// </summary>
    public string MoveAsideDamagedFile(DateTime? now = null)
    {
        // The name uses Unix seconds, so two moves in the same second produce the same
        // destination, and File.Move then throws.
        var stamp = (long)Cal.ToUnixSeconds(now ?? Cal.Now);
        var destination = Path.Combine(Path.GetDirectoryName(FilePath)!, $"movimenti-danneggiato-{stamp}.json");
        // The damaged file is moved, not copied, so the next Load finds no file and starts empty.
        File.Move(FilePath, destination);
        seen = null;
        return destination;
    }
}
