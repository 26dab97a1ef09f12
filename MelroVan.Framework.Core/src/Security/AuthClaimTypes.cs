namespace MelroVan.Framework.Core.Security
{
    /// <summary>
    /// Claim type keys for sign-in data; changing a value breaks matching against claims already
    /// issued under the old key.
    /// </summary>
    public static class AuthClaimTypes
    {
        /// <summary>
        /// Auth Client Id
        /// </summary>
        public const string AuthClientId = "auth:client_id";

        /// <summary>
        /// CRM user identity.
        /// </summary>
        public const string AuthCrmIdentity = "auth:crm_user_id";
    }
}
