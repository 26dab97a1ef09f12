/*
 * Serves user administration under api/users to callers in the __admin or __demo role, built on
 * ASP.NET Core Identity. GetUser merges the mapped user with its Identity roles. Roles prefixed
 * with "__" become boolean flags, and all other roles are listed by name. UpdateUser reverses this
 * mapping to work out which roles to add and remove. GetCurrentUser resolves the signed-in name
 * and then delegates to GetUser. Create, update and delete pass through RestrictInDemoModeFilter.
 * Delete only marks the user as deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using MelroVan.DAL;
using AutoMapper;
using MelroVan.DAL.Models;
using MelroVan.DAL.Services;
using MelroVan.Models;
using MelroVan.ViewModels.AdminViewModels;

namespace MelroVan.Controllers
{
    [Route("api/[controller]")]
    [Authorize(Roles = "__admin,__demo")]
    public class UsersController : Controller
    {
#pragma warning disable 0169
        private readonly IUnitOfWork _uow;
        private readonly IMapper _mapper;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly MelroVanDbContext _dbContext;
        private readonly RoleManager<IdentityRole> _roleManager;

        public UsersController(IUnitOfWork uow, IMapper mapper, UserManager<ApplicationUser> userManager, MelroVanDbContext dbContext, RoleManager<IdentityRole> roleManager)
        {
            _uow = uow;
            _mapper = mapper;
            _userManager = userManager;
            _dbContext = dbContext;
            _roleManager = roleManager;
        }

        [HttpGet]
        public async Task<IEnumerable<UserViewModel>> GetUsers()
        {
            // Deleted users are skipped, and the rest are ordered by UserName. This method does
            // not set Roles or the flags itself, unlike GetUser.
            return await Task.Run(() =>
                _uow.Repository.GetAll<ApplicationUser>().Where(x => !x.IsDeleted).OrderBy(x => x.UserName)
                .Select(x => _mapper.Map<UserViewModel>(x))
            );
        }

        [HttpGet("current")]
        public async Task<UserViewModel> GetCurrentUser()
        {
            // Unauthenticated callers, or names Identity cannot find, get null instead of an
            // error.
            var user = Request.HttpContext.User.Identity.IsAuthenticated ? await _userManager.FindByNameAsync(Request.HttpContext.User.Identity.Name) : null;
            return user != null ? await GetUser(user.Id) : null;
        }

        [HttpGet("{id}")]
        public async Task<UserViewModel> GetUser(string id)
        {
            var user = _dbContext.Users.SingleOrDefault(x => x.Id == id);
            var model = _mapper.Map<UserViewModel>(user);
            var roles = await _userManager.GetRolesAsync(user);
            // For example, roles {"__admin", "Editors"} give Roles ["Editors"] and IsAdmin true,
            // with every other flag false.
            model.Roles = roles.Where(x => !x.StartsWith("__")).OrderBy(x => x).ToList();
            model.IsAdmin = roles.Contains("__admin");
            model.IsDemo = roles.Contains("__demo");
            model.IsDeveloper = roles.Contains("__developer");
            model.IsViewAny = roles.Contains("__view_any");
            model.IsRunAny = roles.Contains("__run_any");
            // A user counts as locked only while LockoutEnd lies in the future. A null or past end
            // means unlocked.
            model.IsLockedOut = user.LockoutEnd.HasValue && user.LockoutEnd.Value > DateTime.UtcNow;

            return model;
        }

        [HttpPost]
        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        public async Task<IdentityResult> CreateUser([FromBody] UserViewModel user)
        {
            var appUser = _mapper.Map<ApplicationUser>(user);
            // A fresh Id is generated here, so any Id sent in the body is ignored.
            appUser.Id = Guid.NewGuid().ToString();

            // Identity reports password or user validation problems inside the returned
            // IdentityResult rather than throwing.
            return await _userManager.CreateAsync(appUser, user.Password);
        }

        [HttpPut]
        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        public async Task<IdentityResult> UpdateUser([FromBody] UserViewModel user)
        {
            var appUser = await _userManager.FindByIdAsync(user.Id);
            // A blank or whitespace password leaves the current password unchanged. Otherwise the
            // password is replaced through a reset token, so the old password is not needed.
            if (!String.IsNullOrWhiteSpace(user.Password))
            {
                if (!user.PasswordConfirmation.Equals(user.Password))
                    return IdentityResult.Failed(new IdentityError() { Description = "Passwords do not match" });
                string resetToken = await _userManager.GeneratePasswordResetTokenAsync(appUser);
                IdentityResult passwordChangeResult = await _userManager.ResetPasswordAsync(appUser, resetToken, user.Password);

                if (!passwordChangeResult.Succeeded)
                    return passwordChangeResult;
            }

            appUser.FullName = user.FullName;
            appUser.Email = user.Email;

            // MinValue lies in the past and so clears the lockout. MaxValue locks the user with no
            // practical end.
            if (!user.IsLockedOut)
            {
                IdentityResult identityResult = await _userManager.SetLockoutEndDateAsync(appUser, DateTimeOffset.MinValue);
                if (!identityResult.Succeeded)
                    return identityResult;
            }
            else
            {
                IdentityResult identityResult = await _userManager.SetLockoutEndDateAsync(appUser, DateTimeOffset.MaxValue);
                if (!identityResult.Succeeded)
                    return identityResult;
            }

            // The roles as the view model carries them: the site roles of its flags, the others by name.
            var flags = new Dictionary<string, bool> { ["__admin"] = user.IsAdmin, ["__demo"] = user.IsDemo, ["__developer"] = user.IsDeveloper, ["__view_any"] = user.IsViewAny, ["__run_any"] = user.IsRunAny };
            var currentRoles = await _userManager.GetRolesAsync(appUser);
            // Example: IsAdmin is the only flag set, Roles is ["Editors"], and the current roles
            // are {"__demo", "Viewers"}. This gives target ["__admin", "Editors"]. When Roles is
            // null, the user's current roles without the "__" prefix are kept.
            var roles = flags.Where(x => x.Value).Select(x => x.Key).Concat(user.Roles ?? currentRoles.Where(x => !x.StartsWith("__"))).Distinct().ToList();
            // Roles that do not exist yet are created first so that AddToRolesAsync can assign
            // them.
            foreach (var role in roles.Except(currentRoles))
            {
                if (!await _roleManager.RoleExistsAsync(role))
                    await _roleManager.CreateAsync(new IdentityRole(role));
            }
            // In the example, "__demo" and "Viewers" are removed. A "__" role that is not one of
            // the five flags is never removed.
            IdentityResult rolesResult = await _userManager.RemoveFromRolesAsync(appUser, currentRoles.Where(x => !roles.Contains(x) && (flags.ContainsKey(x) || !x.StartsWith("__"))));
            // Roles are added only after removal succeeded, so a failed removal adds nothing.
            if (rolesResult.Succeeded)
                rolesResult = await _userManager.AddToRolesAsync(appUser, roles.Except(currentRoles));
            if (!rolesResult.Succeeded)
                return rolesResult;

            // Persists the FullName and Email values set on appUser above.
            IdentityResult result = await _userManager.UpdateAsync(appUser);

            return result;
        }

        [HttpDelete("{id}")]
        [ServiceFilter(typeof(MelroVan.Infrastructure.RestrictInDemoModeFilter))]
        public async Task<bool> Delete(string id)
        {
            return await Task.Run(() =>
            {
                // Marks the user as deleted instead of removing the row. The method returns true
                // whenever Commit returns without throwing.
                var model = _uow.Repository.Get<ApplicationUser>(x => x.Id == id).FirstOrDefault();
                model.IsDeleted = true;
                _uow.Repository.Update(model);
                _uow.Commit();
                return true;
            });
        }

    }
}
