/*
 * Exposes REST endpoints for reading, creating, updating and deleting AnalyticalElementInfo
 * records, one at a time or by project. Each action passes the work to the inherited IDataService
 * and turns the outcome into an HTTP result: 200 or 201 with data, 204 after writes, 404 when a
 * lookup returns null, 400 for null or empty input, and 500 with a fixed message when the service
 * throws. Logging goes through the base class helpers, which append "with ID x" when a non-empty
 * id is passed. [ApiController] binding and the [Authorize] requirement are inherited from
 * BaseController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ConnectionApp.Server.Core;
using ConnectionApp.Server.Models.Tables;

namespace ConnectionApp.Server.Controllers.Api
{
    /// <summary>
    /// The [controller] token resolves to the class name minus "Controller", so every route here
    /// starts with api/AnalyticalElements.
    /// </summary>
    [Route("api/[controller]")]
    public class AnalyticalElementsController : BaseController<AnalyticalElementsController>
    {
        /// <summary>
        /// Passes every dependency to the base class, which stores them in the protected fields the
        /// actions use.
        /// </summary>
        public AnalyticalElementsController(ILogger<AnalyticalElementsController> logger, IDataService dataService, IConfiguration configuration, IServiceProvider serviceProvider) : base(logger, dataService, configuration, serviceProvider)
        {
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<AnalyticalElementInfo>>> GetAnalyticalElements()
        {
            this.LogInformation("Getting all analytical elements");
            
            try
            {
                // Loads the whole table with no paging or filtering.
                var result = await DataService.GetAllAsync<AnalyticalElementInfo>();
                return Ok(result);
            }
            catch (Exception ex)
            {
                this.LogError(ex, "Error getting all analytical elements");
                // The exception details go only to the log; the client always gets the same fixed
                // text.
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<AnalyticalElementInfo>> GetAnalyticalElement(string id)
        {
            this.LogInformation($"Getting analytical element with ID {id}");
            
            try
            {
                var result = await DataService.GetByIdAsync<AnalyticalElementInfo>(id);

                if (result == null)
                {
                    // The id is passed separately so the helper can write, for example,
                    // "Analytical element not found with ID 42"; an empty id logs the message with
                    // no suffix.
                    this.LogWarning($"Analytical element not found", id);
                    return NotFound();
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                this.LogError(ex, $"Error getting analytical element", id);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpGet("project/{id}")]
        public async Task<ActionResult<IEnumerable<AnalyticalElementInfo>>> GetAnalyticalElementsByProject(string id)
        {
            this.LogInformation($"Getting analytical elements of project with ID {id}");

            try
            {
                // "project_id" is passed to the service as a literal column name, so it must match
                // the stored column.
                var result = await DataService.GetByColumnValueAsync<AnalyticalElementInfo>("project_id", id);

                // Only a null result gives 404; if the service returns an empty collection
                // instead, the caller gets 200 with an empty list.
                if (result == null)
                {
                    this.LogWarning($"Analytical elements of project not found", id);
                    return NotFound();
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                this.LogError(ex, $"Error getting analytical elements of project", id);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost]
        public async Task<ActionResult<AnalyticalElementInfo>> PostAnalyticalElement(AnalyticalElementInfo value)
        {
            if (value == null)
            {
                this.LogWarning($"Invalid analytical element data provided");
                return BadRequest("Invalid data");
            }

            this.LogInformation($"Creating new analytical element");

            try
            {
                await DataService.CreateAsync(value);
                // The Location header is built from the single-item GET route using value.Id as
                // read after CreateAsync, so it points at api/AnalyticalElements/{that id}.
                return CreatedAtAction(nameof(GetAnalyticalElement), new { id = value.Id }, value);
            }
            catch (Exception ex)
            {
                this.LogError(ex, $"Error creating new analytical element");
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost("batch")]
        public async Task<ActionResult<IEnumerable<AnalyticalElementInfo>>> PostAnalyticalElements(IEnumerable<AnalyticalElementInfo> value)
        {
            // An empty list is rejected as well as null; Any() only reads the first element to
            // decide.
            if (value == null || !value.Any())
            {
                this.LogWarning($"Invalid analytical elements data provided");
                return BadRequest("Invalid data");
            }

            this.LogInformation($"Creating new analytical elements");

            try
            {
                await DataService.CreateMultipleAsync(value);
                // This two-argument overload takes the action name and the response body, so
                // Location points at the collection route with no id.
                return CreatedAtAction(nameof(GetAnalyticalElements), value);
            }
            catch (Exception ex)
            {
                this.LogError(ex, $"Error creating new analytical elements");
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPut]
        public async Task<IActionResult> PutAnalyticalElement(AnalyticalElementInfo value)
        {
            if (value == null)
            {
                this.LogWarning($"Invalid analytical element data provided");
                return BadRequest("Invalid data");
            }

            this.LogInformation($"Updating analytical element with ID {value.Id}");

            try
            {
                // The id comes from the request body, not the route; the lookup runs before the
                // update so a missing record gives 404 instead of reaching UpdateAsync.
                var item = await DataService.GetByIdAsync<AnalyticalElementInfo>(value.Id);
                if (item == null)
                {
                    this.LogWarning($"Analytical element not found", value.Id);
                    return NotFound();
                }

                await DataService.UpdateAsync(value);

                return NoContent();
            }
            catch (Exception ex)
            {
                this.LogError(ex, $"Error updating analytical element", value.Id);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteAnalyticalElement(string id)
        {
            this.LogInformation($"Deleting analytical element with ID {id}");

            try
            {
                // This uses the same check-then-act pattern as the update, so deleting an unknown
                // id gives 404.
                var item = await DataService.GetByIdAsync<AnalyticalElementInfo>(id);
                if (item == null)
                {
                    this.LogWarning($"Analytical element not found", id);
                    return NotFound();
                }

                await DataService.DeleteAsync<AnalyticalElementInfo>(id);

                return NoContent();
            }
            catch (Exception ex)
            {
                this.LogError(ex, $"Error deleting analytical element", id);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpDelete("project/{id}")]
        public async Task<IActionResult> DeleteAnalyticalElementsByProject(string id)
        {
            this.LogInformation($"Deleting analytical elements of project with ID {id}");

            try
            {
                // No lookup runs first, so the response is 204 whenever the service call completes
                // without throwing, even if no rows matched.
                await DataService.DeleteByColumnValueAsync<AnalyticalElementInfo>("project_id", id);
                return NoContent();
            }
            catch (Exception ex)
            {
                this.LogError(ex, $"Error deleting analytical elements of project", id);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
