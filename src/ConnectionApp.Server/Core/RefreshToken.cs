/*
 * Issues and checks encrypted refresh tokens. Create stamps a UTC expiry and encrypts the user id,
 * user name, email, expiry in round-trip format and a random Guid, joined by '|', using the static
 * keys. ValidateToken decrypts with the same keys, reports the user id and accepts the token only
 * while its expiry is in the future.
 */
using System.Globalization;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Core;

public class RefreshToken
{
    #region Properties
    public string UserId { get; private set; } = null!;
    public string Username { get; private set; } = null!;
    public string Email { get; private set; } = null!;
    public DateTime ExpiryDate { get; private set; }
    public Guid TokenGuid { get; private set; }
    public static string EncryptionKey { get; set; } = "your-encryption-key";
    public static string SecretKey { get; set; } = "your-encryption-key";
    #endregion
    #region Instances
    public RefreshToken() { }

    public RefreshToken(UserInfo user)
    {
        UserId = user.Id;
        Username = user.UserName;
        Email = user.Email;
        TokenGuid = Guid.NewGuid();
    }

    public string Create(int expiryMinutes = 60)
    {
        ExpiryDate = DateTime.UtcNow.AddMinutes(expiryMinutes);
        var tokenData = $"{UserId}|{Username}|{Email}|{ExpiryDate:o}|{TokenGuid}";
        return AesEncryption.Encrypt(tokenData, EncryptionKey, SecretKey);
    }

    public static bool ValidateToken(string encryptedToken, out string tokenUserId)
    {
        tokenUserId = string.Empty;
        var decryptedTokenData = AesEncryption.Decrypt(encryptedToken, EncryptionKey, SecretKey);
        var tokenParts = decryptedTokenData.Split('|');

        // A '|' inside the user name or email changes the field count, so such a token is
        // rejected.
        if (tokenParts.Length != 5)
        {
            return false;
        }

        tokenUserId = tokenParts[0];
        // RoundtripKind keeps the UTC kind written by the "o" format, so the comparison with
        // UtcNow is between UTC times.
        DateTime expiry = DateTime.Parse(tokenParts[3], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        return expiry > DateTime.UtcNow;
    }
    #endregion
}
