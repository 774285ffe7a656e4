/*
 * Maps one analytical element to a row of the analytical_elements table through SqlSugar
 * attributes. Each row holds a project id, an item number, start and end node numbers, profile and
 * material text, a length, a beta angle and a release map. The release map is stored as a JSON
 * column. Because the map starts as an empty dictionary, a new element is saved as an empty JSON
 * object rather than null.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    /// <summary>
    /// 解析构件信息类，定义了解析构件的基本属性
    /// </summary>
    [SugarTable("analytical_elements")]
    public class AnalyticalElementInfo
    {
        /// <summary>
        /// The constructor fills both non-nullable text keys, so a freshly created object can be
        /// inserted before the caller has set anything else.
        /// </summary>
        public AnalyticalElementInfo()
        {
            // Guid.ToString() gives the 36-character hyphenated form, which fits within the Length
            // = 38 limit of the id column.
            Id = Guid.NewGuid().ToString();
            // Starting empty rather than null satisfies the non-nullable project_id column, but
            // the caller still has to assign the real project id before saving.
            ProjectId = string.Empty;
        }
        /// <summary>
        /// 主键、ID
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnName = "id", Length = 38)]
        public string Id { get; set; }

        /// <summary>
        /// 项目ID
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "project_id", Length = 38)]
        public string ProjectId { get; set; }

        /// <summary>
        /// 编号
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "item")]
        public int Item { get; set; }

        /// <summary>
        /// 起始节点
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "node_start")]
        public int NodeStart { get; set; }

        /// <summary>
        /// 终止节点
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "node_end")]
        public int NodeEnd { get; set; }

        /// <summary>
        /// 型材规格
        /// </summary>
        [SugarColumn(ColumnName = "profile", ColumnDataType = "varchar(100)", IsNullable = false)]
        public string Profile { get; set; } = string.Empty;

        /// <summary>
        /// 材料规格
        /// </summary>
        [SugarColumn(ColumnName = "material", ColumnDataType = "varchar(100)", IsNullable = false)]
        public string Material { get; set; } = string.Empty;

        /// <summary>
        /// 构件长度
        /// </summary>
        [SugarColumn(ColumnName = "length", ColumnDataType = "float(12,2)")]
        public float Length { get; set; }

        /// <summary>
        /// 构件角度
        /// </summary>
        [SugarColumn(ColumnName = "beta_angle", ColumnDataType = "float(7,2)")]
        public float BetaAngle { get; set; }

        /// <summary>
        /// 释放
        /// </summary>
        [SugarColumn(ColumnName = "release", ColumnDataType = "json", IsJson = true)]
        public Dictionary<string, string> Release { get; set; } = new Dictionary<string, string>();
    }
}
