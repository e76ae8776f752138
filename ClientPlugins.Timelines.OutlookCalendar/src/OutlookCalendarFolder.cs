namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// Folder in outlook
	/// </summary>
	public class OutlookCalendarFolder
	{
		/// <summary>
		/// Name
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Unique id
		/// </summary>
		public string Id { get; set; }
	}
}
