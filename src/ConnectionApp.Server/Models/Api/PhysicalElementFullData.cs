using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Models.Api
{
    /// <summary>
    /// Physical element with the name of its group
    /// </summary>
    public class PhysicalElementFullData : PhysicalElementInfo
    {
        public string? GroupName { get; set; }
    }
}
