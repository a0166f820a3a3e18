/*
 * Holds the app client id, the Microsoft Graph permission scopes and the redirect address that the
 * sign-in code passes to MSAL.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";

        public static string[] GraphScopes = {
            "Calendars.Read",
            "Calendars.Read.Shared",
            "offline_access",
            "User.Read",
        };

        public const string ReplyUri = "http://localhost";
    }
}
