/*
 * Decides, per action name, whether the current user may run an EasyQuery action, using a table of
 * guard delegates. The constructor captures the request's user and fills in the default guards.
 * Reading and executing need an authenticated user, while creating, saving and removing queries
 * need the eq-manager role. The fluent methods replace or remove entries, and IsAuthorizedAsync
 * runs the guard for the requested action.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Korzh.EasyQuery.Services
{
    public class DefaultEqAuthProvider : IEqAuthProvider
    {
        public const string EqManagerRole = "eq-manager";

        protected ClaimsPrincipal User;

        protected Dictionary<string, Func<bool>> ActionGuards = new Dictionary<string, Func<bool>>();


        public DefaultEqAuthProvider(IServiceProvider services)
        {
            var httpContext = services.GetRequiredService<IHttpContextAccessor>().HttpContext;
            // The user is captured once here, so the provider answers for the request in which it
            // was created.
            User = httpContext.User;

            FillDefaultActionGuards();
        }

        #region Implementation of IEqAuthProvider
        public Task<bool> IsAuthorizedAsync(EasyQueryManagerBase eqManager, string action)
        {
            var result = true;
            // An action with no guard is allowed, so an unknown name, or one cleared by
            // AllowAnonymous, returns true.
            if (ActionGuards.TryGetValue(action, out var guard))
            {
                result = guard.Invoke();
            }
            return Task.FromResult(result);
        }

        #endregion

        public DefaultEqAuthProvider AllowAnonymous(params string[] actions)
        {
            foreach(var action in actions)
            {
                // Removing the entry, rather than storing a guard that returns true, relies on
                // that allow-by-default rule.
                ActionGuards.Remove(action);
            }

            return this;
        }

        public DefaultEqAuthProvider RequireAuthorization(params string[] actions)
        {
            var guard = GetAuthorizedGuard();
            foreach (var action in actions)
            {
                ActionGuards[action] = guard;
            }

            return this;
        }

        public DefaultEqAuthProvider GrantAccessForRoles(string action, params string[] roles)
        {
            // Overwrites any earlier guard for the action. The user passes if they are in at least
            // one listed role, and an empty roles list always denies.
            ActionGuards[action] = GetGrantAccessForRolesGuard(roles);

            return this;
        }

        public DefaultEqAuthProvider RequireRole(string role, params string[] actions)
        {
            var guard = GetGrantAccessForRolesGuard(new []{ role });
            foreach (var action in actions)
            {
                ActionGuards[action] = guard;
            }

            return this;
        }

        protected Func<bool> GetAuthorizedGuard()
        {
            // The lambda reads the User field when it is invoked, not when it is built.
            return () => User.Identity.IsAuthenticated;
        }

        protected Func<bool> GetGrantAccessForRolesGuard(string[] roles)
        {
            return () =>
            {
                foreach (var role in roles)
                {
                    if (User.IsInRole(role))
                        return true;
                }
                return false;
            };
        }

        protected void FillDefaultActionGuards()
        {
            ActionGuards["GetModel"] = GetAuthorizedGuard();
            ActionGuards["GetQuery"] = GetAuthorizedGuard();
            ActionGuards["GetQueryList"] = GetAuthorizedGuard();
            ActionGuards["GetValueList"] = GetAuthorizedGuard();
            ActionGuards["SyncQuery"] = GetAuthorizedGuard();
            ActionGuards["ExecuteQuery"] = GetAuthorizedGuard();
            ActionGuards["ExportResult"] = GetAuthorizedGuard();

            ActionGuards["NewQuery"] = GetGrantAccessForRolesGuard(new[] { EqManagerRole });
            ActionGuards["SaveQuery"] = GetGrantAccessForRolesGuard(new[] { EqManagerRole });
            ActionGuards["RemoveQuery"] = GetGrantAccessForRolesGuard(new[] { EqManagerRole });
        }
    }
}
