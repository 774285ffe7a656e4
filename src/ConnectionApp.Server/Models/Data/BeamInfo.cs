namespace ConnectionApp.Server.Models.Data
{
    /// <summary>
    /// Bar read from an analysis export
    /// </summary>
    public class BeamInfo
    {
        public int Item { get; set; }
        public int NodeA { get; set; }
        public int NodeB { get; set; }
        public string Sec { get; set; } = string.Empty;
        public string Material { get; set; } = string.Empty;
        public float Length { get; set; }
    }
}
