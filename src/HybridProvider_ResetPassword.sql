-- Called by HybridProvider.ResetNewPassword: gives @UserName the password of @TempUserName, a user that
-- was just created with the new password in the same application, stored as the provider stores it.
CREATE PROCEDURE dbo.HybridProvider_ResetPassword
    @UserName nvarchar(256),
    @TempUserName nvarchar(256)
AS
BEGIN
    SET NOCOUNT ON

    UPDATE m
    SET m.Password = t.Password,
        m.PasswordSalt = t.PasswordSalt,
        m.PasswordFormat = t.PasswordFormat,
        m.LastPasswordChangedDate = GETUTCDATE()
    FROM dbo.aspnet_Membership m
    INNER JOIN dbo.aspnet_Users u ON u.UserId = m.UserId
    INNER JOIN dbo.aspnet_Users tu ON tu.ApplicationId = u.ApplicationId AND tu.LoweredUserName = LOWER(@TempUserName)
    INNER JOIN dbo.aspnet_Membership t ON t.UserId = tu.UserId
    WHERE u.LoweredUserName = LOWER(@UserName)
END
GO
