/*
 * Runs a single-page wizard step that authorizes a Google account, loads that account's calendars
 * and turns the checked ones into a new or updated Google calendar timeline. For a new timeline,
 * AuthorizeCommand runs authorize, which requests a credential and then loads the calendar list.
 * For an existing timeline, OnViewLoaded loads the list straight away. When the wizard finishes,
 * CanMoveToNextPage runs connect on the UI dispatcher to build the timeline and hand it to the
 * wizard state. The credential, the per-instance key and the cancellation source are fields shared
 * across these steps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System.Windows;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel: WizardModel<TimelineEditorWizardState>
    {
        #region View data

        public DelegateCommand AuthorizeCommand { get; private set; }
        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged();
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get
            {
                return connectionStatusVisible;
            }
            set
            {
                if (connectionStatusVisible == value)
                    return;
                connectionStatusVisible = value;
                // ConnectionSuccessful is computed rather than stored, so its change is raised
                // alongside the visibility flag the view uses to show it.
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        private Exception error;
        public Exception Error
        {
            get { return error; }
            set
            {
                if (error == value)
                    return;
                error = value;
                // Each assignment of a different exception is shown through ViewHelper.ShowError
                // before the change is raised; assigning the same exception again shows nothing.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(nameof(Error));
            }
        }

        private GoogleCalendarListItem[] calendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get { return calendarList; }
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        private bool calendarListVisible;
        public bool CalendarListVisible
        {
            get { return calendarListVisible; }
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        private string connectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get { return connectionErrorHelpTopic; }
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        /// False only when no timeline is being edited and no credential has been obtained;
        /// otherwise it reflects whether Error is null. For example, editing an existing timeline
        /// with no error gives true without any credential in this instance.
        /// </summary>
        public bool ConnectionSuccessful
        {
            get
            {

                if (State.EditedTimeline == null && userCredential == null)
                {
                    return false;
                }
                return Error == null;
            }
        }

        #endregion


        #region Fields

        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        private UserCredential userCredential;
        private CancellationTokenSource cancellationTokenSource;

        #endregion Fields

        /// <summary>
        /// One key per view model. It is passed when requesting the credential and when loading
        /// calendars for a new timeline, and it becomes the new timeline's TimelineKey. The edit
        /// path later loads calendars by that TimelineKey.
        /// </summary>
        readonly string instanceGuid = Guid.NewGuid().ToString();

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current[TranslationKeys.WizardGoogleCalendarName];
            Title = Translation.Current[TranslationKeys.WizardGoogleCalendarName];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(authorize); 
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        #region Methods

        /// <summary>
        /// Only the edit path loads data here; a failure is caught and stored in Error, because
        /// this async void method has no caller that could observe it.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                this.Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[TranslationKeys.WizardGoogleCalendarName] :State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception e)
                {
                    this.Error = e;
                }
            }
            // Authorization is offered only for new timelines; an edited timeline reuses its
            // existing TimelineKey.
            AuthorizeCommand.CanExecute = State.EditedTimeline == null;
        }

        /// <summary>
        /// Runs from AuthorizeCommand as async void, so every exception is handled inside. A
        /// cancellation is swallowed without touching userCredential, so any credential from an
        /// earlier successful run is kept and its calendars still load.
        /// </summary>
        private async void authorize()
        {
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;

                // The source is kept in a field so OnCancel can cancel the pending request; the
                // finally block clears it once the request ends.
                cancellationTokenSource = new CancellationTokenSource();
                await RequestCredentialsAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                userCredential = null;
                Error = e;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                cancellationTokenSource = null;
            }
            
           
            // The calendar list is loaded only when authorization gave a credential, as loading it
            // without one starts the sign-in again; any failure there also ends up in Error.
            try
            {
                if (userCredential != null)
                    await LoadCalendarListAsync();
            }
            catch (Exception e)
            {
                this.Error = e;
            }
            // Raised explicitly because ConnectionSuccessful depends on userCredential, which
            // raises no notification. The ConnectionStatusVisible setter raises it only when the
            // flag actually changes.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        /// <summary>
        /// Stores the credential in the shared field, where ConnectionSuccessful, authorize and
        /// connect read it. The result is true when a credential was returned.
        /// </summary>
        private async Task<bool> RequestCredentialsAsync(CancellationToken cancellationToken)
        {
            userCredential = await googleCalendarService.GetCredentialsAsync(instanceGuid, cancellationToken);
            return userCredential != null;
        }

        /// <summary>
        /// A null EditedTimeline means a new timeline, so calendars are fetched by instanceGuid.
        /// Otherwise they are fetched by the timeline's key, and its saved selection is
        /// pre-checked. For example, CalendarsToShow {"a"} and listed ids a and b leave only a
        /// checked.
        /// </summary>
        private async Task LoadCalendarListAsync()
        {
            var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            
            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(instanceGuid);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);
                if (timeline.CalendarsToShow != null)
                    CalendarList.Each(l =>
                    {
                        if (timeline.CalendarsToShow.Contains(l.Id))
                            l.IsChecked = true;
                    });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Returns false to keep the wizard from finishing. The status is hidden first so that only
        /// the no-selection case below shows it again.
        /// </summary>
        private bool connect()
        {
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;

            if (State.EditedTimeline != null)
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }
            else if (userCredential != null)
            {
                timeline = (GoogleCalendarTimeline) timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
                timeline.SourceTypeName = GoogleCalendarPlugin.TimelineTypeName;
                timeline.SourceAddress = "";
                timeline.TimelineKey = instanceGuid;
            }
            else
            {
                // Neither an edited timeline nor a credential is available, so there is nothing to
                // save.
                return false;
            }

            // An empty title falls back to the translated timeline type name.
            timeline.DisplayName = !String.IsNullOrEmpty(Title) ? Title : Translation.Current[TranslationKeys.TimelineTypeNameGoogleCalendar];
            timeline.UpdateInterval = TimeSpan.FromMinutes(1);
            
            // At least one calendar must be checked. Otherwise the error is shown and the status
            // is made visible before the wizard is blocked.
            var checkedCalendars = CalendarList.Where(calendar => calendar.IsChecked).ToArray();
            if (!checkedCalendars.Any())
            {
                Error = new ArgumentException(TranslationKeys.TimelineConfigCalendarListNotSelected);
                ConnectionStatusVisible = true;
                return false;
            }
            timeline.CalendarsToShow = checkedCalendars.Select(l => l.Id).ToArray();

            // New timelines are added to the wizard state and edited ones are updated in place.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        }
        #endregion

        /// <summary>
        /// This is the only page, so finishing goes straight through CanMoveToNextPage.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while an authorization request is running: it cancels the request, disposes
        /// the source and asks to close with Cancel. At any other time this override does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
        public override async Task<bool> CanMoveToNextPage()
        {
            // connect reads and sets view-bound properties, so a thread-pool task hands it to the
            // UI dispatcher with Invoke. The awaited result is connect's own true or false.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(() => connect()));
        }
    }
}
