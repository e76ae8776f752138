/*
 * Checks the title-rules plug-in, starting a fresh host in a folder of its own for each test. A
 * test writes tab-separated rules into the plug-in's rules file, asks the host's single document
 * retriever for a window's document and compares its group name, name and type. Found turns a
 * missing document into three nulls, so a tuple can still be compared. Other tests cover reloading
 * a changed rules file, moving a rules file from the data folder's root into the plug-in's folder,
 * and taking the name from a recent-files list that WriteJumpList builds.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Xunit;
using static Plugins.Tests.TestHost;

namespace Plugins.Tests
{
	public class CustomTitleTests
	{
		private static readonly Type Plugin = typeof(CustomTitle.PluginRegistrator);

		private static string RulesFile(PluginHost host) => Path.Combine(host.DataDir, "Plugins.CustomTitle", "CustomTitleRules.txt");

		/// <summary>
		/// This is the data folder's root, not the plug-in's subfolder; the migration test puts a
		/// file here before loading and expects it gone afterwards.
		/// </summary>
		private static string OldRulesFile(PluginHost host) => Path.Combine(host.DataDir, "CustomTitleRules.txt");

		private static PluginHost StartWithRules(params string[] rules)
		{
			var host = Start(Plugin);
			// Each rule becomes one newline-ended line, appended after what the file already holds
			// once the plug-in has loaded.
			File.AppendAllText(RulesFile(host), string.Join("", Array.ConvertAll(rules, r => r + Environment.NewLine)));
			return host;
		}

		private static (string, string, string) Found(PluginHost host, ApplicationInfo window)
		{
			var document = host.Retriever().GetDocument(window);
			return (document?.DocumentGroupName, document?.DocumentName, document?.DocumentType);
		}

		[Fact]
		public void RuleInTheContentFolderTurnsTheTitleIntoGroupAndName_ForItsProcessOnly()
		{
			var host = StartWithRules("notepad\t^(.+?) - Notepad$");

			// The rule's process name matches the window's in any case here; the lazy capture
			// takes the text before the suffix as both group and name, with type "file".
			Assert.Equal(("todo.txt", "todo.txt", "file"), Found(host, Window("Notepad", "todo.txt - Notepad")));
			// The title lacks the suffix, so the pattern misses and no document is given.
			Assert.Null(host.Retriever().GetDocument(Window("notepad", "Untitled")));
			// The title would match, but the rule belongs to another process.
			Assert.Null(host.Retriever().GetDocument(Window("wordpad", "todo.txt - Notepad")));
		}

		[Fact]
		public void TitleAndDocumentReplacementsRewriteTheMatch_ARuleWhosePatternMissesGivesWayToTheNext()
		{
			// Empty fields between tabs keep the later fields in place; from the asserts, "$2/$1"
			// builds the name ("app/Program.cs") and the last "$2" the group ("app"); the second
			// rule gives "[$1]" for both.
			var host = StartWithRules(
				"code\t^(.+?) - (.+?) - Visual Studio Code$\t\t\t^(.+?) - (.+?) - Visual Studio Code$\t\t$2/$1\t$2",
				"code\t^(.+?) - Code$\t\t\t\t\t\t[$1]");

			Assert.Equal(("app", "app/Program.cs", "file"), Found(host, Window("code", "Program.cs - app - Visual Studio Code")));
			Assert.Equal(("[notes.md]", "[notes.md]", "file"), Found(host, Window("code", "notes.md - Code")));
		}

		[Fact]
		public void AChangedRulesFileIsUsedOnTheNextWindow_WrittenInPlaceOrRenamedOntoIt()
		{
			// Covers saves that write a temporary file and then rename it over the old one;
			// File.Move with true overwrites the target.
			Action<string, string> renamedOnto = (path, text) =>
			{
				File.WriteAllText(path + ".tmp", text);
				File.Move(path + ".tmp", path, true);
			};
			foreach (var save in new[] { File.WriteAllText, renamedOnto })
			{
				var host = StartWithRules("notepad\t^(.+?) - Notepad$");
				Assert.Equal(("todo.txt", "todo.txt", "file"), Found(host, Window("notepad", "todo.txt - Notepad")));

				save(RulesFile(host), "notepad\t^(.+?)\\.txt - Notepad$" + Environment.NewLine);

				var found = default((string, string, string));
				// Polls up to 98 windows, 50 ms apart and each with its own process id, until the
				// new rule shows up.
				for (var window = 2; window < 100 && found.Item1 != "todo"; window++)
				{
					Thread.Sleep(50);
					found = Found(host, Window("notepad", "todo.txt - Notepad", window));
				}
				Assert.Equal(("todo", "todo", "file"), found);
			}
		}

		[Fact]
		public void RulesFileOfTheDataFolderIsMovedOrReplacesTheDefault_AnUnchangedDefaultIsDeleted()
		{
			// A plain load writes the default rules file; its text serves as the reference for the
			// three cases below.
			var defaults = File.ReadAllText(RulesFile(Start(Plugin)));

			var moved = Start(Plugin, h => Write(OldRulesFile(h), "mine"));
			var replaced = Start(Plugin, h => { Write(OldRulesFile(h), "mine"); Write(RulesFile(h), defaults); });
			var deleted = Start(Plugin, h => Write(OldRulesFile(h), defaults));

			Assert.Equal("mine", File.ReadAllText(RulesFile(moved)));
			Assert.Equal("mine", File.ReadAllText(RulesFile(replaced)));
			// An old file equal to the defaults is deleted and the defaults stay in place.
			Assert.Equal(defaults, File.ReadAllText(RulesFile(deleted)));
			Assert.False(File.Exists(OldRulesFile(moved)) || File.Exists(OldRulesFile(replaced)) || File.Exists(OldRulesFile(deleted)));
		}

		private static void Write(string path, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		[Fact]
		public void WithTheJumpListSettingOnTheNameIsTheRecentFilesFullPath()
		{
			// XDG_CONFIG_HOME points at a fresh folder so the jump list is found under it; the old
			// value is put back in finally, even when an assert fails.
			var appData = Path.Combine(Path.GetTempPath(), "plugins-tests", Guid.NewGuid().ToString("N"));
			var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
			try
			{
				WriteJumpList(Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations", "9b9cdc69c1c24e2b.automaticDestinations-ms"),
					@"C:\Users\me\Desktop\old\todo.txt", @"C:\Users\me\Documents\todo.txt", @"C:\Users\me\Documents\plan.txt");
				var host = StartWithRules("notepad\t^(.+?) - Notepad$");
				host.Settings.Set(CustomTitle.Constants.AppSettings.ExperimentalJumpListRecentFile.IsEnabled, true);

				Assert.Equal(("todo.txt", @"C:\Users\me\Documents\todo.txt", "file"), Found(host, Window("notepad", "todo.txt - Notepad")));
			}
			finally
			{
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
			}
		}

		// A jump list of format version 4: a compound file whose DestList stream holds a 32-byte
		// header and, per entry, 0x80 bytes (last modified at 0x64), the path's size, the path and
		// 4 bytes. Later paths are modified later.
		private static void WriteJumpList(string file, params string[] paths)
		{
			var destList = new MemoryStream();
			var writer = new BinaryWriter(destList);
			writer.Write(4);
			writer.Write(paths.Length);
			writer.Write(new byte[24]);
			for (var i = 0; i < paths.Length; i++)
			{
				var entry = new byte[0x80];
				BitConverter.GetBytes(new DateTime(2026, 12, 1 + i).ToFileTime()).CopyTo(entry, 0x64);
				writer.Write(entry);
				// The size counts UTF-16 characters, not bytes; the next line writes each
				// character as two little-endian bytes.
				writer.Write((ushort)paths[i].Length);
				writer.Write(Encoding.Unicode.GetBytes(paths[i]));
				writer.Write(0);
			}
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// OpenMcdf creates the compound file, and the DestList stream gets the whole buffer at
			// once.
			using var root = RootStorage.Create(file);
			using var stream = root.CreateStream("DestList");
			stream.Write(destList.ToArray());
		}
	}
}
