/*
 * Serves member-force records over HTTP, with every endpoint working from one in-memory list per
 * project. LoadOrGetFromCache is the shared path: it looks up a cache service resolved from the
 * service provider and, on a miss, reads all of the project's rows from the data service and
 * stores them. Endpoints then page that list, narrow it to a physical element or a named element
 * group, or pick the rows for one node and load case. Any failure is logged and turned into a 500
 * response.
 */
using Microsoft.AspNetCore.Mvc;
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.ActionResults;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Controllers.Api
{
    [Route("api/member-forces")]
    public class MemberForcesController : BaseController<MemberForcesController>
    {
        /// <summary>
        /// All dependencies go to the base controller; the service provider kept there is what
        /// LoadOrGetFromCache uses to resolve the cache service on each call.
        /// </summary>
        public MemberForcesController(ILogger<MemberForcesController> logger, IDataService dataService, Microsoft.Extensions.Configuration.IConfiguration configuration, IServiceProvider serviceProvider) : base(logger, dataService, configuration, serviceProvider)
        {
        }

        /// <summary>
        /// Returns the full member-force list for one project, building a fresh List from the
        /// cached sequence so callers can filter or reassign without touching the cached object.
        /// </summary>
        private async Task<List<MemberForceInfo>> LoadOrGetFromCache(string projectId)
        {
            try
            {
                var memberForcesCacheKey = Utils.CombineToString(projectId, nameof(MemberForceInfo));
                var memberForcesCacheService = _serviceProvider.GetRequiredService<InMemoryCacheService<string, IEnumerable<MemberForceInfo>>>();
                memberForcesCacheService.TryGetValue(memberForcesCacheKey, out IEnumerable<MemberForceInfo> cachedMemberForces);

                // A missing entry and an empty entry both count as a miss, so a project with no
                // member forces queries the data service on every request.
                if (cachedMemberForces == null || cachedMemberForces.Count() == 0)
                {
                    cachedMemberForces = await DataService.GetByColumnValueAsync<MemberForceInfo>("project_id", projectId);
                    memberForcesCacheService.Add(memberForcesCacheKey, cachedMemberForces);
                }

                return cachedMemberForces.ToList();
            }
            catch (System.Exception ex)
            {
                // The error is logged here and rethrown, so each endpoint's own catch logs it
                // again before answering 500.
                LogError(ex, "Error getting all member forces");
                throw;
            }
        }

        [HttpGet("project/{projectId}")]
        public async Task<ActionResult<MemberForcesActionResult>> GetMemberForcesByProject(string projectId, [FromQuery] int page = 0, [FromQuery] int size = 100)
        {
            LogInformation("Getting all member forces");
            try
            {
                // Paging happens in memory after the whole project list is loaded; the store is
                // not queried per page.
                var cachedMemberForces = await LoadOrGetFromCache(projectId);
                var memberForcesActionResult = new MemberForcesActionResult
                {
                    Value = cachedMemberForces
                        .Skip(size * page)
                        .Take(size),
                    Page = page,
                    Size = size,
                    TotalEntries = cachedMemberForces.Count
                };
                return Ok(memberForcesActionResult);
            }
            catch (System.Exception ex)
            {
                LogError(ex, "Error getting all member forces");
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("physical/{physicalId}")]
        public async Task<ActionResult<IEnumerable<MemberForceInfo>>> GetMemberForcesByPhysical(string physicalId)
        {
            LogInformation("Getting all member forces by physical id");
            try
            {
                // The element is looked up by id alone; its ProjectId then chooses which project's
                // cached list to search.
                var physicalElement = await DataService.GetByIdAsync<PhysicalElementInfo>(physicalId);
                if (physicalElement == null)
                {
                    return NotFound();
                }
                var memberForces = await LoadOrGetFromCache(physicalElement.ProjectId);
                // Passes the flag false for a single element, whereas the group endpoint passes
                // true for a list of elements.
                memberForces = MemberForceIndex.Calculate(memberForces, physicalElement, false).ToList();
                return memberForces;
            }
            catch (System.Exception ex)
            {
                LogError(ex, "Error getting member forces by physical id");
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("project/{projectId}/group/{groupName}")]
        public async Task<ActionResult<IEnumerable<MemberForceInfo>>> GetMemberForcesByPhysicalGroup(string projectId, string groupName)
        {
            LogInformation("Getting all member forces by physical id");
            try
            {
                var groups = await DataService.GetByColumnsValuesAsync<PhysicalElementGroupInfo>(new Dictionary<string, object>() {
                    { "project_id", projectId },
                    { "group_name", groupName }
                });
                // If several groups share the name within the project, only the first one returned
                // is used.
                var group = groups.FirstOrDefault();
                if (group == null) {
                    return NotFound($"Group with name {groupName} not found");
                }
                // Elements are matched on both project and group id, so only members of the found
                // group in this project are kept.
                var physicals = await DataService.GetByColumnsValuesAsync<PhysicalElementInfo>(new Dictionary<string, object>() {
                    { "project_id", projectId },
                    { "group_id", group.GroupId }
                });
                var physicalList = physicals
                .ToList();
                var memberForces = await LoadOrGetFromCache(projectId);

                // Unlike the no-index endpoint, selection here is left to
                // MemberForceIndex.Calculate rather than a plain id match.
                return MemberForceIndex.Calculate(memberForces, physicalList, true).ToList();
            }
            catch (System.Exception ex)
            {
                LogError(ex, "Error getting member forces by physical id");
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("project/{projectId}/group/{groupName}/no-index")]
        public async Task<ActionResult<IEnumerable<MemberForceInfo>>> GetMemberForcesByPhysicalGroupNoIndex(string projectId, string groupName)
        {
            LogInformation("Getting all member forces by physical id");
            try
            {
                var groups = await DataService.GetByColumnsValuesAsync<PhysicalElementGroupInfo>(new Dictionary<string, object>() {
                    { "project_id", projectId },
                    { "group_name", groupName }
                });
                var group = groups.FirstOrDefault();
                if (group == null) {
                    return NotFound($"Group with name {groupName} not found");
                }
                var physicals = await DataService.GetByColumnsValuesAsync<PhysicalElementInfo>(new Dictionary<string, object>() {
                    { "project_id", projectId },
                    { "group_id", group.GroupId }
                });
                var physicalList = physicals
                .ToList();
                // Collects each element's PhysicalElement value; member forces are kept when their
                // Physical field equals one of these.
                var physicalIds = physicalList.Select(i => i.PhysicalElement).ToList();
                var memberForces = await LoadOrGetFromCache(projectId);
                var results = memberForces
                .Where(mf => physicalIds.Contains(mf.Physical))
                .Distinct()
                .ToList();

                return results;
            }
            catch (System.Exception ex)
            {
                LogError(ex, "Error getting member forces by physical id");
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("project/{projectId}/node/{node}/loadcase/{loadCase}")]
        public async Task<ActionResult<IEnumerable<MemberForceInfo>>> GetMemberForcesByPointAndLoadcase(string projectId, int node, string loadCase)
        {
            try
            {
                // Both conditions must match exactly: the load case string as given in the route
                // and the node number. No match yields an empty list with a 200 status, not
                // NotFound.
                var memberForces = (await LoadOrGetFromCache(projectId))
                    .Where(mf => mf.LoadCase == loadCase && mf.Node == node)
                    .ToList();

                return memberForces;
            }
            catch (System.Exception ex)
            {
                LogError(ex, "Error getting member forces by physical id");
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
