using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Hangfire;
using MelroVan.DAL.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;

namespace MelroVan.BL.Helpers
{
    /// <summary>
    /// Reads users from an LDAP directory with the "Auth" settings LdapServer (host or host:port),
    /// LdapBaseDn, LdapUsername and LdapPassword; does nothing while LdapServer is not set.
    /// </summary>
    public class LdapHelper : ILdapHelper
    {
        private const string JobId = "SyncLdap";
        private readonly IConfigurationRoot configuration;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly IDataProtector protector;

        public LdapHelper(IConfigurationRoot configuration, UserManager<ApplicationUser> userManager, IDataProtectionProvider dpProvider)
        {
            this.configuration = configuration;
            this.userManager = userManager;
            // Settings with "password" in their key are protected by the settings controller.
            this.protector = dpProvider.CreateProtector("MelroVan.Controllers.SettingsController");
        }

        public bool IsLdapEnabled()
        {
            return !string.IsNullOrWhiteSpace(configuration["LdapServer"]);
        }

        public bool ValidateCredentials(string username, string password)
        {
            if (!IsLdapEnabled() || string.IsNullOrEmpty(password))
            {
                return false;
            }
            try
            {
                using (Connect(new NetworkCredential(username, password)))
                {
                    return true;
                }
            }
            catch (LdapException)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a user (Source "LDAP") for each person of the directory that has no user yet.
        /// </summary>
        public async Task<string> SyncLdap()
        {
            if (!IsLdapEnabled())
            {
                return "LDAP is not configured.";
            }
            var password = configuration["LdapPassword"];
            using (var connection = Connect(new NetworkCredential(configuration["LdapUsername"], string.IsNullOrEmpty(password) ? password : protector.Unprotect(password))))
            {
                var request = new SearchRequest(configuration["LdapBaseDn"], "(objectClass=person)", SearchScope.Subtree, "uid", "sAMAccountName", "cn", "mail");
                var response = (SearchResponse)connection.SendRequest(request);
                int added = 0;
                foreach (SearchResultEntry entry in response.Entries)
                {
                    var userName = Attribute(entry, "sAMAccountName") ?? Attribute(entry, "uid");
                    if (userName == null || await userManager.FindByNameAsync(userName) != null)
                    {
                        continue;
                    }
                    var user = new ApplicationUser { UserName = userName, FullName = Attribute(entry, "cn"), Email = Attribute(entry, "mail"), Source = "LDAP", Created = DateTime.Now };
                    if ((await userManager.CreateAsync(user)).Succeeded)
                    {
                        added++;
                    }
                }
                return $"{added} of {response.Entries.Count} directory users added.";
            }
        }

        /// <summary>
        /// Synchronises the users once a day while LDAP is configured.
        /// </summary>
        public void Schedule()
        {
            if (IsLdapEnabled())
            {
                RecurringJob.AddOrUpdate<ILdapHelper>(JobId, helper => helper.SyncLdap(), Cron.Daily());
            }
            else
            {
                RecurringJob.RemoveIfExists(JobId);
            }
        }

        private LdapConnection Connect(NetworkCredential credential)
        {
            var connection = new LdapConnection(configuration["LdapServer"]) { AuthType = AuthType.Basic, Credential = credential };
            connection.SessionOptions.ProtocolVersion = 3;
            connection.Bind();
            return connection;
        }

        private static string Attribute(SearchResultEntry entry, string name)
        {
            var values = entry.Attributes.Contains(name) ? entry.Attributes[name].GetValues(typeof(string)) : null;
            return values?.Cast<string>().FirstOrDefault();
        }
    }
}
