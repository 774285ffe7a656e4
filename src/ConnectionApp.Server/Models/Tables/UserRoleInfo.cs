/*
 * Maps a role to the user_roles table. Each role has a GUID string key of 36 characters, which
 * fits the 38-character column, plus the display name and the normalized name that role lookups
 * match on.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    /// <summary>
    /// User role
    /// </summary>
    [SugarTable("user_roles")]
    public class UserRoleInfo
    {
        public UserRoleInfo()
        {
            Id = Guid.NewGuid().ToString();
        }

        [SugarColumn(IsPrimaryKey = true, ColumnName = "id", Length = 38)]
        public string Id { get; set; }

        [SugarColumn(ColumnName = "name", Length = 100)]
        public string Name { get; set; } = string.Empty;

        [SugarColumn(ColumnName = "normalized_name", Length = 100)]
        public string NormalizedName { get; set; } = string.Empty;
    }
}
