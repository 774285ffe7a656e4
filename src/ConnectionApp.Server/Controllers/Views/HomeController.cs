/*
 * Answers GET requests at the site root and at Index by rendering the Index view.
 */
using Microsoft.AspNetCore.Mvc;

namespace ConnectionApp.Server.Controllers.Views
{
    public class HomeController : Controller
    {
        [HttpGet]
        [Route("")]
        [Route("Index")]
        public IActionResult Index()
        {
            return View();
        }
    }
}
