namespace ConnectionApp.Server.Models.Data
{
    /// <summary>
    /// Range of load case numbers to import, bounds included
    /// </summary>
    public class LoadCaseRange
    {
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
