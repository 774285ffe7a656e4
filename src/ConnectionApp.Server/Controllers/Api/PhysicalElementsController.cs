using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;
using ConnectionApp.Server.Models.Data;
using SqlSugar;
using ConnectionApp.Server.Models.Api;


namespace ConnectionApp.Server.Controllers.Api
{
    /// <summary>
    /// Every action logs its request, catches any exception and answers 500 with the fixed text
    /// "Internal server error", so exception details stay in the log and never reach the client.
    /// </summary>
    [ApiController]
    [Route("api/physical-elements")]
    public class PhysicalElementsController : BaseController<PhysicalElementsController>
    {
        public PhysicalElementsController(ILogger<PhysicalElementsController> logger, IDataService dataService,
            IConfiguration configuration, IServiceProvider serviceProvider)
            : base(logger, dataService, configuration, serviceProvider)
        { }

        /// <summary>
        /// Retrieves all physical elements.
        /// </summary>
        /// <response code="200">Returns the list of all physical elements.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<PhysicalElementInfo>>> GetPhysicalElements()
        {
            LogInformation("Getting all physical elements");
            try
            {
                var physicalElements = await DataService.GetAllAsync<PhysicalElementInfo>();
                return Ok(physicalElements);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error getting all physical elements");
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Retrieves physical elements by their project ID, including their group data.
        /// </summary>
        /// <param name="id">The project ID to filter physical elements by.</param>
        /// <returns>
        /// A response object containing an OK status and a list of detailed physical element data specific to the provided project ID.
        /// </returns>
        /// <response code="200">Returns the list of physical elements with their detailed data for the specified project ID.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpGet("project/{id}")]
        public async Task<ActionResult<object>> GetPhysicalElementsByProjectId(string id)
        {
            LogInformation($"Getting all physical elements of project with ID {id}");
            try
            {
                // The connection is disposed when the method returns, so the query must be fully
                // materialised with ToListAsync before that.
                using var connection = DataService.Connection;

                var forces = new List<MemberForceInfo>();

                // A left join keeps elements that have no matching group; for them the group
                // columns come back empty. Only pe.ProjectId is filtered, so groups are not
                // checked against the project. TotalForces and IndexedForces are constants in the
                // projection and are never copied into the result.
                var query = await connection
                    .Queryable<PhysicalElementInfo, PhysicalElementGroupInfo>(
                        (pe, peg) => new JoinQueryInfos(JoinType.Left, pe.GroupId == peg.GroupId))
                    .Where((pe, peg) => pe.ProjectId == id)
                    .Select((pe, peg) => new
                    {
                        pe.Id,
                        pe.ProjectId,
                        pe.PhysicalElement,
                        pe.Profile,
                        pe.Length,
                        pe.Material,
                        pe.NamePhysical,
                        pe.StartMainPhysical,
                        pe.StartCondition,
                        pe.StartMainProfile,
                        pe.StartMainName,
                        pe.StartAnalytical,
                        pe.EndMainPhysical,
                        pe.EndCondition,
                        pe.EndMainProfile,
                        pe.EndMainName,
                        pe.EndAnalytical,
                        pe.AllAnalyticals,
                        pe.StartPhysicalElements,
                        pe.EndPhysicalElements,
                        peg.GroupName,
                        peg.GroupId,
                        TotalForces = 0,
                        IndexedForces = 0
                    })
                    .ToListAsync();

                var physicalData = new List<PhysicalElementFullData>();

                // Rows are anonymous objects read through dynamic in CreatePhysicalData, so a
                // property renamed here but not there compiles and then fails at run time inside
                // the try, which gives a 500.
                foreach (var item in query)
                {
                    physicalData.Add(CreatePhysicalData(item, forces));
                }

                return Ok(physicalData);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error getting all physical elements for project", id);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Copies the projected columns by name through dynamic binding. Each name read here must
        /// exist in the anonymous projection above, or the call throws at run time.
        /// </summary>
        private PhysicalElementFullData CreatePhysicalData(dynamic value, List<MemberForceInfo> forces)
        {
            return new PhysicalElementFullData
            {
                Id = value.Id,
                ProjectId = value.ProjectId,
                PhysicalElement = value.PhysicalElement,
                Profile = value.Profile,
                Length = value.Length,
                Material = value.Material,
                NamePhysical = value.NamePhysical,
                StartMainPhysical = value.StartMainPhysical,
                StartCondition = value.StartCondition,
                StartMainProfile = value.StartMainProfile,
                StartMainName = value.StartMainName,
                StartAnalytical = value.StartAnalytical,
                EndMainPhysical = value.EndMainPhysical,
                EndCondition = value.EndCondition,
                EndMainProfile = value.EndMainProfile,
                EndMainName = value.EndMainName,
                EndAnalytical = value.EndAnalytical,
                AllAnalyticals = value.AllAnalyticals,
                StartPhysicalElements = value.StartPhysicalElements,
                EndPhysicalElements = value.EndPhysicalElements,
                GroupName = value.GroupName,
                GroupId = value.GroupId
            };
        }

        /// <summary>
        /// Retrieves a specific physical element by its ID.
        /// </summary>
        /// <param name="id">The ID of the physical element to retrieve.</param>
        /// <response code="200">Returns the requested physical element.</response>
        /// <response code="404">If the physical element with the specified ID is not found.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpGet("{id}")]
        public async Task<ActionResult<PhysicalElementInfo>> GetPhysicalElement(string id)
        {
            LogInformation($"Getting physical element with ID {id}");
            try
            {
                var physicalElement = await DataService.GetByIdAsync<PhysicalElementInfo>(id);
                if (physicalElement == null)
                {
                    LogWarning($"Physical element with ID {id} not found.");
                    return NotFound();
                }
                return Ok(physicalElement);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error getting physical element", id);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Retrieves all physical element groups.
        /// </summary>
        /// <response code="200">Returns the list of all physical element groups.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpGet("groups")]
        public async Task<ActionResult<IEnumerable<PhysicalElementGroupInfo>>> GetPhysicalElementGroups()
        {
            LogInformation("Getting all physical element groups");
            try
            {
                var physicalElementGroups = await DataService.GetAllAsync<PhysicalElementGroupInfo>();
                return Ok(Core.Utils.SortGroups(physicalElementGroups.ToList()));
            }
            catch (Exception ex)
            {
                LogError(ex, "Error getting all physical element groups");
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Retrieves all physical element groups by their physical ID.
        /// </summary>
        /// <param name="id">The ID of the physical to get their groups.</param>
        /// <response code="200">Returns the list of all physical elements groups for the specified physical ID.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpGet("groups/physical/{id}")]
        public async Task<ActionResult<IEnumerable<PhysicalElementGroupInfo>>> GetPhysicalElementGroupsByPhysicalId(string id)
        {
            LogInformation($"Getting all physical element groups of physical with ID {id}");
            try
            {
                // A missing element does not produce 404. The group lookup then uses string.Empty
                // for group_id, and the response is still 200.
                var physicalElement = await DataService.GetByIdAsync<PhysicalElementInfo>(id);
                var physicalElementGroups = await DataService.GetByColumnValueAsync<PhysicalElementGroupInfo>("group_id", physicalElement?.GroupId ?? string.Empty);
                return Ok(Core.Utils.SortGroups(physicalElementGroups.ToList()));
            }
            catch (Exception ex)
            {
                LogError(ex, "Error getting all physical element groups for physical", id);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Retrieves all physical element groups by their project ID.
        /// </summary>
        /// <param name="id">The ID of the project to get their physicals groups.</param>
        /// <response code="200">Returns the list of all physical elements groups for the specified project ID.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpGet("groups/project/{id}")]
        public async Task<ActionResult<IEnumerable<PhysicalElementGroupInfo>>> GetPhysicalElementGroupsByProjectId(string id)
        {
            LogInformation($"Getting all physical element groups of project with ID {id}");
            try
            {
                var physicalElementGroups = await DataService.GetByColumnValueAsync<PhysicalElementGroupInfo>("project_id", id);
                return Ok(Core.Utils.SortGroups(physicalElementGroups.ToList()));
            }
            catch (Exception ex)
            {
                LogError(ex, "Error getting all physical element groups for project", id);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Changes the group of multiple physicals in a specified project.
        /// </summary>
        /// <param name="projectId">The project id.</param>
        /// <param name="newGroupName">The new group name to assign to the physicals.</param>
        /// <param name="physicalIds">The physicals to change their group.</param>
        /// <response code="200">If the group of the specified physicals was successfully changed.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpPost("groups/project/{projectId}/change/{newGroupName}")]
        public async Task<IActionResult> ChangeGroupOfPhysicalElements(string projectId, string newGroupName, int[] physicalIds)
        {
            LogInformation($"Changing group of physicals [{String.Join(',', physicalIds)}] of propject {projectId}");
            try
            {
                // The group is matched by name within the project only. If several rows match, the
                // first is used; if none match, a new one is created.
                var groups = await DataService.GetByColumnsValuesAsync<PhysicalElementGroupInfo>(new Dictionary<string, object>()
                {
                    { "group_name", newGroupName},
                    { "project_id", projectId}
                });

                var group = groups.FirstOrDefault();
                if (group == null)
                {
                    group = new PhysicalElementGroupInfo { GroupName = newGroupName, ProjectId = projectId };
                    // This insert runs outside the later update. If the update fails, the new
                    // group stays in place and the response is 500.
                    await DataService.CreateAsync(group);
                }

                using var connection = DataService.Connection;
                // physicalIds are compared with the PhysicalElement number, not with the Id
                // column. Limiting the query to projectId leaves elements with the same numbers in
                // other projects untouched. Numbers that match nothing are ignored.
                var physicals = await connection.Queryable<PhysicalElementInfo>()
                    .Where(pe => pe.ProjectId == projectId && physicalIds.Contains(pe.PhysicalElement))
                    .ToListAsync();

                foreach (var physical in physicals)
                {
                    // GroupId is read from the group object after CreateAsync, so a newly created
                    // group must have its GroupId set by then.
                    physical.GroupId = group.GroupId;
                }

                // All matched rows are written in one Updateable call.
                await connection.Updateable(physicals.ToArray()).ExecuteCommandAsync();

                return Ok();
            }
            catch (Exception ex)
            {
                LogError(ex, $"Error changing group of physicals [{String.Join(',', physicalIds)}] of propject {projectId}");
                return StatusCode(500, "Internal server error");
            }
        }


        /// <summary>
        /// Updates multiple physicals.
        /// </summary>
        /// <param name="physicalElementsToUpdate">The physicals to be updated.</param>
        /// <response code="200">If the elements were updated successfully.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpPost("update-properites")]
        public async Task<ActionResult> UpdateProperties(PhysicalElementInfo[] physicalElementsToUpdate)
        {
            LogInformation("Updating physical elements properties");

            // An empty array returns 200 before the try block, without any lookups.
            if (physicalElementsToUpdate.Length == 0)
                return Ok();

            try
            {
                // The project is taken from the first element only. Groups are loaded and computed
                // for that project, so every element in the request is treated as belonging to it.
                var projectId = physicalElementsToUpdate[0].ProjectId;
                var newGroups = new List<PhysicalElementGroupInfo>();
                var physicalElements = new List<PhysicalElementInfo>(physicalElementsToUpdate);
                var existingGroups = (await DataService.GetByColumnValueAsync<PhysicalElementGroupInfo>("project_id", projectId)).ToList();
                var retrievedPhysicalElements = await DataService.GetByColumnValueAsync<PhysicalElementInfo>("project_id", projectId);

                // The flag is true here and false in the parser. newGroups starts empty and is
                // filled by Calculate from the project's existing groups and these elements.
                PhysicalElementGroups.Calculate(existingGroups, newGroups, physicalElements, true);

                // New groups are inserted before the elements are updated, so the updated rows
                // refer to groups that already exist.
                if (newGroups.Count > 0)
                    await DataService.CreateMultipleAsync(newGroups);

                await DataService.UpdateMultipleAsync(physicalElements);

                return Ok();
            }
            catch (Exception ex)
            {
                LogError(ex, "Error creating new physical element");
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Creates a new physical element.
        /// </summary>
        /// <param name="physicalElement">The physical element data to be created.</param>
        /// <response code="201">Returns the newly created physical element.</response>
        /// <response code="400">If the provided data is invalid.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpPost]
        public async Task<ActionResult<PhysicalElementInfo>> PostPhysicalElement(PhysicalElementInfo physicalElement)
        {
            if (physicalElement == null)
            {
                LogWarning("Invalid physical element data provided");
                return BadRequest("Invalid data");
            }
            LogInformation("Creating new physical element");
            try
            {
                await DataService.CreateAsync(physicalElement);
                // The 201 Location header points to GetPhysicalElement using the Id that the
                // element has after CreateAsync.
                return CreatedAtAction(nameof(GetPhysicalElement), new { id = physicalElement.Id }, physicalElement);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error creating new physical element");
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Creates new physical elements.
        /// </summary>
        /// <param name="physicalElements">The physical elements data to be created.</param>
        /// <response code="201">Returns the newly created physical elements.</response>
        /// <response code="400">If the provided data is invalid.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpPost("batch")]
        public async Task<ActionResult<IEnumerable<PhysicalElementInfo>>> PostPhysicalElements(IEnumerable<PhysicalElementInfo> physicalElements)
        {
            // Both a null body and an empty sequence give 400.
            if (physicalElements == null || !physicalElements.Any())
            {
                LogWarning("Invalid physical elements data provided");
                return BadRequest("Invalid data");
            }
            LogInformation("Creating new physical elements");
            try
            {
                await DataService.CreateMultipleAsync(physicalElements);
                // Location points to the list endpoint, because the batch has no single id; the
                // body is the request sequence itself.
                return CreatedAtAction(nameof(GetPhysicalElements), physicalElements);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error creating new physical elements");
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Updates an existing physical element.
        /// </summary>
        /// <param name="physicalElement">The physical element data to be updated.</param>
        /// <response code="204">If the physical element was updated successfully.</response>
        /// <response code="400">If the provided data is invalid.</response>
        /// <response code="404">If the physical element to be updated is not found.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpPut]
        public async Task<IActionResult> PutPhysicalElement(PhysicalElementInfo physicalElement)
        {
            if (physicalElement == null)
            {
                LogWarning("Invalid physical element data provided");
                return BadRequest("Invalid data");
            }
            LogInformation($"Updating physical element with ID {physicalElement.Id}");
            try
            {
                // The existence check makes a missing Id return 404. UpdateAsync then writes the
                // request body as a whole, not merged with the stored row.
                var existingPhysicalElement = await DataService.GetByIdAsync<PhysicalElementInfo>(physicalElement.Id);
                if (existingPhysicalElement == null)
                {
                    LogWarning($"Physical element with ID {physicalElement.Id} not found.");
                    return NotFound();
                }
                await DataService.UpdateAsync(physicalElement);
                return NoContent();
            }
            catch (Exception ex)
            {
                LogError(ex, "Error updating physical element", physicalElement.Id);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Deletes a specific physical element by its ID.
        /// </summary>
        /// <param name="id">The ID of the physical element to delete.</param>
        /// <response code="204">If the physical element was deleted successfully.</response>
        /// <response code="404">If the physical element to be deleted is not found.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePhysicalElement(string id)
        {
            LogInformation($"Deleting physical element with ID {id}");
            try
            {
                var physicalElement = await DataService.GetByIdAsync<PhysicalElementInfo>(id);
                if (physicalElement == null)
                {
                    LogWarning($"Physical element with ID {id} not found.");
                    return NotFound();
                }
                // The lookup before the delete is what turns an unknown id into 404 rather than
                // 204.
                await DataService.DeleteAsync<PhysicalElementInfo>(id);
                return NoContent();
            }
            catch (Exception ex)
            {
                LogError(ex, "Error deleting physical element", id);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Deletes all physical elements of a specific project by its ID.
        /// </summary>
        /// <param name="id">The ID of the project to delete its physical elements.</param>
        /// <response code="204">If the physical elements was deleted successfully.</response>
        /// <response code="500">If an internal server error occurred.</response>
        [HttpDelete("project/{id}")]
        public async Task<IActionResult> DeletePhysicalElementsByProject(string id)
        {
            LogInformation($"Deleting physical elements of project with ID {id}");
            try
            {
                // Only physical element rows are removed, and the answer is 204 even when nothing
                // matched. The project's groups are not deleted here.
                await DataService.DeleteByColumnValueAsync<PhysicalElementInfo>("project_id", id);

                return NoContent();
            }
            catch (Exception ex)
            {
                LogError(ex, "Error deleting physical elements of project", id);
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Classifies a member by its coordinate deltas with Z as the vertical axis and a tolerance
        /// of 1e-6. The labels differ from DetermineElementType in BaseParser, which treats Y as
        /// vertical and returns "Beam" and "Column". Examples: (0,0,0)→(5,0,0) gives BEAM,
        /// (0,0,0)→(0,2,3) gives V-BRACES, and (0,0,0)→(3,4,0) gives UNKNOWN.
        /// </summary>
        string GetElementType(GeometryInfo start, GeometryInfo end)
        {
            float dx = end.X - start.X;
            float dy = end.Y - start.Y;
            float dz = end.Z - start.Z;
            const double eps = 1e-6;
            bool noDx = Math.Abs(dx) < eps;
            bool noDy = Math.Abs(dy) < eps;
            bool noDz = Math.Abs(dz) < eps;

            // A horizontal member that moves along both X and Y, or along neither, falls through
            // both checks to UNKNOWN.
            if (noDz)
            {
                // BEAM: horizontal, it has a dx but no dy
                if (!noDx & noDy)
                    return "BEAM";

                // H-BRACES: horizontal, it has a dy but no dx
                if (noDx && !noDy)
                    return "H-BRACES";
            }
            else
            {
                // COLUMN: only a dz
                if (noDx & noDy)
                    return "COLUMN";

                // V-BRACES: a dz together with a dx or dy
                return "V-BRACES";
            }

            return "UNKNOWN";
        }
    }
}
