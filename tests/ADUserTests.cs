/*
 * Looks up the directory user bob through the HybridProvider_ADServer connection string and checks
 * that ADUser.Populate fills the user name, the mail property and two dates. The updated date is
 * compared as a plain local value, and the activity date as a UTC time converted to local time.
 */
using System;
using System.Configuration;
using System.DirectoryServices;
using Catalyst.SharePoint.Authentication;
using Xunit;

public class ADUserTests
{
    [Fact]
    public void PopulateReadsADirectoryUser()
    {
        DirectoryEntry root = new DirectoryEntry(ConfigurationManager.ConnectionStrings["HybridProvider_ADServer"].ConnectionString);
        SearchResult result = new DirectorySearcher(root, "(sAMAccountName=bob)").FindOne();

        ADUser user = new ADUser();
        user.Populate(result);

        Assert.Equal("bob", user.UserName);
        Assert.Equal(new DateTime(2026, 10, 20, 14, 0, 0), user.LastUpdatedDate);
        Assert.Equal(new DateTime(2026, 12, 1, 17, 30, 0, DateTimeKind.Utc).ToLocalTime(), user.LastActivityDate);
        Assert.Equal("bob@catalyst.test", user.Properties["mail"]);
    }
}
