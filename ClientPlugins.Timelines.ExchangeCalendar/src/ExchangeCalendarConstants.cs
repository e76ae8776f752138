namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Properties a legacy Exchange timeline stores: the user name and the password, encrypted by the
    /// host.
    /// </summary>
    public static class ExchangeCalendarConstants
    {
        public const string PropertyNameUsername = "Username";
        public const string PropertyNamePassword = "Password";
    }
}
