// Stand-in for the host's add-timeline wizard, its view base and the user-interface helpers the
// calendar pages call. The wizard is WPF and does not run here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Views
{
	public abstract class WizardModel<TState> : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public event Action<MessageButtons> CloseRequested;

		public string Name { get; set; }
		public string HelpTopic { get; set; }
		public TState State { get; set; }
		public object WindowHost { get; set; }
		public bool IsRefreshing { get; set; }
		public bool ShowCancelButton { get; set; }

		public virtual bool IsLastPage => false;

		public virtual void OnViewLoaded(bool isReloaded)
		{
		}

		public abstract Task<bool> CanMoveToNextPage();

		public abstract WizardModel<TState> GetNextPage();

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected virtual void OnCancel()
		{
		}

		/// <summary>Asks the wizard window to close with the result given.</summary>
		protected void OnCloseRequested(MessageButtons result)
		{
			CloseRequested?.Invoke(result);
		}
	}

	public enum MessageButtons
	{
		Cancel
	}

	public static class ViewHelper
	{
		/// <summary>Shows the error to the user; the stand-in writes it to the log.</summary>
		public static void ShowError(object windowHost, Exception error)
		{
			if (error != null)
			{
				Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(error);
			}
		}
	}

	/// <summary>The timeline the wizard edits, and the timelines it adds or updates.</summary>
	public class TimelineEditorWizardState
	{
		public Timeline EditedTimeline { get; set; }
		public List<Timeline> AddedTimelines { get; } = new List<Timeline>();
		public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();

		public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

		public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
	}
}

namespace Finkit.ManicTime.Client.Main.Views
{
	public class ViewControl : System.Windows.Controls.UserControl
	{
	}
}

namespace Finkit.ManicTime.Common
{
	public interface ITranslator
	{
		string GetTranslation(string key);
	}

	/// <summary>Plain stand-in: there are no translations here, so a key reads as itself.</summary>
	public class Translator : ITranslator
	{
		public string GetTranslation(string key) => key;
	}

	/// <summary>Creates a timeline for a new wizard page.</summary>
	public interface ITimelineFactory
	{
		Timeline Create(string typeName, string genericTypeName);
	}

	public static class Clock
	{
		public static DateTime Now() => DateTime.Now;
	}

	public static class WebTopics
	{
		public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
		public const string HelpAddGoogleTimeline = "help/add-google-timeline";
		public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
	}
}

namespace Finkit.ManicTime.Common.TimelineProvider
{
	/// <summary>Marks a parameter that is never null.</summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public class NotNullAttribute : Attribute
	{
	}
}

namespace Finkit.ManicTime.Common.Localization
{
	public class Translation
	{
		public static Translation Current { get; } = new Translation();

		/// <summary>No translations here: a text reads as itself.</summary>
		public string this[string text] => text;
	}
}

namespace Finkit.ManicTime.Common.Core
{
	public class DelegateCommand : ICommand
	{
		private readonly Action _execute;
		private bool _canExecute = true;

		public DelegateCommand(Action execute)
		{
			_execute = execute;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute
		{
			get => _canExecute;
			set
			{
				_canExecute = value;
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		bool ICommand.CanExecute(object parameter) => _canExecute;

		public void Execute(object parameter) => _execute();
	}
}
