/*
 * Finds directory users and checks their passwords over LDAP, and adds missing ones as application
 * users. Every connection is made by Connect with a simple bind. The service account, whose stored
 * password is decrypted with the same protector purpose the settings use, does the searching.
 * ValidateCredentials then binds a second time as the found DN. Schedule registers SyncLdap as a
 * daily Hangfire job while LdapServer is set, and removes the job otherwise.
 */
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
    /// LdapBaseDn, LdapUsername and LdapPassword, and checks their passwords by binding with their DN;
    /// does nothing while LdapServer is not set.
    /// </summary>
    public class LdapHelper : ILdapHelper
    {
        /// <summary>
        /// Keeping the same job id lets AddOrUpdate replace the schedule and RemoveIfExists find
        /// it.
        /// </summary>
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
            // An empty password is refused before any connection is made; under LDAP's rules, a
            // simple bind with an empty password counts as unauthenticated.
            if (!IsLdapEnabled() || string.IsNullOrEmpty(password))
            {
                return false;
            }
            try
            {
                // A simple bind takes the person's DN, found with the service account (the name escaped for the filter).
                string dn;
                using (var service = ConnectAsService())
                {
                    // Filter special characters become a backslash and two hex digits, so "a*b"
                    // becomes "a\2ab".
                    var name = string.Concat(username.Select(c => "*()\\\0".IndexOf(c) >= 0 ? $"\\{(int)c:x2}" : c.ToString()));
                    var request = new SearchRequest(configuration["LdapBaseDn"], $"(&(objectClass=person)(|(uid={name})(sAMAccountName={name})))", SearchScope.Subtree, "uid");
                    // The first match wins; no match gives a null DN.
                    dn = ((SearchResponse)service.SendRequest(request)).Entries.Cast<SearchResultEntry>().FirstOrDefault()?.DistinguishedName;
                }
                if (dn == null)
                {
                    return false;
                }
                // Connect throws if the bind fails. Reaching this point means the password was
                // accepted, and the connection is disposed at once.
                using (Connect(new NetworkCredential(dn, password)))
                {
                    return true;
                }
            }
            catch (DirectoryException)
            {
                // A failed bind or search, including the LdapException a failed bind throws, is
                // treated as a rejected login.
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
            using (var connection = ConnectAsService())
            {
                var request = new SearchRequest(configuration["LdapBaseDn"], "(objectClass=person)", SearchScope.Subtree, "uid", "sAMAccountName", "cn", "mail");
                var response = (SearchResponse)connection.SendRequest(request);
                int added = 0;
                foreach (SearchResultEntry entry in response.Entries)
                {
                    // sAMAccountName is preferred over uid. Entries with neither, or whose name
                    // already belongs to a user, are skipped.
                    var userName = Attribute(entry, "sAMAccountName") ?? Attribute(entry, "uid");
                    if (userName == null || await userManager.FindByNameAsync(userName) != null)
                    {
                        continue;
                    }
                    var user = new ApplicationUser { UserName = userName, FullName = Attribute(entry, "cn"), Email = Attribute(entry, "mail"), Source = "LDAP", Created = DateTime.Now };
                    // Users are created without a password. A failed CreateAsync is not counted
                    // but does not stop the loop.
                    if ((await userManager.CreateAsync(user)).Succeeded)
                    {
                        added++;
                    }
                }
                // For example, "3 of 10 directory users added." counts every directory entry,
                // skipped ones included.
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

        private LdapConnection ConnectAsService()
        {
            var password = configuration["LdapPassword"];
            // A null or empty password is passed as it is, because Unprotect cannot decrypt an
            // empty value.
            return Connect(new NetworkCredential(configuration["LdapUsername"], string.IsNullOrEmpty(password) ? password : protector.Unprotect(password)));
        }

        private LdapConnection Connect(NetworkCredential credential)
        {
            var connection = new LdapConnection(configuration["LdapServer"]) { AuthType = AuthType.Basic, Credential = credential };
            // Protocol version 3 is set before Bind, which throws on failure; the caller disposes
            // the returned connection.
            connection.SessionOptions.ProtocolVersion = 3;
            connection.Bind();
            return connection;
        }

        private static string Attribute(SearchResultEntry entry, string name)
        {
            // Gives the first value as a string, or null when the entry lacks the attribute.
            var values = entry.Attributes.Contains(name) ? entry.Attributes[name].GetValues(typeof(string)) : null;
            return values?.Cast<string>().FirstOrDefault();
        }
    }
}
