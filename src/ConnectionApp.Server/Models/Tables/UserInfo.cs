/*
 * Maps a user account to the users table. The key is a GUID string set by the constructor, and the
 * user name and e-mail each have a normalized copy in their own column. The password hash and the
 * lockout end may be null, while the other columns always hold a value, with empty strings by
 * default.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    /// <summary>
    /// User account
    /// </summary>
    [SugarTable("users")]
    public class UserInfo
    {
        public UserInfo()
        {
            // Guid.ToString() gives 36 characters in its default format, which fits the 38 allowed
            // for the id column.
            Id = Guid.NewGuid().ToString();
        }

        [SugarColumn(IsPrimaryKey = true, ColumnName = "id", Length = 38)]
        public string Id { get; set; }

        [SugarColumn(ColumnName = "user_name", Length = 50)]
        public string UserName { get; set; } = string.Empty;

        [SugarColumn(ColumnName = "normalized_user_name", Length = 50)]
        public string NormalizedUserName { get; set; } = string.Empty;

        [SugarColumn(ColumnName = "email", Length = 256)]
        public string Email { get; set; } = string.Empty;

        [SugarColumn(ColumnName = "normalized_email", Length = 256)]
        public string NormalizedEmail { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a row can be stored with no password hash.
        /// </summary>
        [SugarColumn(ColumnName = "password_hash", Length = 256, IsNullable = true)]
        public string? PasswordHash { get; set; }

        [SugarColumn(ColumnName = "phone_number", Length = 50)]
        public string PhoneNumber { get; set; } = string.Empty;

        /// <summary>
        /// Null when no lockout end is set.
        /// </summary>
        [SugarColumn(ColumnName = "lockout_end", IsNullable = true)]
        public DateTimeOffset? LockoutEnd { get; set; }

        [SugarColumn(ColumnName = "lockout_enabled")]
        public bool LockoutEnabled { get; set; }

        [SugarColumn(ColumnName = "access_failed_count")]
        public int AccessFailedCount { get; set; }
    }
}
