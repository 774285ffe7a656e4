/*
 * Holds one row of member_forces: the axial force, shears and moments (N, Fy, Fz, Mx, My, Mz, Ry,
 * Rz, Mw) at one end of a member for one load case. The row is linked by id and item number to a
 * project, an analytical element and a physical element, and carries a node number. Ns and
 * IndexTotal live only in memory and are never stored. Equality and the hash code look only at the
 * end flag, the nine force values and the node. As a result, rows from different load cases,
 * projects or elements with identical forces at the same node compare equal.
 */
using SqlSugar;

namespace ConnectionApp.Server.Models.Tables
{
    /// <summary>
    /// 构件内力信息
    /// </summary>
    [SugarTable("member_forces")]
    public class MemberForceInfo : IEquatable<MemberForceInfo>
    {
        /// <summary>
        /// 荷载工况
        /// </summary>
        [SugarColumn(ColumnName = "load_case", Length = 50)]
        public string LoadCase { get; set; } = string.Empty;

        /// <summary>
        /// 起始/终止点标识
        /// </summary>
        [SugarColumn(ColumnName = "start_end", Length = 20)]
        public string StartEnd { get; set; } = string.Empty;

        /// <summary>
        /// Each new object gets its own GUID key, so two objects built from the same data still
        /// differ in Id, which Equals ignores.
        /// </summary>
        public MemberForceInfo()
        {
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
        [SugarColumn(IsNullable = false, ColumnName = "project_id", Length = 38)]
        public string ProjectId { get; set; }

        /// <summary>
        /// 解析构件ID
        /// </summary>
        [SugarColumn(IsNullable = false, ColumnName = "analytical_id", Length = 38)]
        public string AnalyticalId { get; set; }

        /// <summary>
        /// 物理构件ID
        /// </summary>
        [SugarColumn(ColumnName = "physical_id", Length = 38)]
        public string PhysicalId { get; set; }

        /// <summary>
        /// 物理构件编号
        /// </summary>
        [SugarColumn(ColumnName = "physical")]
        public int Physical { get; set; }

        /// <summary>
        /// 解析构件编号
        /// </summary>
        [SugarColumn(ColumnName = "analytical")]
        public int Analytical { get; set; }

        /// <summary>
        /// 截面上的轴向力N
        /// </summary>
        [SugarColumn(ColumnName = "n", ColumnDataType = "float(12,1)")]
        public float N { get; set; }

        /// <summary>
        /// 剪力Fy
        /// </summary>
        [SugarColumn(ColumnName = "fy", ColumnDataType = "float(12,1)")]
        public float Fy { get; set; }

        /// <summary>
        /// 剪力Fz
        /// </summary>
        [SugarColumn(ColumnName = "fz", ColumnDataType = "float(12,1)")]
        public float Fz { get; set; }

        /// <summary>
        /// 扭矩Mx
        /// </summary>
        [SugarColumn(ColumnName = "mx", ColumnDataType = "float(12,1)")]
        public float Mx { get; set; }

        /// <summary>
        /// 弯矩My
        /// </summary>
        [SugarColumn(ColumnName = "my", ColumnDataType = "float(12,1)")]
        public float My { get; set; }

        /// <summary>
        /// 弯矩Mz
        /// </summary>
        [SugarColumn(ColumnName = "mz", ColumnDataType = "float(12,1)")]
        public float Mz { get; set; }

        /// <summary>
        /// 弯矩Ry
        /// </summary>
        [SugarColumn(ColumnName = "ry", ColumnDataType = "float(12,1)")]
        public float Ry { get; set; }

        /// <summary>
        /// 弯矩Rz
        /// </summary>
        [SugarColumn(ColumnName = "rz", ColumnDataType = "float(12,1)")]
        public float Rz { get; set; }

        /// <summary>
        /// 弯矩Mw
        /// </summary>
        [SugarColumn(ColumnName = "mw", ColumnDataType = "float(12,1)")]
        public float Mw { get; set; }

        /// <summary>
        /// 节点编号
        /// </summary>
        [SugarColumn(ColumnName = "node")]
        public int Node { get; set; }

        /// <summary>
        /// IsIgnore keeps this property out of CodeFirst table creation and out of inserts and
        /// queries, so its value is lost on a save-and-load round trip and comes back as zero.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public int Ns { get; set; }

        /// <summary>
        /// Also ignored by SqlSugar; being a short, it holds at most 32767.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public short IndexTotal { get; set; }

        /// <summary>
        /// Float fields are compared with exact ==, so 12.5f and 12.50001f are unequal. LoadCase,
        /// Id, ProjectId, AnalyticalId, PhysicalId, Physical and Analytical are not compared at
        /// all.
        /// </summary>
        public bool Equals(MemberForceInfo other)
        {
            // A null argument yields false instead of throwing.
            if (other == null) return false;

            // StartEnd uses ordinal string comparison, so a difference only in letter case makes
            // two rows unequal.
            return StartEnd == other.StartEnd &&
                   N == other.N && Fy == other.Fy && Fz == other.Fz &&
                   Mx == other.Mx && My == other.My && Mz == other.Mz &&
                   Ry == other.Ry && Rz == other.Rz && Mw == other.Mw &&
                   Node == other.Node;
        }

        // 添加GetHashCode确保在某些场景下的一致性
        public override int GetHashCode()
        {
            // 简单的组合哈希码
            string hashString = $"{StartEnd}|{N}|{Fy}|{Fz}|{Mx}|{My}|{Mz}|{Ry}|{Rz}|{Mw}|{Node}";
            // The hash is taken over the same fields Equals uses, joined with "|" into one string.
            // String hash codes are randomized per process in .NET, so this value must not be
            // stored or compared across runs.
            return hashString.GetHashCode();
        }
    }
}
