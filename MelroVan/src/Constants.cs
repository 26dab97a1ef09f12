/*
 * Holds string constants used as HTTP header names and as an app settings key.
 */
namespace MelroVan
{
    public static class Constants
    {
        public const string ValidationFailedHeaderName = "X-Validation-Failed";
        public const string TestRunFailedHeaderName = "X-TestRun-Failed";

        public const string AuthenticateAsDummyAppSettingsKey = "authenticateAsDummy";

    }
}
