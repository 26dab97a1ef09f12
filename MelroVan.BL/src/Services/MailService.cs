/*
 * Sends a mail message through an SMTP client built from settings on each call. It signs in with
 * the configured user name and password when a user name is set, and otherwise with default
 * credentials. The stored password is unprotected with a data protector when possible and used as
 * stored when unprotecting fails.
 */
using System;
using System.Net;
using System.Net.Mail;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using MelroVan.Interfaces;
using System.Diagnostics.CodeAnalysis;

namespace MelroVan.BL.Services
{
    public class MailService : IMailService
    {
        private readonly IConfigurationRoot _configuration;
        private readonly IDataProtector _protector;

        public MailService(IConfigurationRoot configuration, IDataProtectionProvider dpProvider)
        {
            _configuration = configuration;
            // Unprotect succeeds only for data protected under this same purpose string.
            _protector = dpProvider.CreateProtector("MelroVan.Controllers.SettingsController");
        }

        [ExcludeFromCodeCoverage]
        public void Send(MailMessage message)
        {
            using (var client = new SmtpClient())
            {
                client.Host = _configuration[SettingKeys.SmtpServer];
                // Missing port and SSL settings default to 25 and false; malformed values make
                // Convert.ToInt32 or bool.Parse throw.
                client.Port = Convert.ToInt32(_configuration[SettingKeys.SmtpPort] ?? "25");
                client.EnableSsl = bool.Parse(_configuration[SettingKeys.SmtpUseSsl] ?? "false");


                client.DeliveryMethod = SmtpDeliveryMethod.Network;

                if (string.IsNullOrWhiteSpace(_configuration[SettingKeys.SmtpUsername]))
                {
                    // no credentials
                    client.UseDefaultCredentials = true;
                }
                else
                {
                    client.UseDefaultCredentials = false;

                    var password = _configuration[SettingKeys.SmtpPassword];

                    // password may not be encrypted
                    try
                    {
                        password = _protector.Unprotect(password);
                    }
                    catch
                    {
                        // not a big deal, use the password 'as is'
                    }

                    client.Credentials = new NetworkCredential(_configuration[SettingKeys.SmtpUsername], password);
                }

                // The sender always comes from the SmtpFrom setting, replacing any From the caller
                // set, and is also added to the reply-to list.
                message.From = new MailAddress(_configuration[SettingKeys.SmtpFrom]);
                message.ReplyToList.Add(message.From);


                // Send an email
                client.Send(message);
            }
        }
    }
}
