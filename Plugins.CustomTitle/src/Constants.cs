namespace Plugins.CustomTitle
{
	public static class Constants
	{
		/// <summary>
		/// The rules file's name, in the plug-in's content folder, beside the assembly and, before,
		/// in the data folder.
		/// </summary>
		public const string CustomRulesFileName = "CustomTitleRules.txt";

		/// <summary>
		/// How many jump-list lookups may find nothing before the window's document is cached anyway.
		/// </summary>
		public const int FileCheckRetryCount = 3;

		public static class AppSettings
		{
			public static class ExperimentalJumpListRecentFile
			{
				public const string IsEnabled = "ExperimentalJumpListRecentFile.IsEnabled";
			}
		}
	}
}
