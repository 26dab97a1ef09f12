/*
 * Sends one text message to one number, asynchronously.
 */
using System.Threading.Tasks;

namespace MelroVan.BL.Services
{
    public interface ISmsSender
    {
        Task SendSmsAsync(string number, string message);
    }
}
