/*
 * Holds the fixed app registration identifier, the local redirect address and the Microsoft Graph
 * permission scopes that sign-in requests.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        // Application (client) ID.
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public const string ReplyUri = "http://localhost";

        public static string[] GraphScopes = new[] { "Calendars.ReadBasic", "User.ReadBasic.All", "Group.Read.All", "User.Read" };
    }
}
