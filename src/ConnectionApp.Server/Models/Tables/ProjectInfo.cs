using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    /// <summary>
    /// Project whose analysis results are imported
    /// </summary>
    [SugarTable("projects")]
    public class ProjectInfo
    {
        public ProjectInfo()
        {
            Id = Guid.NewGuid().ToString();
            CreatedAt = DateTime.Now;
        }

        [SugarColumn(IsPrimaryKey = true, ColumnName = "id", Length = 38)]
        public string Id { get; set; }

        [SugarColumn(ColumnName = "name", Length = 200)]
        public string Name { get; set; } = string.Empty;

        [SugarColumn(ColumnName = "client", Length = 200)]
        public string Client { get; set; } = string.Empty;

        /// <summary>
        /// Analysis software: "lira", "staad" or "sap2000"
        /// </summary>
        [SugarColumn(ColumnName = "software", Length = 20)]
        public string Software { get; set; } = string.Empty;

        [SugarColumn(ColumnName = "created_at")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Rows of the property sections file
        /// </summary>
        [SugarColumn(ColumnName = "prop_sections", ColumnDataType = "json", IsJson = true)]
        public List<Dictionary<string, string>> PropSections { get; set; } = new List<Dictionary<string, string>>();
    }
}
