/*
 * Handles HTTP requests for projects: fetching one by ID, creating one, and importing uploaded
 * export files into an existing one. Every action logs its start, works through DataService and
 * maps the outcome to a status code. An ID with no project gives 404, and an unexpected exception
 * gives 500 with a fixed message. The import action builds the parser that matches the project's
 * Software value and hands it every uploaded file in one call. It turns an ArgumentException into
 * 400 with that exception's message.
 */
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Data;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Mvc;

namespace ConnectionApp.Server.Controllers.Api
{
    /// <summary>
    /// The [controller] token becomes Projects, so the routes read api/Projects, api/Projects/{id}
    /// and api/Projects/{id}/import.
    /// </summary>
    [Route("api/[controller]")]
    public class ProjectsController : BaseController<ProjectsController>
    {
        public ProjectsController(ILogger<ProjectsController> logger, IDataService dataService, IConfiguration configuration, IServiceProvider serviceProvider)
            : base(logger, dataService, configuration, serviceProvider)
        {
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<ProjectInfo>> GetProject(string id)
        {
            LogInformation($"Getting project with ID {id}");

            try
            {
                ProjectInfo? project = await DataService.GetByIdAsync<ProjectInfo>(id);

                if (project == null)
                {
                    LogWarning("Project not found", id);

                    return NotFound();
                }

                return Ok(project);
            }
            catch (Exception ex)
            {
                // The exception's detail goes only to the log, and the client gets a generic body.
                LogError(ex, "Error getting project", id);

                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost()]
        public async Task<ActionResult<ProjectInfo>> PostProject(ProjectInfo project)
        {
            LogInformation("Creating new project");

            try
            {
                // Model binding runs ProjectInfo's constructor first, so Id is a new GUID unless
                // the request body sets one.
                await DataService.CreateAsync(project);

                // Answers 201 with the project and a Location header built from GetProject's route
                // and this Id.
                return CreatedAtAction("GetProject", new { id = project.Id }, project);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error creating new project");

                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Replaces the project's data with what its software's CSV exports hold.
        /// </summary>
        /// <param name="id">The project ID.</param>
        /// <param name="files">The exported files, in the order that the project's parser reads them.</param>
        /// <param name="loadCaseRanges">STAAD only: the load cases to import; none means all.</param>
        [HttpPost("{id}/import")]
        public async Task<IActionResult> ImportProject(string id, [FromForm] List<IFormFile> files,
            [FromForm(Name = "load_case_ranges")] LoadCaseRange[]? loadCaseRanges)
        {
            LogInformation($"Importing files of project with ID {id}");

            try
            {
                ProjectInfo? project = await DataService.GetByIdAsync<ProjectInfo>(id);

                if (project == null)
                {
                    LogWarning("Project not found", id);

                    return NotFound();
                }

                BaseParser parser;
                // The match is exact and case-sensitive, so a value such as "Lira" falls to the
                // default branch.
                switch (project.Software)
                {
                    case "lira":
                        parser = new LiraParser(id, Logger, DataService, _serviceProvider);
                        break;
                    case "staad":
                        // A missing load_case_ranges field binds to null, so it becomes an empty
                        // array here.
                        parser = new StaadParser(id, Logger, DataService, _serviceProvider) { LoadCaseRanges = loadCaseRanges ?? [] };
                        break;
                    case "sap2000":
                        parser = new Sap2000Parser(id, Logger, DataService, _serviceProvider);
                        break;
                    default:
                        LogWarning($"Unknown software {project.Software}", id);

                        return BadRequest($"Unknown software {project.Software}");
                }

                await parser.ParseFiles(files);

                return Ok();
            }
            catch (ArgumentException ex)
            {
                // This catch must come before the general one, as C# requires for a more specific
                // exception type. Its message is sent back to the client unchanged.
                LogWarning(ex.Message, id);

                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                LogError(ex, "Error importing files of project", id);

                return StatusCode(500, "Internal server error");
            }
        }
    }
}
