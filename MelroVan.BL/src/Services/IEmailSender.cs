/*
 * Sends one message with a subject to one email address, asynchronously.
 */
using System.Threading.Tasks;

namespace MelroVan.BL.Services
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string email, string subject, string message);
    }
}
