// Stand-in for the host client's wizard, view, command and localization API.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>The base of the host's WPF views.</summary>
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>One page of a wizard: a view model bound to its view.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public string? Name { get; set; }
        public string? HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public TState State { get; set; } = default!;

        /// <summary>The window the wizard is shown in.</summary>
        public object? WindowHost { get; set; }

        public virtual bool IsLastPage => false;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Raised when the page asks its window to close.</summary>
        public event Action<MessageButtons>? CloseRequested;

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons buttons) => CloseRequested?.Invoke(buttons);

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>What the timeline editor wizard edits, and the timelines it adds or updates.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline? EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public static class ViewHelper
    {
        /// <summary>Shows the error in the window; the stand-in logs it.</summary>
        public static void ShowError(object? windowHost, Exception? error)
        {
            if (error != null)
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(error);
        }
    }
}

namespace Finkit.ManicTime.Common
{
    /// <summary>Help topics of the host's web site.</summary>
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "HelpAddExchangeTimeline";
        public const string HelpAddGoogleTimeline = "HelpAddGoogleTimeline";
        public const string AuthenticationIssues = "AuthenticationIssues";
    }

    public static class InfoResources
    {
        /// <summary>Joins a subject and its place, as in "Meeting in Room 4".</summary>
        public const string Reports_In = "in";
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool canExecute;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? CanExecuteChanged;

        bool ICommand.CanExecute(object? parameter) => CanExecute;

        public void Execute(object? parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The stand-in has no translations: every key stands for itself.</summary>
    public class Translation
    {
        public const string ExchangeCalendarName = "ExchangeCalendarName";

        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }

    public static class TranslationKeys
    {
        public const string WizardGoogleCalendarName = "WizardGoogleCalendarName";
        public const string TimelineTypeNameGoogleCalendar = "TimelineTypeNameGoogleCalendar";
        public const string TimelineConfigCalendarListNotSelected = "TimelineConfigCalendarListNotSelected";
    }
}
