/*
 * Exercises LedgerStore's round trip and its guards. A large sample ledger saved to a JSON file
 * must load back equal in every collection. A file declaring a newer format, or holding a
 * malformed entry, is refused. A save is skipped when another writer changed the file after this
 * store last read or wrote it. A save also deletes committed attachments that neither a saved
 * transaction nor a listed draft refers to. Each test works inside its own TempFolder and borrows
 * Now and the Expense builder from LedgerTests.
 */
using static LanraVia.Tests.LedgerTests;

namespace LanraVia.Tests;

public class LedgerStoreTests
{
    [Fact]
    public void SavedLedgerLoadsBackTheSame()
    {
        using var temp = new TempFolder();
        var store = new LedgerStore(Path.Combine(temp.Path, "movimenti.json"));
        // A large sample gives the round trip hundreds of entries to compare, not just a handful.
        var ledger = SampleData.Large(Now, count: 400, years: 2);
        store.Save(ledger);
        // A fresh store on the same path reads only from disk, so nothing the saving store holds
        // in memory can hide a loss.
        var loaded = new LedgerStore(store.FilePath).Load();

        // Loaded transactions come back sorted by date and then by id, so the expected list is
        // sorted the same way. Budgets are ordered by key on both sides, so only their content is
        // compared.
        Assert.Equal(ledger.Transactions.OrderBy(item => item.Date).ThenBy(item => item.Id), loaded.Transactions);
        Assert.Equal(ledger.Accounts, loaded.Accounts);
        Assert.Equal(ledger.CustomCategories, loaded.CustomCategories);
        Assert.Equal(ledger.Budgets.OrderBy(item => item.Key), loaded.Budgets.OrderBy(item => item.Key));
        Assert.Equal(ledger.RecurringRules, loaded.RecurringRules);
        Assert.Equal(ledger.SavingsGoals, loaded.SavingsGoals);
        Assert.Equal(ledger.Loans, loaded.Loans);
        Assert.Equal(ledger.Assets, loaded.Assets);
        Assert.Equal(ledger.SavedSearches, loaded.SavedSearches);
        Assert.Equal(ledger.SharedEntries, loaded.SharedEntries);
        // Encoding both ledgers and comparing the output also covers any field that the
        // per-collection checks above do not reach.
        Assert.Equal(LedgerStore.Encode(ledger), LedgerStore.Encode(loaded));

        // The demo data's generator takes the whole int range without wrapping to its minimum.
        var rng = new SplitMix64(2026);
        Assert.Contains(Enumerable.Range(0, 8).Select(_ => rng.Next(int.MinValue, int.MaxValue)), value => value != int.MinValue);
    }

    [Fact]
    public void NewerOrDamagedFilesAreNotRead()
    {
        using var temp = new TempFolder();
        // The declared version is one above FormatVersion, so Load reports NewerFormat instead of
        // reading the content.
        var newer = new LedgerStore(temp.File("nuovo.json", $"{{\"version\": {LedgerStore.FormatVersion + 1}, \"transactions\": []}}"));
        Assert.Equal(ErrorCode.NewerFormat, Assert.Throws<CoreException>(() => newer.Load()).Code);

        var damaged = new LedgerStore(temp.File("movimenti.json", "{\"version\": 7, \"transactions\": [1]}"));
        // A transactions array holding a bare number fails with FormatException, not with a
        // CoreException.
        Assert.Throws<FormatException>(() => damaged.Load());
        // MoveAsideDamagedFile returns where the unreadable file went. Afterwards Load on the
        // original path finds nothing and yields an empty ledger.
        var moved = damaged.MoveAsideDamagedFile(Now);
        Assert.True(File.Exists(moved));
        Assert.Empty(damaged.Load().Transactions);
        // With the damaged file moved aside, the next save writes a new one.
        Assert.True(damaged.SaveUnlessChangedElsewhere(new Ledger([Expense(1)]), [], null, Now));
    }

    [Fact]
    public void FileChangedElsewhereIsNotOverwritten()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "movimenti.json");
        var mine = new LedgerStore(path);
        // The store loads before its first save, so later saves have a known file state to compare
        // against; here the file does not exist yet.
        mine.Load();
        Assert.True(mine.SaveUnlessChangedElsewhere(new Ledger([Expense(1)]), [], null, Now));
        // Two saves in a row by the same store both succeed, because its own writes are not taken
        // as changes made elsewhere.
        Assert.True(mine.SaveUnlessChangedElsewhere(new Ledger([Expense(2)]), [], null, Now));

        // A second store on the same path writes the file without the first one knowing.
        new LedgerStore(path).Save(new Ledger([Expense(3)]));
        // After that outside write, the first store's save returns false and leaves the file
        // alone, so the single loaded transaction still has amount 3.
        Assert.False(mine.SaveUnlessChangedElsewhere(new Ledger([Expense(4)]), [], null, Now));
        Assert.Equal(3, Assert.Single(new LedgerStore(path).Load().Transactions).Amount);
    }

    [Fact]
    public void SavingRemovesTheAttachmentsNothingRefersTo()
    {
        using var temp = new TempFolder();
        var attachments = new AttachmentStore(Path.Combine(temp.Path, "Allegati"));
        var kept = attachments.ImportFile(temp.File("a.jpg", "a"), Now);
        var draft = attachments.ImportFile(temp.File("b.jpg", "b"), Now);
        var gone = attachments.ImportFile(temp.File("c.jpg", "c"), Now);
        // Committing all three makes them permanent, so only the cleanup done by the save can
        // remove one.
        foreach (var item in new[] { kept, draft, gone }) attachments.Commit(item.Id);

        var store = new LedgerStore(Path.Combine(temp.Path, "movimenti.json"));
        store.Load();
        // kept is referenced by the saved transaction and draft is passed as still in use, so only
        // gone has no reference and is deleted.
        Assert.True(store.SaveUnlessChangedElsewhere(new Ledger([Expense(1) with { Attachments = [kept] }]), [draft], attachments, Now));
        Assert.True(attachments.Exists(kept.Id));
        Assert.True(attachments.Exists(draft.Id));
        Assert.False(attachments.Exists(gone.Id));
    }
}
