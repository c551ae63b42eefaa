/*
 * Exercises HybridProvider through the static Membership API and the configured default provider.
 * Forms users live in the in-memory SQL store; the directory users alice, bob and carol come from
 * the LDAP store. Forms users persist for the whole run in the shared store, so each test creates
 * users under its own names to avoid DuplicateUserName. The user carol is created as a forms user
 * and also exists in the directory, which lets the tests check how results from both stores are
 * merged.
 */
using System;
using System.Linq;
using System.Web.Security;
using Catalyst.SharePoint.Authentication;
using Xunit;

public class ProviderTests
{
    private static HybridProvider Provider
    {
        get { return (HybridProvider)Membership.Provider; }
    }

    private static MembershipUser CreateFormsUser(string name)
    {
        MembershipCreateStatus status;
        // The password is the name plus #2026, which meets the minimum length of 6 and holds one
        // non-alphanumeric character. The answer to the question is always blue.
        MembershipUser user = Membership.CreateUser(name, name + "#2026", name + "@forms.test", "Colour?", "blue", true, out status);
        Assert.Equal(MembershipCreateStatus.Success, status);
        return user;
    }

    private static string[] Names(MembershipUserCollection users)
    {
        return users.Cast<MembershipUser>().Select(u => u.UserName).ToArray();
    }

    [Fact]
    public void SignInTriesFormsThenDirectory()
    {
        CreateFormsUser("frank");
        Assert.True(Membership.ValidateUser("frank", "frank#2026"));
        // The user alice exists only in the directory, so her sign-in is checked there after the
        // forms store doesn't know her.
        Assert.True(Membership.ValidateUser("alice", "Alice#2026"));
        Assert.False(Membership.ValidateUser("alice", "frank#2026"));
        // An empty password is refused without binding to the directory.
        Assert.False(Membership.ValidateUser("alice", string.Empty));
        Assert.False(Membership.ValidateUser("nobody", "Alice#2026"));
    }

    [Fact]
    public void LookUpInBothStores()
    {
        MembershipUser grace = CreateFormsUser("grace");
        Assert.Equal("grace@forms.test", Membership.GetUser("grace").Email);
        Assert.Equal("bob@catalyst.test", Membership.GetUser("bob").Email);
        Assert.Equal("grace", Membership.GetUserNameByEmail("grace@forms.test"));
        Assert.Equal("carol", Membership.GetUserNameByEmail("carol@catalyst.test"));
        Assert.Equal("grace", Membership.GetUser(grace.ProviderUserKey).UserName);
        // A directory user's key is a security identifier, so this lookup by key finds bob in the
        // directory rather than in the forms store.
        Assert.Equal("bob", Membership.GetUser(Membership.GetUser("bob").ProviderUserKey).UserName);
        Assert.Null(Membership.GetUser("nobody"));
        // A random Guid matches no key in either store, so null comes back.
        Assert.Null(Membership.GetUser(Guid.NewGuid()));
    }

    [Fact]
    public void FindAndListAcrossBothStores()
    {
        CreateFormsUser("anna");
        CreateFormsUser("carol");
        int total;
        MembershipUserCollection found = Provider.FindUsersByName("a%", 0, int.MaxValue, out total);
        // Forms matches come first and directory matches after: anna from the forms store, then
        // alice. The forms user carol doesn't start with a, so the total is 2.
        Assert.Equal(new[] { "anna", "alice" }, Names(found));
        Assert.Equal(2, total);
        Assert.Equal(new[] { "anna" }, Names(Provider.FindUsersByName("anna", 0, int.MaxValue, out total)));
        Assert.Equal(new[] { "carol" }, Names(Provider.FindUsersByEmail("c*@catalyst.test", 0, int.MaxValue, out total)));
        // The user carol exists in both stores yet is listed once, and the total of 1 counts her
        // only once.
        Assert.Equal(new[] { "carol" }, Names(Provider.FindUsersByName("carol", 0, int.MaxValue, out total)));
        Assert.Equal(1, total);
        Assert.Equal(new[] { "carol" }, Names(Provider.FindUsersByEmail("carol%", 0, int.MaxValue, out total)));

        MembershipUserCollection all = Provider.GetAllUsers(0, int.MaxValue, out total);
        string[] sql = Names(Provider.GetAllUsers(HybridProvider.ProviderType.SQL));
        string[] ad = Names(Provider.GetAllUsers(HybridProvider.ProviderType.AD));
        // The combined list is the forms names followed by the directory names not already among
        // them.
        Assert.Equal(sql.Concat(ad.Except(sql)), Names(all));
        Assert.Equal(all.Count, total);
        Assert.Equal(Names(all), Names(Provider.GetAllUsers(HybridProvider.ProviderType.SQLandAD)));
        Assert.Contains("anna", sql);
        // The directory holds exactly alice, bob and carol.
        Assert.Equal(new[] { "alice", "bob", "carol" }, ad);
    }

    [Fact]
    public void ManageFormsUsers()
    {
        Assert.True(Provider.RequiresQuestionAndAnswer && Provider.EnablePasswordReset && Provider.RequiresUniqueEmail);
        Assert.Equal(6, Provider.MinRequiredPasswordLength);
        CreateFormsUser("henry");
        MembershipCreateStatus status;
        // The user henry already exists, so the name check fails even though the email is new.
        Provider.CreateUser("henry", "henry#2026", "other@forms.test", "Colour?", "blue", true, null, out status);
        Assert.Equal(MembershipCreateStatus.DuplicateUserName, status);
        // The password short has five characters, one below the minimum of 6, and it also has no
        // non-alphanumeric character.
        Provider.CreateUser("henry2", "short", "henry2@forms.test", "Colour?", "blue", true, null, out status);
        Assert.Equal(MembershipCreateStatus.InvalidPassword, status);

        Assert.False(Provider.ChangePassword("henry", "wrong!", "henry#2027"));
        Assert.True(Provider.ChangePassword("henry", "henry#2026", "henry#2027"));
        Assert.Equal("henry#2027", Provider.GetPassword("henry", "blue"));
        // The stored answer is blue, so red makes the reset throw.
        Assert.Throws<MembershipPasswordException>(() => Provider.ResetPassword("henry", "red"));

        // Reaching MaxInvalidPasswordAttempts wrong tries locks the account. After that even the
        // right password fails until UnlockUser clears the lock.
        for (int i = 0; i < Provider.MaxInvalidPasswordAttempts; i++)
            Assert.False(Provider.ValidateUser("henry", "wrong!"));
        Assert.True(Membership.GetUser("henry").IsLockedOut);
        Assert.False(Provider.ValidateUser("henry", "henry#2027"));
        Assert.True(Provider.UnlockUser("henry"));
        Assert.True(Provider.ValidateUser("henry", "henry#2027"));

        Assert.True(Provider.DeleteUser("henry", true));
        Assert.Null(Membership.GetUser("henry"));
    }

    [Fact]
    public void TellsFormsUsersFromWindowsUsers()
    {
        CreateFormsUser("irene");
        // Forms users are recognized by the hybridprovider: prefix on their login name; a
        // DOMAIN\name login is treated as a Windows user.
        Assert.True(Provider.IsSQLUser("hybridprovider:irene"));
        Assert.False(Provider.IsSQLUser(Environment.UserDomainName + @"\alice"));
        Assert.Equal("alice", HybridProvider.GetDomainlessLoginName(Environment.UserDomainName + @"\alice"));
    }

    [Fact]
    public void CountsUsersOnline()
    {
        CreateFormsUser("jack");
        Assert.True(Membership.ValidateUser("jack", "jack#2026"));
        // Each forms account starts with its last activity set at creation, so every forms user
        // made during the run counts as online. The assertion expects the directory to add none.
        Assert.Equal(Provider.GetAllUsers(HybridProvider.ProviderType.SQL).Count, Provider.GetNumberOfUsersOnline());
    }
}
