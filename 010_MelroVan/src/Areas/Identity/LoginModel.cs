using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MelroVan.DAL.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace MelroVan.Areas.Identity
{
    /// <summary>
    /// Sign-in by user name (users such as "admin" have no e-mail name), in place of the
    /// Identity UI's e-mail sign-in page.
    /// </summary>
    [AllowAnonymous]
    public class LoginModel : PageModel
    {
        private readonly SignInManager<ApplicationUser> signInManager;

        public LoginModel(SignInManager<ApplicationUser> signInManager)
        {
            this.signInManager = signInManager;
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
                var result = await signInManager.PasswordSignInAsync(UserName, Password, false, true);
                if (result.Succeeded)
                {
                    return LocalRedirect(Url.IsLocalUrl(ReturnUrl) ? ReturnUrl : "~/");
                }
                ModelState.AddModelError(string.Empty, result.IsLockedOut ? "The account is locked out." : "Invalid user name or password.");
            }
            return Page();
        }
    }
}
