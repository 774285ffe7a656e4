/*
 * Maps one physical element to the physical_elements table and ties it to a project and, through
 * GroupId, to a physical element group. AllAnalyticals lists the numbers of its analytical
 * elements. For each end the row records a condition text, the profile, name, physical number and
 * analytical number of the main element it attaches to, and a list of physical element numbers at
 * that end. The three number lists are stored as JSON columns and start empty, so a new row saves
 * empty arrays rather than null. Text fields start empty and numbers at zero, so unset attachment
 * numbers are saved as zero.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    /// <summary>
    /// 物理构件信息类，定义了物理构件的相关属性
    /// </summary>
    [SugarTable("physical_elements")]
    public class PhysicalElementInfo
    {
        /// <summary>
        /// Only Id is generated here. ProjectId and GroupId stay null until the caller sets them,
        /// and both columns are non-nullable, so both must be assigned before an insert.
        /// </summary>
        public PhysicalElementInfo()
        {
            // The 36-character GUID text fits the 38-length id column.
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 主键：构件ID
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnName = "id", Length = 38)]
        public string Id { get; set; }

        /// <summary>
        /// 项目ID
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "project_id", Length = 38)]
        public string ProjectId { get; set; }

        /// <summary>
        /// 所属物理构件组ID
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "group_id", Length = 38)]
        public string GroupId { get; set; }

        /// <summary>
        /// 构件编号
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "physical_element")]
        public int PhysicalElement { get; set; }

        /// <summary>
        /// 物理构件长度
        /// </summary>
        [SugarColumn(ColumnName = "length", ColumnDataType = "float(12,1)")]
        public float Length { get; set; }

        /// <summary>
        /// 型材规格
        /// </summary>
        [SugarColumn(ColumnName = "profile", Length = 100)]
        public string Profile { get; set; } = string.Empty;

        /// <summary>
        /// 材料规格
        /// </summary>
        [SugarColumn(ColumnName = "material", Length = 100)]
        public string Material { get; set; } = string.Empty;

        /// <summary>
        /// 物理构件名称
        /// </summary>
        [SugarColumn(ColumnName = "name_physical", Length = 50)]
        public string NamePhysical { get; set; } = string.Empty;

        /// <summary>
        /// 起始节点状态
        /// </summary>
        [SugarColumn(ColumnName = "start_condition", Length = 50)]
        public string StartCondition { get; set; } = string.Empty;

        /// <summary>
        /// 起点附连主构件(型材名称)
        /// </summary>
        [SugarColumn(ColumnName = "start_main_profile", Length = 100)]
        public string StartMainProfile { get; set; } = string.Empty;

        /// <summary>
        /// 起点附连主构件(杆件名称)
        /// </summary>
        [SugarColumn(ColumnName = "start_main_name", Length = 50)]
        public string StartMainName { get; set; } = string.Empty;

        /// <summary>
        /// 起点附连主构件(物理编号)
        /// </summary>
        [SugarColumn(ColumnName = "start_main_physical")]
        public int StartMainPhysical { get; set; }

        /// <summary>
        /// 起点附连主构件(解析编号)
        /// </summary>
        [SugarColumn(ColumnName = "start_analytical")]
        public int StartAnalytical { get; set; }

        /// <summary>
        /// 所有解析构件编号
        /// </summary>
        [SugarColumn(ColumnName = "all_analyticals", ColumnDataType = "json", IsJson = true)]
        public List<int> AllAnalyticals { get; set; } = new List<int>();

        /// <summary>
        /// 起点物理构件编号
        /// </summary>
        [SugarColumn(ColumnName = "start_physical_elements", ColumnDataType = "json", IsJson = true)]
        public List<int> StartPhysicalElements { get; set; } = new List<int>();

        /// <summary>
        /// 终止节点状态
        /// </summary>
        [SugarColumn(ColumnName = "end_condition", Length = 50)]
        public string EndCondition { get; set; } = string.Empty;

        /// <summary>
        /// 终点附连主构件(型材名称)
        /// </summary>
        [SugarColumn(ColumnName = "end_main_profile", Length = 100)]
        public string EndMainProfile { get; set; } = string.Empty;

        /// <summary>
        /// 终点附连主构件(杆件名称)
        /// </summary>
        [SugarColumn(ColumnName = "end_main_name", Length = 50)]
        public string EndMainName { get; set; } = string.Empty;

        /// <summary>
        /// 终点附连主构件(物理编号)
        /// </summary>
        [SugarColumn(ColumnName = "end_main_physical")]
        public int EndMainPhysical { get; set; }

        /// <summary>
        /// 终点附连主构件(解析编号)
        /// </summary>
        [SugarColumn(ColumnName = "end_analytical")]
        public int EndAnalytical { get; set; }

        
        /// <summary>
        /// 终点物理构件编号
        /// </summary>
        [SugarColumn(ColumnName = "end_physical_elements", ColumnDataType = "json", IsJson = true)]
        public List<int> EndPhysicalElements { get; set; } = new List<int>();
    }
}
