namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The application's registration for the Office 365 sign-in. The client id is a placeholder:
    /// the application's own registration is not part of this source (see README).
    /// </summary>
    public static class Office365ClientCredentials
    {
        public const string ClientID = "00000000-0000-0000-0000-000000000000";
        public const string RedirectUrl = "http://localhost";
        public const string AuthenticationScope = "https://graph.microsoft.com/Calendars.Read";
    }
}
