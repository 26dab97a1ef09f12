/*
 * Renders the error page view for the Index action.
 */
using Microsoft.AspNetCore.Mvc;

namespace MelroVan.Controllers
{
    public class ErrorController : Controller
    {
        public IActionResult Index()
        {
            return View();
        }

    }
}
