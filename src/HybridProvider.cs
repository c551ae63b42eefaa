/*
 * Combines a SQL membership provider and an Active Directory membership provider behind one
 * MembershipProvider. Initialize builds each inner provider's settings from appSettings and must
 * run before any other member. Lookups and validation try SQL first and fall back to AD, while
 * searches query both stores and merge the results by user name. Writes and password operations go
 * to SQL only. Static helpers strip login prefixes and count the SharePoint web applications that
 * have a feature installed.
 */
using System;
using System.Web;
using System.Configuration;
using System.Data;
using System.Security.Cryptography;
using System.Web.Security;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.DirectoryServices;
using Microsoft.SharePoint.Administration;

namespace Catalyst.SharePoint.Authentication
{
    /// <summary>
    /// The application name and password policy come from the SQL provider; the AD provider only
    /// contributes users for reading and validation.
    /// </summary>
    [Serializable]
    public class HybridProvider : MembershipProvider
    {
        /// <summary>
        /// Selects the source for GetAllUsers(ProviderType). Only SQL and AD pick a single store;
        /// every other value returns the merged list.
        /// </summary>
        public enum ProviderType
        {
            None = 0,
            SQL = 1,
            AD = 2,
            SQLandAD = 3,
            Other = 100
        }

        /// <summary>
        /// Both inner providers are created with the instance and shared by all members, but they
        /// hold no settings until Initialize configures them.
        /// </summary>
        SqlMembershipProvider _sqlProvider = new SqlMembershipProvider();
        ActiveDirectoryMembershipProvider _adProvider = new ActiveDirectoryMembershipProvider();

        public HybridProvider() { }

        public override void Initialize(string name, NameValueCollection config)
        {
            // The incoming config reaches only the base class. The inner providers ignore it and
            // are configured from appSettings instead.
            base.Initialize(name, config);

            //Load SQL Provider
            config = new NameValueCollection();
            // SQL settings store passwords encrypted and use a fixed connection string name. The
            // policy values are passed as strings read from appSettings.
            config.Add("applicationName", ConfigurationManager.AppSettings["HybridProvider_ApplicationName"]);
            config.Add("connectionStringName", "HybridProvider_SQLServer");
            config.Add("passwordFormat", "Encrypted");
            config.Add("requiresQuestionAndAnswer", ConfigurationManager.AppSettings["HybridProvider_RequiresQuestionAndAnswer"]);
            config.Add("enablePasswordRetrieval", ConfigurationManager.AppSettings["HybridProvider_EnablePasswordRetrieval"]);
            config.Add("enablePasswordReset", ConfigurationManager.AppSettings["HybridProvider_EnablePasswordReset"]);
            config.Add("requiresUniqueEmail", ConfigurationManager.AppSettings["HybridProvider_RequiresUniqueEmail"]);
            config.Add("minRequiredPasswordLength", ConfigurationManager.AppSettings["HybridProvider_MinRequiredPasswordLength"]);
            config.Add("minRequiredNonalphanumericCharacters", ConfigurationManager.AppSettings["HybridProvider_MinRequiredNonalphanumericCharacters"]);
            config.Add("passwordStrengthRegularExpression", ConfigurationManager.AppSettings["HybridProvider_PasswordStrengthRegularExpression"]);
            _sqlProvider.Initialize(name, config);

            //Load AD Provider
            config = new NameValueCollection();
            // AD settings make the connection secure and enable search methods, which the Find and
            // GetAll calls below need. User names map to samAccountName.
            config.Add("applicationName", ConfigurationManager.AppSettings["HybridProvider_ApplicationName"]);
            config.Add("connectionStringName", "HybridProvider_ADServer");
            config.Add("connectionProtection", "Secure");
            config.Add("enableSearchMethods", "true");
            config.Add("attributeMapUsername", "samAccountName");
            config.Add("connectionUsername", ConfigurationManager.AppSettings["HybridProvider_ADDomainBlackslashUsername"]);
            config.Add("connectionPassword", ConfigurationManager.AppSettings["HybridProvider_ADPassword"]);
            // Both inner providers are initialized under the same name as this provider.
            _adProvider.Initialize(name, config);
        }

        public override bool ValidateUser(string username, string password)
        {
            // SQL is checked first, and AD is asked only when SQL rejects the pair. A name that
            // exists in both stores therefore succeeds if either password matches.
            bool isValid = _sqlProvider.ValidateUser(username, password);
            if (!isValid)
                isValid = _adProvider.ValidateUser(username, password);
            return isValid;
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            // Guid keys go to SQL and non-Guid keys go to AD. A Guid that SQL cannot find returns
            // null without asking AD.
            MembershipUser user = providerUserKey is Guid ? _sqlProvider.GetUser(providerUserKey, userIsOnline) : null;
            if (user == null && !(providerUserKey is Guid))
                user = _adProvider.GetUser(providerUserKey, userIsOnline);
            return user;
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            // SQL wins when both stores have the name; AD is queried only when SQL returns null.
            MembershipUser user = _sqlProvider.GetUser(username, userIsOnline);
            if (user == null)
                user = _adProvider.GetUser(username, userIsOnline);
            return user;
        }

        public override string GetUserNameByEmail(string email)
        {
            // A null or empty SQL result falls through to AD.
            string user = _sqlProvider.GetUserNameByEmail(email);
            if (string.IsNullOrEmpty(user))
                user = _adProvider.GetUserNameByEmail(email);
            return user;
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            int counter = 0;
            // Both providers are asked for page 0 with size Int32.MaxValue, so the full match set
            // is merged into one collection. totalRecords ends as the SQL total plus the AD total,
            // minus AD users whose name already came from SQL. For example, 3 SQL matches, 4 AD
            // matches and 1 shared name give 6 users and a total of 6.
            MembershipUserCollection members = _sqlProvider.FindUsersByEmail(emailToMatch, 0, Int32.MaxValue, out totalRecords);
            if (members == null)
                members = new MembershipUserCollection();
            counter += totalRecords;
            // totalRecords is reused as the AD provider's out value, because its SQL count is
            // already saved in counter.
            MembershipUserCollection members2 = _adProvider.FindUsersByEmail(emailToMatch, 0, Int32.MaxValue, out totalRecords);
            if (members2 != null)
            {
                foreach (MembershipUser user in members2)
                {
                    // The collection's indexer looks users up by name. An AD user whose name
                    // matches a SQL user is dropped, and the SQL one is kept.
                    if (members[user.UserName] == null)
                        members.Add(user);
                    else
                        counter--;
                }
            }
            counter += totalRecords;
            totalRecords = counter;
            return members;
        }
        
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            int counter = 0;
            // Same merge as FindUsersByEmail, with SQL entries winning on a shared user name.
            MembershipUserCollection members = _sqlProvider.FindUsersByName(usernameToMatch, 0, Int32.MaxValue, out totalRecords);
            if (members == null)
                members = new MembershipUserCollection();
            counter += totalRecords;
            MembershipUserCollection members2 = _adProvider.FindUsersByName(usernameToMatch, 0, Int32.MaxValue, out totalRecords);
            if (members2 != null)
            {
                foreach (MembershipUser user in members2)
                {
                    if (members[user.UserName] == null)
                        members.Add(user);
                    else
                        counter--;
                }
            }
            counter += totalRecords;
            totalRecords = counter;
            return members;
        }
                
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            int counter = 0;
            // Same merge over every user in both stores, with the SQL entry winning on a shared
            // name.
            MembershipUserCollection members = _sqlProvider.GetAllUsers(0, Int32.MaxValue, out totalRecords);
            if (members == null)
                members = new MembershipUserCollection();
            counter += totalRecords;
            MembershipUserCollection members2 = _adProvider.GetAllUsers(0, Int32.MaxValue, out totalRecords);
            if (members2 != null)
            {
                foreach (MembershipUser user in members2)
                {
                    if (members[user.UserName] == null)
                        members.Add(user);
                    else
                        counter--;
                }
            }
            counter += totalRecords;
            totalRecords = counter;
            return members;
        }
        
        public override string ApplicationName
        {
            // Reports the SQL provider's application name; assignments are discarded.
            get { return _sqlProvider.ApplicationName; }
            set { }
        }
               
        public override void UpdateUser(MembershipUser user)
        {
            // Only the SQL store receives updates.
            _sqlProvider.UpdateUser(user);
        }

        public override bool EnablePasswordReset
        {
            // Read from appSettings on every call. Convert.ToBoolean returns false for a missing
            // setting and throws FormatException for any text other than true or false, in any
            // case.
            get { return Convert.ToBoolean(ConfigurationManager.AppSettings["HybridProvider_EnablePasswordReset"]); }
        }

        public override bool EnablePasswordRetrieval
        {
            get { return Convert.ToBoolean(ConfigurationManager.AppSettings["HybridProvider_EnablePasswordRetrieval"]); }
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            // New accounts are always created in the SQL store.
            return _sqlProvider.CreateUser(username, password, email, passwordQuestion, passwordAnswer, isApproved, providerUserKey, out status);
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            return _sqlProvider.DeleteUser(username, deleteAllRelatedData);
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return Convert.ToBoolean(ConfigurationManager.AppSettings["HybridProvider_RequiresQuestionAndAnswer"]); }
        }

        public override bool RequiresUniqueEmail
        {
            get { return Convert.ToBoolean(ConfigurationManager.AppSettings["HybridProvider_RequiresUniqueEmail"]); }
        }

        public override string ResetPassword(string username, string answer)
        {
            // This and the following password and account operations act on the SQL store only.
            return _sqlProvider.ResetPassword(username, answer);
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            return _sqlProvider.ChangePassword(username, oldPassword, newPassword);
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            return _sqlProvider.ChangePasswordQuestionAndAnswer(username, password, newPasswordQuestion, newPasswordAnswer);
        }

        public override int GetNumberOfUsersOnline()
        {
            return _sqlProvider.GetNumberOfUsersOnline();
        }

        public override string GetPassword(string username, string answer)
        {
            return _sqlProvider.GetPassword(username, answer);
        }

        public override int MaxInvalidPasswordAttempts
        {
            // Lockout and password policy are reported from the SQL provider's configuration.
            get { return _sqlProvider.MaxInvalidPasswordAttempts; }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return _sqlProvider.MinRequiredNonAlphanumericCharacters; }
        }

        public override int MinRequiredPasswordLength
        {
            get { return _sqlProvider.MinRequiredPasswordLength; }
        }

        public override int PasswordAttemptWindow
        {
            get { return _sqlProvider.PasswordAttemptWindow; }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return _sqlProvider.PasswordFormat; }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { return _sqlProvider.PasswordStrengthRegularExpression; }
        }

        public override bool UnlockUser(string userName)
        {
            return _sqlProvider.UnlockUser(userName);
        }

        /// <summary>
        /// Lets callers read one store on its own. None, SQLandAD and Other fall to the merged
        /// overload, and its totalRecords is discarded here.
        /// </summary>
        public MembershipUserCollection GetAllUsers(ProviderType provider)
        {
            int totalRecords = 0;
            switch (provider)
            {
                case ProviderType.AD:
                    return _adProvider.GetAllUsers(0, int.MaxValue, out totalRecords);
                case ProviderType.SQL:
                    return _sqlProvider.GetAllUsers(0, int.MaxValue, out totalRecords);
                default:
                    return this.GetAllUsers(0, int.MaxValue, out totalRecords);
            }
        }

        public bool IsSQLUser(string userName)
        {
            string trimUserName = HybridProvider.GetDomainlessLoginName(userName);
            return _sqlProvider.GetUser(trimUserName, false) != null;
        }

        public void ResetNewPassword(string userName, string password)
        {            
            //First, create a new user.
            string tempUserName = string.Format("{0}_{1}", userName, Guid.NewGuid());
            // Membership.CreateUser goes through the configured default provider, not necessarily
            // this instance. The temporary name is the real name plus a new Guid, and the email is
            // built from two more Guids, so neither repeats an existing account.
            Membership.CreateUser(tempUserName, password, string.Format("{0}@{1}.com", Guid.NewGuid(), Guid.NewGuid()));

            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["HybridProvider_SQLServer"].ConnectionString))
            {
                connection.Open();
                // The stored procedure receives both the target name and the temporary name. The
                // temporary account is created before this call and deleted only after it returns.
                using (SqlCommand command = new SqlCommand("HybridProvider_ResetPassword", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add(new SqlParameter("@UserName", userName));
                    command.Parameters.Add(new SqlParameter("@TempUserName", tempUserName));
                    command.ExecuteNonQuery();
                }
            }

            //Remove the erroneous user
            Membership.DeleteUser(tempUserName);
        }

        #region Static Methods

        public static string GetDomainlessLoginName(string loginName)
        {
            return loginName.Replace("hybridprovider:", string.Empty).Replace(string.Format(@"{0}\",System.Environment.UserDomainName), string.Empty);
        }

        public static bool FeatureIsInstalledOnOnlyOneWebApp(string featureDisplayName)
        {
            // True only when exactly one web application has the feature; zero or several give
            // false.
            return HybridProvider.GetNumWebAppsFeatureIsInstalledOn(featureDisplayName) == 1;
        }

        public static int GetNumWebAppsFeatureIsInstalledOn(string featureDisplayName)
        {
            int toReturn = 0;
            // Walks every web application of the local farm's web service and counts those where
            // HybridProviderSettings reports the feature as installed.
            foreach (SPWebApplication app in SPFarm.Local.Services.GetValue<SPWebService>().WebApplications)
            {
                if (HybridProviderSettings.IsFeatureInstalled(app, featureDisplayName))
                    toReturn++;
            }
            return toReturn;

        }

        #endregion
    }
}
