/*
 * Tests file-backed storage. BackupStore copies the ledger file and attachment folder, lists the
 * copies per profile, keeps only the newest Kept and restores over current data. AttachmentStore
 * keeps imports pending until they are committed and removes orphans. Transaction has two JSON
 * read paths, the streaming Read and the node-based FromJson, and they must agree. SettingsStore
 * persists typed values and treats an unreadable file as empty.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanraVia.Tests;

public class StorageTests
{
    static readonly DateTime Now = new(2026, 6, 15, 12, 0, 0);

    [Fact]
    public void BackupsAreListedPerProfileAndRestored()
    {
        using var temp = new TempFolder();
        var data = temp.File("movimenti.json", "prima");
        var attachments = Directory.CreateDirectory(Path.Combine(temp.Path, "Allegati")).FullName;
        File.WriteAllText(Path.Combine(attachments, "a.jpg"), "foto");
        var store = new BackupStore(Path.Combine(temp.Path, "Backup"));
        var profile = new ManagedProfile { FirstName = "Luca", LastName = "Bianchi" };

        // With no backup yet, one is needed. The checks below show the interval of 86400 acting as
        // one day: two hours after a backup none is needed, and a day after one is.
        Assert.True(store.NeedsBackup(Now, 86400, null));
        store.MakeBackup(data, attachments, Now, null);
        // This backup belongs to a profile, so listing with a null owner ignores it.
        store.MakeBackup(data, null, Now.AddHours(1), new BackupOwner(profile));
        Assert.False(store.NeedsBackup(Now.AddHours(2), 86400, null));
        Assert.True(store.NeedsBackup(Now.AddDays(1), 86400, null));

        // Only the last copies are kept.
        for (var day = 1; day <= BackupStore.Kept; day++) store.MakeBackup(data, null, Now.AddDays(-day), null);
        // Kept older copies are added, so the oldest one is dropped. The copy at Now is the newest
        // and stays first.
        Assert.Equal(BackupStore.Kept, store.List(null).Count);
        var mine = store.List(null)[0];
        // ProfileName is null for backups that have no owner.
        Assert.Equal((Now, (string?)null), (mine.Date, mine.ProfileName));
        Assert.Equal("Luca Bianchi", Assert.Single(store.List(profile.Id)).ProfileName);

        File.WriteAllText(data, "dopo");
        File.Delete(Path.Combine(attachments, "a.jpg"));
        File.WriteAllText(Path.Combine(attachments, "b.jpg"), "altra");
        // Restore replaces the data file and the whole attachment folder, so b.jpg disappears and
        // a.jpg returns.
        store.Restore(mine, data, attachments);
        Assert.Equal("prima", File.ReadAllText(data));
        Assert.Equal(["a.jpg"], Directory.GetFiles(attachments).Select(Path.GetFileName));

        // The safety copy taken before a restore does not push out the copy being restored.
        var oldest = store.List(null)[^1];
        // This backup brings the list to its limit just before the oldest copy is restored.
        store.MakeBackup(data, attachments, Now.AddHours(3), null);
        store.Restore(oldest, data, attachments);
        Assert.Equal(BackupStore.Kept, store.List(null).Count);
    }

    [Fact]
    public void AttachmentsWaitUntilCommittedAndOrphansAreRemoved()
    {
        using var temp = new TempFolder();
        var store = new AttachmentStore(Path.Combine(temp.Path, "Allegati"));
        // Imported files start pending: Exists is false until Commit, although PathFor already
        // finds them.
        var kept = store.ImportFile(temp.File("Scontrino.JPG", "1"), Now.AddDays(-3));
        var dropped = store.ImportFile(temp.File("vecchio.pdf", "2"), Now.AddDays(-3));
        var fresh = store.ImportFile(temp.File("nuovo.pdf", "3"), Now);
        // The original file name keeps its case, and Size is the byte length of the one-character
        // content.
        Assert.Equal(("Scontrino.JPG", 1L), (kept.FileName, kept.Size));
        Assert.False(store.Exists(kept.Id));
        Assert.NotNull(store.PathFor(kept));

        store.Commit(kept.Id);
        Assert.True(store.Exists(kept.Id));
        // Only kept is listed as referenced. dropped is pending and three days old, so it is
        // removed.
        store.RemoveOrphans([kept], Now);
        Assert.NotNull(store.PathFor(kept));
        Assert.Null(store.PathFor(dropped));
        // A pending file younger than a day may belong to a draft still open.
        Assert.NotNull(store.PathFor(fresh));

        // Importing a folder path is refused.
        Assert.Equal(ErrorCode.AttachmentNotAFile, Assert.Throws<CoreException>(() => store.ImportFile(temp.Path, Now)).Code);
    }

    [Fact]
    public void TransactionReadsBackTheSameFromEitherForm()
    {
        var transaction = new Transaction
        {
            Kind = TransactionKind.Expense, Amount = 10.5m, Date = new DateTime(2026, 2, 3, 12, 0, 0), CategoryId = "svago",
            Note = "Cinema", AccountId = "conto-1", TransferToAccountId = null, Currency = "USD", OriginalAmount = 11.3m,
            RecurringRuleId = Guid.NewGuid(),
        };
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        // Write emits the transaction as JSON into the buffer. The writer is disposed before
        // parsing so its output is flushed.
        using (var writer = new Utf8JsonWriter(buffer)) transaction.Write(writer);
        var element = JsonDocument.Parse(buffer.WrittenMemory).RootElement;

        // Read on the element, FromJson on a node built from it, and FromJson on ToJson's own text
        // all return an equal transaction.
        Assert.Equal(transaction, Transaction.Read(element));
        Assert.Equal(transaction, Transaction.FromJson(JsonObject.Create(element)!));
        Assert.Equal(transaction, Transaction.FromJson((JsonObject)JsonNode.Parse(transaction.ToJson().ToJsonString())!));

        // Entries with attachments are left to FromJson, which keeps them.
        var withFile = transaction with { Attachments = [new Attachment(Guid.NewGuid(), "a.jpg", "a.jpg", 3, transaction.Date)] };
        buffer.Clear();
        using (var writer = new Utf8JsonWriter(buffer)) withFile.Write(writer);
        element = JsonDocument.Parse(buffer.WrittenMemory).RootElement;
        // Read returns null for an entry that carries attachments.
        Assert.Null(Transaction.Read(element));
        Assert.Equal(withFile, Transaction.FromJson(JsonObject.Create(element)!));
    }

    [Fact]
    public void TransactionWithoutRequiredFieldsIsRefused()
    {
        // FromJson refuses the entry without amount. With amount set back as the string "1" and
        // kind set to a value that is not a TransactionKind, the entry is refused again.
        var json = new Transaction { Amount = 1, CategoryId = "spesa" }.ToJson();
        json.Remove("amount");
        Assert.Throws<FormatException>(() => Transaction.FromJson(json));
        json["amount"] = "1";
        json["kind"] = "regalo";
        Assert.Throws<FormatException>(() => Transaction.FromJson(json));
    }

    [Fact]
    public void SettingsAreKeptInTheirFileAndADamagedFileReadsAsEmpty()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "impostazioni.json");
        var settings = new SettingsStore(path);
        settings.Set(SettingsStore.ShowsTrayIcon, false);
        settings.Set(SettingsStore.Language, "en");
        settings.Set(SettingsStore.Theme, "dark");
        // Setting null removes the value, so Theme reads back as null.
        settings.Set(SettingsStore.Theme, (string?)null);

        var again = new SettingsStore(path);
        Assert.Equal((false, "en", (string?)null), (again.GetBool(SettingsStore.ShowsTrayIcon), again.GetString(SettingsStore.Language), again.GetString(SettingsStore.Theme)));
        // GetInt on a stored string returns null instead of converting it.
        Assert.Null(again.GetInt(SettingsStore.Language));

        // Unparsable content makes a new store start empty instead of throwing.
        File.WriteAllText(path, "{ rotto");
        Assert.Null(new SettingsStore(path).GetString(SettingsStore.Language));
    }
}
