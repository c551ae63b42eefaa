// Stand-in for the SQL Server membership database (aspnetdb), which can't be had here.
// In the global namespace, so HybridProvider's `new SqlMembershipProvider()` binds to it; System.Web's
// base reads the policy settings, the users stay in memory, shared by every instance of one application.
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Security;

public class SqlMembershipProvider : System.Web.Security.SqlMembershipProvider
{
    private static readonly Dictionary<string, Dictionary<string, Account>> Applications = new Dictionary<string, Dictionary<string, Account>>();

    private class Account
    {
        public Guid Key = Guid.NewGuid();
        /// <summary>
        /// Password and Answer hold the text as given and are compared as plain strings whatever
        /// PasswordFormat says, whereas System.Web's provider hashes them by default.
        /// </summary>
        public string UserName, Email, Question, Answer, Password, Comment;
        public bool IsApproved, IsLockedOut;
        public DateTime Created = DateTime.Now, LastLogin = DateTime.Now, LastActivity = DateTime.Now, LastPasswordChanged = DateTime.Now, LastLockout = DateTime.MinValue, FailureWindowStart;
        public int Failures;
    }

    private Dictionary<string, Account> Accounts
    {
        get
        {
            lock (Applications)
            {
                if (!Applications.ContainsKey(this.ApplicationName))
                    Applications[this.ApplicationName] = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
                return Applications[this.ApplicationName];
            }
        }
    }

    private MembershipUser ToUser(Account a)
    {
        return a == null ? null : new MembershipUser(this.Name, a.UserName, a.Key, a.Email, a.Question, a.Comment, a.IsApproved, a.IsLockedOut, a.Created, a.LastLogin, a.LastActivity, a.LastPasswordChanged, a.LastLockout);
    }

    private Account Find(string username)
    {
        Account account;
        return this.Accounts.TryGetValue(username, out account) ? account : null;
    }

    private bool CheckPassword(Account account, string password)
    {
        if (account == null || account.IsLockedOut)
            return false;
        if (account.Password == password)
        {
            account.Failures = 0;
            return true;
        }
        if (account.Failures == 0 || DateTime.Now > account.FailureWindowStart.AddMinutes(this.PasswordAttemptWindow))
        {
            account.Failures = 0;
            account.FailureWindowStart = DateTime.Now;
        }
        if (++account.Failures >= this.MaxInvalidPasswordAttempts)
        {
            account.IsLockedOut = true;
            account.LastLockout = DateTime.Now;
        }
        return false;
    }

    private bool IsValidNewPassword(string password)
    {
        return password != null && password.Length >= this.MinRequiredPasswordLength
            && password.Count(c => !char.IsLetterOrDigit(c)) >= this.MinRequiredNonAlphanumericCharacters
            && (string.IsNullOrEmpty(this.PasswordStrengthRegularExpression) || Regex.IsMatch(password, this.PasswordStrengthRegularExpression));
    }

    /// <summary>
    /// A wrong answer only throws here, whereas System.Web's provider also counts wrong answers
    /// toward locking the user out.
    /// </summary>
    private void CheckAnswer(Account account, string answer)
    {
        if (account == null)
            throw new ProviderException("The user was not found.");
        if (this.RequiresQuestionAndAnswer && !string.Equals(account.Answer, answer, StringComparison.OrdinalIgnoreCase))
            throw new MembershipPasswordException("The password answer supplied is wrong.");
    }

    private static MembershipUserCollection Page(IEnumerable<MembershipUser> users, int pageIndex, int pageSize, out int totalRecords)
    {
        MembershipUserCollection page = new MembershipUserCollection();
        List<MembershipUser> all = users.OrderBy(u => u.UserName).ToList();
        totalRecords = all.Count;
        foreach (MembershipUser user in all.Skip(pageIndex * pageSize).Take(pageSize))
            page.Add(user);
        return page;
    }

    private MembershipUserCollection FindLike(Func<Account, string> field, string pattern, int pageIndex, int pageSize, out int totalRecords)
    {
        Regex like = new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
        return Page(this.Accounts.Values.Where(a => like.IsMatch(field(a) ?? string.Empty)).Select(this.ToUser), pageIndex, pageSize, out totalRecords);
    }

    /// <summary>
    /// Raises no ValidatingPassword event and never returns InvalidUserName, InvalidEmail or
    /// InvalidQuestion. System.Web's provider can return those when the values are missing or badly
    /// formed.
    /// </summary>
    public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
    {
        if (!this.IsValidNewPassword(password))
            status = MembershipCreateStatus.InvalidPassword;
        else if (this.RequiresQuestionAndAnswer && string.IsNullOrEmpty(passwordAnswer))
            status = MembershipCreateStatus.InvalidAnswer;
        else if (this.Find(username) != null)
            status = MembershipCreateStatus.DuplicateUserName;
        else if (this.RequiresUniqueEmail && this.GetUserNameByEmail(email) != null)
            status = MembershipCreateStatus.DuplicateEmail;
        else
        {
            Account account = new Account { UserName = username, Password = password, Email = email, Question = passwordQuestion, Answer = passwordAnswer, IsApproved = isApproved };
            if (providerUserKey != null)
                account.Key = (Guid)providerUserKey;
            this.Accounts[username] = account;
            status = MembershipCreateStatus.Success;
            return this.ToUser(account);
        }
        return null;
    }

    public override bool ValidateUser(string username, string password)
    {
        Account account = this.Find(username);
        if (account == null || !account.IsApproved || !this.CheckPassword(account, password))
            return false;
        account.LastLogin = account.LastActivity = DateTime.Now;
        return true;
    }

    public override MembershipUser GetUser(string username, bool userIsOnline)
    {
        Account account = this.Find(username);
        if (account != null && userIsOnline)
            account.LastActivity = DateTime.Now;
        return this.ToUser(account);
    }

    public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
    {
        if (!(providerUserKey is Guid))
            throw new ArgumentException("The provider user key is not a Guid.", "providerUserKey");
        Account account = this.Accounts.Values.FirstOrDefault(a => a.Key.Equals(providerUserKey));
        return account == null ? null : this.GetUser(account.UserName, userIsOnline);
    }

    public override string GetUserNameByEmail(string email)
    {
        return this.Accounts.Values.Where(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)).Select(a => a.UserName).FirstOrDefault();
    }

    public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
        return this.FindLike(a => a.UserName, usernameToMatch, pageIndex, pageSize, out totalRecords);
    }

    public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
    {
        return this.FindLike(a => a.Email, emailToMatch, pageIndex, pageSize, out totalRecords);
    }

    public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
    {
        return Page(this.Accounts.Values.Select(this.ToUser), pageIndex, pageSize, out totalRecords);
    }

    /// <summary>
    /// No duplicate-email check is made even when RequiresUniqueEmail is set, unlike System.Web's
    /// provider, which throws a ProviderException in that case.
    /// </summary>
    public override void UpdateUser(MembershipUser user)
    {
        Account account = this.Find(user.UserName);
        account.Email = user.Email;
        account.Comment = user.Comment;
        account.IsApproved = user.IsApproved;
        account.LastLogin = user.LastLoginDate;
        account.LastActivity = user.LastActivityDate;
    }

    /// <summary>
    /// deleteAllRelatedData is ignored here, whereas System.Web's provider also deletes the user's
    /// roles, profile and personalization data when it is true.
    /// </summary>
    public override bool DeleteUser(string username, bool deleteAllRelatedData)
    {
        return this.Accounts.Remove(username);
    }

    public override bool UnlockUser(string userName)
    {
        Account account = this.Find(userName);
        if (account == null)
            return false;
        account.IsLockedOut = false;
        account.Failures = 0;
        return true;
    }

    public override bool ChangePassword(string username, string oldPassword, string newPassword)
    {
        Account account = this.Find(username);
        if (!this.CheckPassword(account, oldPassword))
            return false;
        if (!this.IsValidNewPassword(newPassword))
            throw new ArgumentException("The new password does not meet the password rules.", "newPassword");
        account.Password = newPassword;
        account.LastPasswordChanged = DateTime.Now;
        return true;
    }

    public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
    {
        Account account = this.Find(username);
        if (!this.CheckPassword(account, password))
            return false;
        account.Question = newPasswordQuestion;
        account.Answer = newPasswordAnswer;
        return true;
    }

    public override string ResetPassword(string username, string answer)
    {
        if (!this.EnablePasswordReset)
            throw new NotSupportedException("Password reset is not enabled.");
        Account account = this.Find(username);
        this.CheckAnswer(account, answer);
        account.Password = Membership.GeneratePassword(Math.Max(this.MinRequiredPasswordLength, 14), this.MinRequiredNonAlphanumericCharacters);
        account.LastPasswordChanged = DateTime.Now;
        return account.Password;
    }

    public override string GetPassword(string username, string answer)
    {
        if (!this.EnablePasswordRetrieval)
            throw new NotSupportedException("Password retrieval is not enabled.");
        Account account = this.Find(username);
        this.CheckAnswer(account, answer);
        return account.Password;
    }

    public override int GetNumberOfUsersOnline()
    {
        DateTime since = DateTime.Now.AddMinutes(-Membership.UserIsOnlineTimeWindow);
        return this.Accounts.Values.Count(a => a.LastActivity > since);
    }
}
