// Stand-in for Active Directory's membership provider: Mono's ActiveDirectoryMembershipProvider is an
// unimplemented stub. In the global namespace, so HybridProvider's `new ActiveDirectoryMembershipProvider()`
// binds to it. It searches the directory that the connection string names (stubs/ldap) without binding,
// and binds as a user's DN only to check its password: Mono's client can't bind as DOMAIN\user.
// As in Active Directory, a user's key is its security identifier and the online count is not supported.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Web.Security;

public class ActiveDirectoryMembershipProvider : System.Web.Security.ActiveDirectoryMembershipProvider
{
    private string providerName, connectionString, usernameAttribute;

    /// <summary>
    /// Reads only the connection string and the username attribute and does not call
    /// base.Initialize, so no other setting is read or checked. System.Web's provider reads and
    /// validates its whole configuration.
    /// </summary>
    public override void Initialize(string name, NameValueCollection config)
    {
        this.providerName = name;
        this.connectionString = ConfigurationManager.ConnectionStrings[config["connectionStringName"]].ConnectionString;
        this.usernameAttribute = config["attributeMapUsername"];
    }

    private static string Escape(string value, bool wildcards)
    {
        value = value.Replace("\\", "\\5c").Replace("(", "\\28").Replace(")", "\\29");
        return wildcards ? value.Replace("%", "*") : value.Replace("*", "\\2a");
    }

    private SearchResultCollection Search(string filter)
    {
        DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry(this.connectionString), string.Format("(&(objectClass=user){0})", filter));
        searcher.PropertiesToLoad.AddRange(new[] { this.usernameAttribute, "mail", "whenChanged", "lastLogon", "objectSid", "entryDN" });
        return searcher.FindAll();
    }

    private SearchResult SearchOne(string attribute, string value)
    {
        return this.Search(string.Format("({0}={1})", attribute, Escape(value, false))).Cast<SearchResult>().FirstOrDefault();
    }

    private static string Get(SearchResult result, string attribute)
    {
        ResultPropertyValueCollection values = result.Properties[attribute];
        return values.Count > 0 ? values[0].ToString() : null;
    }

    private MembershipUser ToUser(SearchResult result)
    {
        if (result == null)
            return null;
        string lastLogon = Get(result, "lastLogon"), whenChanged = Get(result, "whenChanged");
        DateTime lastLogin = lastLogon == null ? DateTime.MinValue : DateTime.FromFileTime(long.Parse(lastLogon));
        DateTime changed = whenChanged == null ? DateTime.MinValue : Convert.ToDateTime(whenChanged);
        // Returns a plain MembershipUser that is approved, not locked out and has no question or
        // comment, whereas System.Web's provider returns ActiveDirectoryMembershipUser objects.
        return new MembershipUser(this.providerName, Get(result, this.usernameAttribute), new SecurityIdentifier(Get(result, "objectSid")), Get(result, "mail"),
            null, null, true, false, DateTime.MinValue, lastLogin, lastLogin, changed, DateTime.MinValue);
    }

    private MembershipUserCollection ToUsers(string filter, int pageIndex, int pageSize, out int totalRecords)
    {
        MembershipUserCollection users = new MembershipUserCollection();
        SearchResult[] results = this.Search(filter).Cast<SearchResult>().ToArray();
        totalRecords = results.Length;
        foreach (SearchResult result in results.Skip(pageIndex * pageSize).Take(pageSize))
            users.Add(this.ToUser(result));
        return users;
    }

    public override bool ValidateUser(string username, string password)
    {
        SearchResult result = this.SearchOne(this.usernameAttribute, username);
        if (result == null || string.IsNullOrEmpty(password))
            return false;
        try
        {
            new DirectoryEntry(result.Path, Get(result, "entryDN"), password, AuthenticationTypes.None).RefreshCache();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public override MembershipUser GetUser(string username, bool userIsOnline)
    {
        return this.ToUser(this.SearchOne(this.usernameAttribute, username));
    }

    public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
    {
        if (!(providerUserKey is SecurityIdentifier))
            throw new ArgumentException("The provider user key is not a security identifier.", "providerUserKey");
        return this.ToUser(this.SearchOne("objectSid", providerUserKey.ToString()));
    }

    public override string GetUserNameByEmail(string email)
    {
        SearchResult result = this.SearchOne("mail", email);
        return result == null ? null : Get(result, this.usernameAttribute);
    }

    public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
        return this.ToUsers(string.Format("({0}={1})", this.usernameAttribute, Escape(usernameToMatch, true)), pageIndex, pageSize, out totalRecords);
    }

    public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
        return this.ToUsers(string.Format("(mail={0})", Escape(emailToMatch, true)), pageIndex, pageSize, out totalRecords);
    }

    public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
    {
        return this.ToUsers(string.Empty, pageIndex, pageSize, out totalRecords);
    }

    public override int GetNumberOfUsersOnline()
    {
        throw new NotSupportedException("Active Directory does not count the users online.");
    }
}
