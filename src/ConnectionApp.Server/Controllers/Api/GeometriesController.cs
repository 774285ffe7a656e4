/*
 * Exposes HTTP endpoints that read, create, replace and delete GeometryInfo records through the
 * inherited DataService, using the base class's logging helpers. Each action logs the request,
 * makes its data calls inside a try block, and turns any exception into a 500 with a fixed
 * message, so the exception details appear only in the log. Replacing and deleting a single record
 * first load it by id, so a missing record returns 404 before UpdateAsync or DeleteAsync is
 * called. Reads and deletes scoped to a project filter on the "project_id" column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ConnectionApp.Server.Controllers.Api {
    /// <summary>
    /// The [controller] token takes the class name without its Controller suffix, so these routes
    /// sit under api/Geometries.
    /// </summary>
    [Route("api/[controller]")]
    public class GeometriesController : BaseController<GeometriesController> {
        public GeometriesController(ILogger<GeometriesController> logger, IDataService dataService, IConfiguration configuration, IServiceProvider serviceProvider)
            : base(logger, dataService, configuration, serviceProvider) {
        }

        [HttpGet()]
        public async Task<ActionResult<IEnumerable<GeometryInfo>>> GetGeometries() {
            LogInformation("Getting all geometries");

            try {
                IEnumerable<GeometryInfo> geometries = await DataService.GetAllAsync<GeometryInfo>();

                return Ok(geometries);
            }
            catch (Exception ex) {
                LogError(ex, "Error getting all geometries");

                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// The route value is named projectId but is used as the geometry's own id. PostGeometry's
        /// CreatedAtAction passes its route value under that same name, so renaming it here means
        /// changing it there too.
        /// </summary>
        [HttpGet("{projectId}")]
        public async Task<ActionResult<GeometryInfo>> GetGeometry(string projectId) {
            LogInformation($"Getting geometry with ID {projectId}");

            try {
                // A null result means no record has this id, and the code below maps that to 404.
                GeometryInfo? geometry = await DataService.GetByIdAsync<GeometryInfo>(projectId);

                if (geometry == null) {
                    LogWarning("Geometry not found", projectId);

                    return NotFound();
                }

                return Ok(geometry);
            }
            catch (Exception ex) {
                LogError(ex, "Error getting geometry", projectId);

                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("project/{id}")]
        public async Task<ActionResult<IEnumerable<GeometryInfo>>> GetGeometriesByProject(string id) {
            LogInformation($"Getting geometries of project with ID {id}");

            try {
                IEnumerable<GeometryInfo>? geometries = await DataService.GetByColumnValueAsync<GeometryInfo>("project_id", id);

                // Only a null result maps to 404. An empty sequence passes this check and returns
                // 200 with an empty array.
                if (geometries == null) {
                    LogWarning("Geometries of project not found", id);

                    return NotFound();
                }

                return Ok(geometries);
            }
            catch (Exception ex) {
                LogError(ex, "Error getting geometries of project", id);

                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost()]
        public async Task<ActionResult<GeometryInfo>> PostGeometry(GeometryInfo geometry) {
            // A null geometry is rejected with 400 before any logging or data access.
            if (geometry == null) {
                LogWarning("Invalid geometry data provided");

                return BadRequest("Invalid data");
            }

            LogInformation("Creating new geometry");

            try {
                await DataService.CreateAsync(geometry);

                // The Location header points at GetGeometry using geometry.Id, which is read after
                // CreateAsync has run. The response body is the same object that was passed in.
                return CreatedAtAction("GetGeometry", new { projectId = geometry.Id }, geometry);
            }
            catch (Exception ex) {
                LogError(ex, "Error creating new geometry");

                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost("batch")]
        public async Task<ActionResult<IEnumerable<GeometryInfo>>> PostGeometries(IEnumerable<GeometryInfo> geometries) {
            // Both a null body and an empty list are rejected. For example, posting [] fails the
            // Any() check and returns 400 without calling the data service.
            if (geometries == null || !geometries.Any()) {
                LogWarning("Invalid geometries data provided");

                return BadRequest("Invalid data");
            }

            LogInformation("Creating new geometries");

            try {
                await DataService.CreateMultipleAsync(geometries);

                // No route values are given, so the Location header points at the collection route
                // and the body echoes the submitted list.
                return CreatedAtAction("GetGeometries", geometries);
            }
            catch (Exception ex) {
                LogError(ex, "Error creating new geometries");

                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPut()]
        public async Task<IActionResult> PutGeometry(GeometryInfo geometry) {
            if (geometry == null) {
                LogWarning("Invalid geometry data provided");

                return BadRequest("Invalid data");
            }

            LogInformation($"Updating geometry with ID {geometry.Id}");

            try {
                // The existing record is loaded only to confirm it exists. Its contents are never
                // merged into the update, so the incoming object's full state is what gets
                // written.
                GeometryInfo? existingGeometry = await DataService.GetByIdAsync<GeometryInfo>(geometry.Id);

                if (existingGeometry == null) {
                    LogWarning("Geometry not found", geometry.Id);

                    return NotFound();
                }

                await DataService.UpdateAsync(geometry);

                return NoContent();
            }
            catch (Exception ex) {
                LogError(ex, "Error updating geometry", geometry.Id);

                return StatusCode(500, "Internal server error");
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteGeometry(string id) {
            LogInformation($"Deleting geometry with ID {id}");

            try {
                // The lookup is a separate call from DeleteAsync, so the 404 case is decided
                // before anything is removed.
                GeometryInfo? geometry = await DataService.GetByIdAsync<GeometryInfo>(id);

                if (geometry == null) {
                    LogWarning("Geometry not found", id);

                    return NotFound();
                }

                await DataService.DeleteAsync<GeometryInfo>(id);

                return NoContent();
            }
            catch (Exception ex) {
                LogError(ex, "Error deleting geometry", id);

                return StatusCode(500, "Internal server error");
            }
        }

        [HttpDelete("project/{id}")]
        public async Task<IActionResult> DeleteGeometriesByProject(string id) {
            LogInformation($"Deleting geometries of project with ID {id}");

            try {
                // Unlike the single delete, there is no existence check. A project id that matches
                // no rows still returns 204 unless the data service throws.
                await DataService.DeleteByColumnValueAsync<GeometryInfo>("project_id", id);

                return NoContent();
            }
            catch (Exception ex) {
                LogError(ex, "Error deleting geometries of project", id);

                return StatusCode(500, "Internal server error");
            }
        }
    }
}
