/*
 * Drives a single-page wizard step that adds or edits an Exchange calendar timeline backed by
 * Office 365. The constructor sets the title, the default update interval and the test-connection
 * command. OnViewLoaded copies an edited timeline's values into the bound properties, restores its
 * credentials and starts a connection test. TestConnection refreshes the token and reads today's
 * calendar items to prove access, reporting through IsAuthSuccess, Error and
 * ConnectionStatusVisible. The cts field is shared between that test and OnCancel, and finishing
 * goes through CanMoveToNextPage, which fixes up the interval and tries to save.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Authentication authentication;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalendarService;
    private readonly IPE passwordProtection;
    private readonly GlobalAppSettings globalAppSettings;
    /// <summary>
    /// Set to true only when OnViewLoaded finds an edited timeline; TestConnection passes its
    /// negation to RefreshTokenSilentlyAsync.
    /// </summary>
    private bool login;
    private string updateInterval;
    private string title;
    private bool connectionStatusVisible;
    private bool isAuthSuccess;
    private Exception error;
    private string connectionErrorHelpTopic;
    /// <summary>
    /// Non-null only while TestConnection is running; OnCancel uses that to tell whether there is
    /// anything to cancel.
    /// </summary>
    private CancellationTokenSource cts;

    public AddExchangeCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365Authentication authentication,
        Office365CalendarService office365CalendarService,
        IPE passwordProtection,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineFactory = timelineFactory;
        this.timelineEntityFactory = timelineEntityFactory;
        this.credentials = credentials;
        this.authentication = authentication;
        this.office365CalendarService = office365CalendarService;
        this.passwordProtection = passwordProtection;
        this.globalAppSettings = globalAppSettings;

        Name = Translation.Current["AddExchangeCalendarTimeline"];
        Title = Translation.Current["AddExchangeCalendarTimeline"];
        // The interval is held as text counting seconds, so the default TimeSpan is shown as its
        // TotalSeconds.
        UpdateInterval = $"{ExchangeCalendarTimeline.DefaultUpdateInterval.TotalSeconds}";
        HelpTopic = WebTopics.HelpAddExchangeTimeline;
        IsAuthSuccess = false;
        TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public DelegateCommand TestConnectionCommand { get; set; }

    /// <summary>
    /// Like the other properties below, the setter skips unchanged values so bindings are notified
    /// only on a real change.
    /// </summary>
    public string UpdateInterval
    {
        get => updateInterval;
        set
        {
            if (updateInterval == value)
            {
                return;
            }

            updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value)
            {
                return;
            }

            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value)
            {
                return;
            }

            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public bool IsAuthSuccess
    {
        get => isAuthSuccess;
        set
        {
            if (isAuthSuccess == value)
            {
                return;
            }

            isAuthSuccess = value;
            OnPropertyChanged(nameof(IsAuthSuccess));
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (Equals(error, value))
            {
                return;
            }

            error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => connectionErrorHelpTopic;
        set
        {
            if (connectionErrorHelpTopic == value)
            {
                return;
            }

            connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    /// <summary>
    /// As the only page, Finish leads straight to CanMoveToNextPage, and GetNextPage returns null.
    /// </summary>
    public override bool IsLastPage => true;

    public override Task<bool> CanMoveToNextPage()
    {
        // The work is marshalled onto the UI thread because it reads and writes bound properties
        // and saves from there.
        return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
        {
            // Text that is empty or not an integer, such as "abc", is replaced by the default
            // seconds before saving, so a bad entry never blocks the save.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = $"{ExchangeCalendarTimeline.DefaultUpdateInterval.TotalSeconds}";
            }

            // On a failed save the page stays open and the connection status is shown instead.
            if (TrySaveTimeline())
            {
                return true;
            }

            ConnectionStatusVisible = true;
            return false;
        }));
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        // Only editing an existing timeline loads values and tests the connection; a new timeline
        // keeps the constructor's defaults.
        if (State.EditedTimeline != null)
        {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current[Translation.ExchangeCalendarName]
                    : State.EditedTimeline.DisplayName;

            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

            // The edited timeline must be an ExchangeCalendarTimeline, otherwise this cast throws
            // InvalidCastException.
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            // Global credentials are replaced only when the timeline already stores an access
            // token.
            if (timeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
            }

            login = true;

            TestConnection();
        }
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    protected override void OnCancel()
    {
        // Cancelling only does something while a connection test is running (cts is set);
        // otherwise this override neither cancels nor closes. The source is taken once, as the
        // test's finally block may clear cts at any moment.
        var source = Interlocked.Exchange(ref cts, null);
        if (source != null)
        {
            source.Cancel();
            source.Dispose();
            OnCloseRequested(MessageButtons.Cancel);
        }
    }

    private async void TestConnection()
    {
        // Earlier results are cleared first, so a stale error or status is not shown while the new
        // test runs.
        Error = null;

        ConnectionStatusVisible = false;

        try
        {
            IsRefreshing = true;
            ShowCancelButton = true;

            // Created fresh for each test so OnCancel can cancel this run; the finally block
            // clears it again.
            cts = new CancellationTokenSource();

            // The token refresh can be cancelled through cts; ConfigureAwait(false) means the code
            // after it need not resume on the captured context.
            await authentication.RefreshTokenSilentlyAsync(!login, cts.Token).ConfigureAwait(false);

            // The items are discarded; fetching today's range only checks that the refreshed token
            // really grants calendar access.
            _ = await office365CalendarService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);

            IsAuthSuccess = true;
        }
        catch (Exception e)
        {
            // Any failure, cancellation included, is logged and shown to the user as a failed
            // connection.
            Error = e;
            ConnectionStatusVisible = true;
            IsAuthSuccess = false;

            ApplicationLog.WriteError(e);
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            cts = null;
        }
    }

    private int GetSelectedColor()
    {
        if (State.EditedTimeline != null)
        {
            // An edited timeline keeps its own color; otherwise a fixed RGB color is built.
            return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
        }

        return ColorHelper.RgbValuesToColor(31, 162, 127);
    }
}
