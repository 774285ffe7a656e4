using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Models.ActionResults
{
    /// <summary>
    /// One page of a project's member forces
    /// </summary>
    public class MemberForcesActionResult
    {
        public IEnumerable<MemberForceInfo> Value { get; set; } = [];
        public int Page { get; set; }
        public int Size { get; set; }
        public int TotalEntries { get; set; }
    }
}
