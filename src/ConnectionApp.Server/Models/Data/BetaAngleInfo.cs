namespace ConnectionApp.Server.Models.Data
{
    /// <summary>
    /// Rotation angle of a bar read from an analysis export
    /// </summary>
    public class BetaAngleInfo
    {
        public int Item { get; set; }
        public float BetaAngle { get; set; }
    }
}
