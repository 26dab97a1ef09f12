/*
 * Sends a prepared System.Net.Mail MailMessage synchronously.
 */
using System.Net.Mail;

namespace MelroVan.BL.Services
{
    public interface IMailService
    {
        void Send(MailMessage message);
    }
}
