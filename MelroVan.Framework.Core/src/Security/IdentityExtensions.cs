/*
 * Reads and writes claims on an identity. The methods look up the client, personalization, CRM and
 * user ids, list roles, test for role claims, and add or replace claims. Most of them throw
 * ArgumentNullException for a null identity. Most read claims only from a ClaimsIdentity and
 * return null, false or an empty list for any other identity. GetCrmId instead throws when its
 * claim is missing or is not a Guid.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNet.Identity;
using Microsoft.Practices.ObjectBuilder2;

namespace MelroVan.Framework.Core.Security
{
    [ExcludeFromCodeCoverage]
    public static class IdentityExtensions
    {
        public static string GetAuthClientId(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            var ci = identity as ClaimsIdentity;
            if (ci != null)
            {
                // FindFirstValue returns null when no claim of that type exists.
                return ci.FindFirstValue("auth:client_id");
            }

            return null;
        }

        /// <summary>
        /// Get cache personalization
        /// </summary>
        /// <param name="identity">identity instance</param>
        /// <returns>Returns personalization id value</returns>
        public static string GetCachePersonalization(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            // For an identity that is not a ClaimsIdentity, the null-conditional gives null.
            return (identity as ClaimsIdentity)?.FindFirstValue("cache:personalization_id");
        }

        /// <summary>
        /// Add personalization
        /// </summary>
        /// <param name="identity">identity instance</param>
        /// <param name="value">personalization id</param>
        public static void AddCachePersonalization(this IIdentity identity, string value)
        {
            // identityClaims and claim refer to the same object. Both are null when the identity
            // is not a ClaimsIdentity.
            var identityClaims = identity as ClaimsIdentity;
            var claim = identityClaims;
            // ToList copies the matches before removal, because removing claims while enumerating
            // the live Claims sequence would fail.
            if (claim != null)
            {
                //remove the value and add fresh
                claim.Claims.Where(c => c.Type.Equals("cache:personalization_id")).ToList().ForEach(x => identityClaims.RemoveClaim(x));
            }

            // Removing first leaves a single personalization claim. A null identity reaches
            // AddClaim, which throws ArgumentNullException.
            AddClaim(identity, "cache:personalization_id", value);
        }

        /// <summary>
        /// Add extra claims to the token
        /// </summary>
        /// <param name="identity">identity instance</param>
        /// <param name="claimKey">claim key</param>
        /// <param name="claimValue">claim value</param>
        public static void AddClaim(this IIdentity identity, string claimKey, string claimValue)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            var ci = identity as ClaimsIdentity;
            // An identity that is not a ClaimsIdentity is left unchanged without an error. Adding
            // a key that already exists adds a second claim.
            ci?.AddClaim(new Claim(claimKey, claimValue));
        }

        public static bool IsServiceAccount(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            var ci = identity as ClaimsIdentity;
            if (ci != null)
            {
                // The role value must equal "Service" exactly, including case.
                return ci.HasClaim(c => (c.Type == ClaimTypes.Role) && (c.Value == "Service"));
            }

            return false;
        }

        public static bool IsDemoAccount(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            var identityClaims = identity as ClaimsIdentity;
            if (identityClaims != null)
            {
                // The role value must equal "Demo" exactly, including case.
                return identityClaims.HasClaim(c => (c.Type == ClaimTypes.Role) && (c.Value == "Demo"));
            }

            return false;
        }

        public static System.Collections.Generic.IList<string> GetRoles(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            var ci = identity as ClaimsIdentity;
            // Role values are sorted with the default string comparer. When the identity is not a
            // ClaimsIdentity, the result is an empty array, and that IList is fixed-size.
            return (System.Collections.Generic.IList<string>)ci?.FindAll(c => c.Type == ClaimTypes.Role).Select(s => s.Value).OrderBy(s => s).ToList() ??
                   new string[0];
        }

        public static Guid GetId(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            Guid result;
            // The TryParse result is ignored, so a missing or malformed user id returns
            // Guid.Empty.
            Guid.TryParse(identity.GetUserId(), out result);
            return result;
        }

        /// <summary>
        /// Get the CRM id field from the token
        /// </summary>
        /// <param name="identity">identity instance</param>
        /// <returns>CRM id value</returns>
        public static Guid GetCrmId(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            Guid result;
            // For an identity that is not a ClaimsIdentity, the first test sees null and
            // short-circuits, so the second cast is only evaluated on a ClaimsIdentity.
            if (((identity as ClaimsIdentity)?.FindFirstValue("auth:crm_user_id") != null) &&
                Guid.TryParse((identity as ClaimsIdentity).FindFirstValue("auth:crm_user_id"), out result))
            {
                return result;
            }

            // Thrown both when the claim is absent and when its value is malformed, such as "abc".
            throw new ArgumentException("The token doesn't contain [auth:crm_user_id] property");
        }
    }
}
