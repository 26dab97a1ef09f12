/*
 * Accepts a POST and renders the Index view with the posted form collection as its model.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.Controllers
{
    public class IFrameSampleController : Controller
    {
        [HttpPost]
		[ExcludeFromCodeCoverage]
        public ActionResult Index(IFormCollection formData)
        {
            return View(formData);
        }
    }
}
