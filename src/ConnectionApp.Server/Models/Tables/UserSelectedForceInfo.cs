/*
 * Maps the user_selected_forces table. Each new object gets a fresh GUID string as its id key.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    [SugarTable("user_selected_forces")]
    public class UserSelectedForceInfo
    {
        public UserSelectedForceInfo()
        {
            Id = Guid.NewGuid().ToString();
        }

        [SugarColumn(IsPrimaryKey = true, ColumnName = "id", Length = 38)]
        public string Id { get; set; }
    }
}
