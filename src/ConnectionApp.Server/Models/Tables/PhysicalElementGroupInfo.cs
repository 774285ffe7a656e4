/*
 * Maps a named group of physical elements within one project to the physical_element_groups table;
 * PhysicalElementInfo rows refer to a group through their GroupId.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    /// <summary>
    /// 物理构件组表
    /// </summary>
    [SugarTable("physical_element_groups")]
    public class PhysicalElementGroupInfo
    {
        /// <summary>
        /// GroupId gets a new GUID string and GroupName starts empty to satisfy its non-nullable
        /// column. ProjectId is left null for the caller to fill before the row is inserted.
        /// </summary>
        public PhysicalElementGroupInfo() 
        { 
            GroupId = Guid.NewGuid().ToString();
            GroupName = string.Empty;
        }

        /// <summary>
        /// 主键：物理构件组ID
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsNullable = false, ColumnName = "group_id", Length = 38)]
        public string GroupId { get; set; }
        
        /// <summary>
        /// 项目ID
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "project_id", Length = 38)]
        public string ProjectId { get; set; }
        /// <summary>
        /// 组名
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "group_name", Length = 100)]
        public string GroupName { get; set; }
    }
}
