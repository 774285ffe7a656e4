/*
 * Maps a numbered node of a project to its x, y and z coordinates in the geometries table, one row
 * per node. The constructor generates only the key. ProjectId has no default and stays null until
 * set, so callers must assign it before saving because its column is declared non-nullable.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    /// <summary>
    /// 位置点信息
    /// </summary>
    [SugarTable("geometries")]
    public class GeometryInfo
    {
        public GeometryInfo()
        {
            // The 36-character GUID text fits the 38-length id column, and each new instance gets
            // a different key even when two objects describe the same node.
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 主键、ID
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, ColumnName = "id", Length = 38, IsNullable = false)]
        public string Id { get; set; }

        /// <summary>
        /// 项目ID
        /// </summary>
        [SugarColumn(ColumnName = "project_id", Length = 38, IsNullable = false)]
        public string ProjectId { get; set; }

        /// <summary>
        /// 节点编号
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "node")]
        public int Node { get; set; }

        /// <summary>
        /// x坐标
        /// </summary>
        [SugarColumn(ColumnName = "x", ColumnDataType = "float(12,2)")]
        public float X { get; set; }

        /// <summary>
        /// y坐标
        /// </summary>
        [SugarColumn(ColumnName = "y", ColumnDataType = "float(12,2)")]
        public float Y { get; set; }

        /// <summary>
        /// z坐标
        /// </summary>
        [SugarColumn(ColumnName = "z", ColumnDataType = "float(12,2)")]
        public float Z { get; set; }
    }
}
