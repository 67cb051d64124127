namespace LanraVia.Tests;

public class ProfileListTests
{
    [Fact]
    public void AddsUpToTheLimitAndRefusesDuplicatesAndMissingNames()
    {
        var list = new ProfileList();
        var added = list.Add(new ManagedProfile { FirstName = " Luca ", LastName = "Bianchi" }, allowed: 2);
        Assert.Equal("Luca Bianchi", added.DisplayName);
        // A household keeps no first name and is named after the family.
        var household = list.Add(new ManagedProfile { Kind = ProfileKind.Household, FirstName = "x", LastName = "Verdi" }, allowed: 3);
        Assert.Equal("", household.FirstName);

        Assert.Equal(ErrorCode.ProfileLimitReached, Assert.Throws<CoreException>(() => list.Add(new ManagedProfile { FirstName = "A", LastName = "B" }, 2)).Code);
        Assert.Equal(ErrorCode.ProfileDuplicate, Assert.Throws<CoreException>(() => list.Add(new ManagedProfile { FirstName = "LUCA", LastName = "bianchi" }, 5)).Code);
        Assert.Equal(ErrorCode.ProfileMissingFirstName, Assert.Throws<CoreException>(() => list.Add(new ManagedProfile { LastName = "Neri" }, 5)).Code);
        Assert.Single(list.Usable(1));
    }
}
