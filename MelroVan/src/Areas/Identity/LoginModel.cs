/*
 * Signs a user in with a user name and password posted from the page. OnPostAsync looks the user
 * up by name. If that user's Source is "LDAP" and the LDAP helper reports LDAP as enabled,
 * DirectorySignInAsync checks the password against the directory and keeps Identity's lock-out
 * counters itself. Every other case, including an unknown name, goes to Identity's
 * PasswordSignInAsync with lock-out on failure. Success redirects to ReturnUrl when it is local
 * and to the site root otherwise; failure adds a page-level error and shows the page again.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MelroVan.BL.Helpers;
using MelroVan.DAL.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SignInResult = Microsoft.AspNetCore.Identity.SignInResult;

namespace MelroVan.Areas.Identity
{
    /// <summary>
    /// Sign-in by user name (users such as "admin" have no e-mail name), in place of the
    /// Identity UI's e-mail sign-in page. Users of the directory (Source "LDAP") sign in with their
    /// directory password while LDAP is enabled.
    /// </summary>
    [AllowAnonymous]
    public class LoginModel : PageModel
    {
        private readonly SignInManager<ApplicationUser> signInManager;
        private readonly ILdapHelper ldapHelper;

        public LoginModel(SignInManager<ApplicationUser> signInManager, ILdapHelper ldapHelper)
        {
            this.signInManager = signInManager;
            this.ldapHelper = ldapHelper;
        }

        [BindProperty]
        [Required]
        public string UserName { get; set; }

        [BindProperty]
        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        [BindProperty(SupportsGet = true)]
        public string ReturnUrl { get; set; }

        public async Task<IActionResult> OnPostAsync()
        {
            if (ModelState.IsValid)
            {
                var user = await signInManager.UserManager.FindByNameAsync(UserName);
                // When FindByNameAsync finds no user, user is null and the password sign-in is
                // used, which reports a failure. Its arguments ask for a non-persistent cookie
                // (false) and count failures toward lock-out (true).
                var result = user?.Source == "LDAP" && ldapHelper.IsLdapEnabled()
                    ? await DirectorySignInAsync(user)
                    : await signInManager.PasswordSignInAsync(UserName, Password, false, true);
                if (result.Succeeded)
                {
                    // A missing or non-local ReturnUrl sends the user to "~/", so a return address
                    // pointing to another site is never followed.
                    return LocalRedirect(Url.IsLocalUrl(ReturnUrl) ? ReturnUrl : "~/");
                }
                // Results other than success and lock-out, such as NotAllowed, get the generic
                // message.
                ModelState.AddModelError(string.Empty, result.IsLockedOut ? "The account is locked out." : "Invalid user name or password.");
            }
            return Page();
        }

        /// <summary>
        /// Checks the password against the directory, with the lock-out of the local sign-in.
        /// </summary>
        private async Task<SignInResult> DirectorySignInAsync(ApplicationUser user)
        {
            var users = signInManager.UserManager;
            // A locked account is refused before the directory is asked, so failures cannot keep
            // adding to the count.
            if (await users.IsLockedOutAsync(user))
            {
                return SignInResult.LockedOut;
            }
            if (!ldapHelper.ValidateCredentials(user.UserName, Password))
            {
                // AccessFailedAsync raises the failure count and may start a lock-out at the
                // threshold, which is why lock-out is read again before choosing LockedOut or
                // Failed.
                await users.AccessFailedAsync(user);
                return await users.IsLockedOutAsync(user) ? SignInResult.LockedOut : SignInResult.Failed;
            }
            // A good directory password clears earlier failures, and SignInAsync then issues a
            // session cookie without a local password check.
            await users.ResetAccessFailedCountAsync(user);
            await signInManager.SignInAsync(user, false);
            return SignInResult.Success;
        }
    }
}
