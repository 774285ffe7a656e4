/*
 * Holds one node's coordinates and the text codes read into its Conn fields from an export, and
 * measures the straight-line distance to another node.
 */
namespace ConnectionApp.Server.Models.Data
{
    /// <summary>
    /// Node read from an analysis export, with its support conditions
    /// </summary>
    public class NodeInfo
    {
        public int Node { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public string ConnX { get; set; } = string.Empty;
        public string ConnY { get; set; } = string.Empty;
        public string ConnZ { get; set; } = string.Empty;
        public string ConnUX { get; set; } = string.Empty;
        public string ConnUY { get; set; } = string.Empty;
        public string ConnUZ { get; set; } = string.Empty;
        public string ConnW { get; set; } = string.Empty;

        /// <summary>
        /// Euclidean distance in float precision. For example, from (0,0,0) to (3,4,0) it returns
        /// sqrt(9+16+0) = 5.
        /// </summary>
        public float Distance(NodeInfo other)
        {
            float dx = other.X - X;
            float dy = other.Y - Y;
            float dz = other.Z - Z;
            return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
