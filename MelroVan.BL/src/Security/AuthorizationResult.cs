/*
 * Read-only outcome of an authorization check: whether access is granted, plus optional help text
 * that User.EnsureAuthorizedFor passes into AuthorizationFailureException on refusal.
 */
namespace MelroVan.BL.Security
{
    public class AuthorizationResult : IAuthorizationResult
    {
        public bool IsAuthorized { get; private set; }
        public string HelpText { get; private set; }

        public AuthorizationResult(bool isAuthorized, string helpText = null)
        {
            IsAuthorized = isAuthorized;
            HelpText = helpText;
        }
    }
}
