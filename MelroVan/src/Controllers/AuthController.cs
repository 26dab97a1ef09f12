/*
 * Issues a signed JWT access token for a named user by building an IdentityServer token request in
 * code. The caller must be bearer-authenticated and may get a token only for its own account
 * unless it is in the __admin role. The token carries the user's claims from the principal
 * factory, every resource from the resource store and the "melrovan" client. Any body parameters
 * are added as extra claims before the token service serializes the token.
 */
using MelroVan.BL.Services;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Security.Claims;
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.Services;
using IdentityServer4.Configuration;
using IdentityServer4;
using System;
using IdentityServer4.EntityFramework.DbContexts;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using IdentityServer4.Stores;
using Microsoft.Extensions.Logging;

namespace MelroVan.Controllers
{
  public class AuthController : Controller
  {
    private readonly IAccessControlService accessControlService;
    private readonly IUnitOfWork _uow;
    private readonly UserManager<ApplicationUser> userManager;
    private readonly ConfigurationDbContext dbContext;

    public AuthController(IAccessControlService accessControlService, IUnitOfWork uow,
    UserManager<ApplicationUser> userManager, ConfigurationDbContext dbContext) : base()
    {
      this.accessControlService = accessControlService;
      _uow = uow;
      this.userManager = userManager;
      this.dbContext = dbContext;
    }

    [HttpPost("auth/accesstoken/{userName}")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public async Task<IActionResult> AccessToken(string userName, [FromBody] Dictionary<string, string> parameters,
    [FromServices] ITokenService TS,
    [FromServices] IUserClaimsPrincipalFactory<ApplicationUser> principalFactory,
    [FromServices] IdentityServerOptions options,
    [FromServices] IClientStore CStore,
    [FromServices] IResourceStore RStore)
    {
      TokenCreationRequest Request = new TokenCreationRequest();
      var User = await userManager.FindByNameAsync(userName);
      var callerId = userManager.GetUserId(HttpContext.User);
      // Returns a Bearer forbid when the user is unknown, or when the caller's id differs from the
      // target user's id and the caller is not in __admin.
      if (User == null || (callerId != null && callerId != User.Id.ToString() && !HttpContext.User.IsInRole("__admin")))
      {
        return Forbid("Bearer");
      }
      var principal = await principalFactory.CreateAsync(User);
      var IdentityUser = new IdentityServerUser(User.Id.ToString());
      // The user's claims are used both for the subject principal and for the request's
      // ClientClaims below.
      IdentityUser.AdditionalClaims = principal.Claims.ToList();
      IdentityUser.DisplayName = User.UserName;
      IdentityUser.AuthenticationTime = System.DateTime.UtcNow;
      IdentityUser.IdentityProvider = IdentityServerConstants.LocalIdentityProvider;
      Request.Subject = IdentityUser.CreatePrincipal();
      Request.IncludeAllIdentityClaims = true;
      Request.ValidatedRequest = new ValidatedRequest();
      Request.ValidatedRequest.Subject = Request.Subject;

      Request.ValidatedRequest.SetClient(await CStore.FindClientByIdAsync("melrovan"), null);
      Request.Resources = new Resources(await RStore.GetAllResourcesAsync());
      Request.ValidatedRequest.Options = options;
      Request.ValidatedRequest.ClientClaims = IdentityUser.AdditionalClaims;
      var Token = await TS.CreateAccessTokenAsync(Request);
      // Each body entry becomes a claim prefixed with prm_, so {"region":"north"} adds
      // prm_region=north.
      if (parameters != null)
      {
        foreach (var pKey in parameters.Keys)
        {
          Token.Claims.Add(new Claim("prm_" + pKey, parameters[pKey]));
        }
      }
      Token.AccessTokenType = AccessTokenType.Jwt;
      Token.Issuer = string.Format("{0}://{1}", HttpContext.Request.Scheme, HttpContext.Request.Host.Value);
      Token.Lifetime = 3600;
      var result = await TS.CreateSecurityTokenAsync(Token);
      return Ok(result);
    }
  }
}
