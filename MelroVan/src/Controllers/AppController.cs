/*
 * Asks the host to stop the application through its lifetime service and returns a confirmation
 * message. StopApplication only requests a graceful shutdown, so the message is sent while the
 * shutdown goes on.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;

namespace MelroVan.Controllers
{
    public class AppController : Controller
    {
        private IApplicationLifetime ApplicationLifetime { get; set; }

        public AppController(IApplicationLifetime appLifetime)
        {
            ApplicationLifetime = appLifetime;
        }

        public string Restart()
        {
            ApplicationLifetime.StopApplication();

            return "The service has been restarted.";
        }
    }
}
