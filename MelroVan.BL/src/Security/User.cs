/*
 * Represents the current user as a name, an email, a role list and a global permission list. It is
 * both principal and identity, so it can be passed to .NET APIs expecting either. Global checks
 * are answered from the stored permission list. Request-specific checks are delegated to an
 * IAuthorizationRequest, and EnsureAuthorizedFor turns a refusal into an
 * AuthorizationFailureException carrying the request's help text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace MelroVan.BL.Security
{
    /// <summary>
    /// Gets the authenticated and authorised user
    /// If anonymous access is allowed, user will not be authenicated
    /// </summary>
    public class User : IUser, IPrincipal, IIdentity
    {
        private readonly string _name;
        private readonly string _email;
        private readonly IList<string> _roles;
        private readonly IList<GlobalPermission> _permissions;

        public User(string name, string email, IEnumerable<string> roles, IEnumerable<GlobalPermission> globalPermissions)
        {
            _name = name;
            _email = email;
            // Null role or permission sequences become empty lists, and duplicates are removed, so
            // later Any calls never see null.
            _roles = (roles ?? Enumerable.Empty<string>()).Distinct().ToList();
            _permissions = (globalPermissions ?? Enumerable.Empty<GlobalPermission>()).Distinct().ToList();
        }

        /// <summary>
        /// Administrator status comes from the permission list, not the role names. A user with the
        /// admin role but without AdministerSystem in globalPermissions is not an administrator.
        /// </summary>
        public bool IsAdministrator => _permissions.Any(permission => permission == GlobalPermission.AdministerSystem);

        /// <summary>
        /// Identity returns this same object, so the principal and its identity share one name.
        /// </summary>
        public IIdentity Identity => this;

        public bool IsInRole(string role)
        {
            // Role comparison ignores case, so "__Admin" matches a stored "__admin".
            return _roles.Any(r => r.Equals(role, System.StringComparison.OrdinalIgnoreCase));
        }

        #region IUser

        public string Name => _name;

        public string Email => _email;

        public IEnumerable<string> Roles => _roles;

        #endregion

        #region IIdentity

        public string AuthenticationType => "melrovan";

        /// <summary>
        /// Authentication is judged from the name alone: a null, empty or whitespace name counts as
        /// anonymous.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrWhiteSpace(_name);

        #endregion

        /// <summary>
        /// Synchronously check who is allowed to perform global actions, such as view Dashboard 
        /// </summary>
        public bool IsAuthorizedFor(GlobalPermission globalPermission)
        {
            return _permissions.Any(permission => permission == globalPermission);
        }

        /// <summary>
        /// Asynchronously check who is allowed to perform given authorization request
        /// </summary>
        public async Task<bool> IsAuthorizedFor(IAuthorizationRequest authorizationRequest)
        {
            var result = await authorizationRequest.Authorize(this);

            return result.IsAuthorized;
        }

        /// <summary>
        /// Returns true on success and throws on refusal, so it never returns false.
        /// </summary>
        public async Task<bool> EnsureAuthorizedFor(IAuthorizationRequest authorizationRequest)
        {
            var result = await authorizationRequest.Authorize(this);
            if (!result.IsAuthorized)
            {
                throw new AuthorizationFailureException("You do not have permission to perform this action. Please contact support team.", result.HelpText);
            }

            return true;
        }
    }
}
