/*
 * Checks ProfileList's validation and ProfileStore's layout. Names are trimmed and compared
 * case-insensitively, and a household drops its first name. Adding beyond the allowed count is
 * refused. A saved list loads back with each profile having its own folder for its ledger and
 * attachments.
 */
namespace LanraVia.Tests;

public class ProfileListTests
{
    [Fact]
    public void AddsUpToTheLimitAndRefusesDuplicatesAndMissingNames()
    {
        var list = new ProfileList();
        // The caller passes the limit as allowed, and each Add checks against the value it is
        // given.
        var added = list.Add(new ManagedProfile { FirstName = " Luca ", LastName = "Bianchi" }, allowed: 2);
        Assert.Equal("Luca Bianchi", added.DisplayName);
        // A household keeps no first name and is named after the family.
        var household = list.Add(new ManagedProfile { Kind = ProfileKind.Household, FirstName = "x", LastName = "Verdi" }, allowed: 3);
        Assert.Equal("", household.FirstName);

        // Two profiles already exist, so a limit of 2 refuses a third.
        Assert.Equal(ErrorCode.ProfileLimitReached, Assert.Throws<CoreException>(() => list.Add(new ManagedProfile { FirstName = "A", LastName = "B" }, 2)).Code);
        Assert.Equal(ErrorCode.ProfileDuplicate, Assert.Throws<CoreException>(() => list.Add(new ManagedProfile { FirstName = "LUCA", LastName = "bianchi" }, 5)).Code);
        Assert.Equal(ErrorCode.ProfileMissingFirstName, Assert.Throws<CoreException>(() => list.Add(new ManagedProfile { LastName = "Neri" }, 5)).Code);
        // With a limit of 1, Usable yields a single profile.
        Assert.Single(list.Usable(1));
    }

    [Fact]
    public void ProfilesAreSavedWithAFolderEach()
    {
        using var temp = new TempFolder();
        var store = new ProfileStore(temp.Path);
        var list = new ProfileList();
        var profile = list.Add(new ManagedProfile { Kind = ProfileKind.Household, LastName = "Verdi" }, 1);
        store.Save(list);

        var loaded = store.Load();
        Assert.Equal("Famiglia Verdi", Assert.Single(loaded.Profiles).DisplayName);
        // A null profile id and a real one map to different ledger files.
        Assert.NotEqual(store.LedgerStoreFor(null).FilePath, store.LedgerStoreFor(profile.Id).FilePath);
        // The profile's attachment folder lies under that profile's folder.
        Assert.StartsWith(store.FolderFor(profile.Id), store.AttachmentStoreFor(profile.Id).Folder);
    }
}
