/*
 * Drives the last page of a wizard that creates or edits an Office 365 calendar timeline. When an
 * existing timeline is being edited, the page loads its title, interval and stored credentials and
 * then runs the connection test once by itself. The connection test refreshes the token silently
 * and then fetches the calendar list, pre-checking calendars saved earlier. When moving on, the
 * page normalizes the interval, and ValidateSave writes the credentials and the checked calendars
 * into a new or existing timeline, which it hands to the wizard state. A cancellation source
 * exists only while a test runs, so Cancel can abort that test.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly Office365Authentication authentication;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService calendarService;

    /// <summary>
    /// Non-null only between the start of OnTestConnection and its finally block, and OnCancel uses
    /// that to tell whether a test is running.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    public DelegateCommand TestConnectionCommand { get; set; }

    /// <summary>
    /// Set only in the edit branch of OnViewLoaded, and its negation is passed to the silent token
    /// refresh.
    /// </summary>
    private bool editing;

    /// <summary>
    /// Holds the update period in seconds as text, parsed as an int on save and reset to "90" when
    /// empty or not an integer.
    /// </summary>
    private string updateInterval;
    public string UpdateInterval
    {
        get { return updateInterval; }
        set
        {
            if (updateInterval == value)
                return;
            updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    private string title;
    public string Title
    {
        get { return title; }
        set
        {
            if (title == value)
                return;
            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    private bool connectionStatusVisible;
    public bool ConnectionStatusVisible
    {
        get { return connectionStatusVisible; }
        set
        {
            if (connectionStatusVisible == value)
                return;
            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    private bool isAuthSuccess;
    public bool IsAuthSuccess
    {
        get { return isAuthSuccess; }
        set
        {
            if (isAuthSuccess == value)
                return;
            isAuthSuccess = value;
            OnPropertyChanged(nameof(IsAuthSuccess));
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
            OnPropertyChanged(nameof(Error));
        }
    }

    private bool noCalendarsSelectedMessageVisible;
    public bool NoCalendarsSelectedMessageVisible
    {
        get { return noCalendarsSelectedMessageVisible; }
        set
        {
            if (noCalendarsSelectedMessageVisible == value)
                return;
            noCalendarsSelectedMessageVisible = value;
            OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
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

    /// <summary>
    /// Replaced as a whole by each successful calendar load, and ValidateSave reads the IsChecked
    /// flags of its items.
    /// </summary>
    private Office365CalendarViewModelItem[] calendarList;
    public Office365CalendarViewModelItem[] CalendarList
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

    /// <summary>
    /// Sets the values for creating a new timeline, which OnViewLoaded overwrites when an existing
    /// timeline is edited.
    /// </summary>
    public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService)
    {
        this.timelineFactory = timelineFactory;
        this.credentials = credentials;
        this.authentication = authentication;
        this.calendarService = office365CalenderService;

        Name = Translation.Current["add_timeline"];
        Title = Translation.Current["add_timeline"];
        UpdateInterval = "90";

        HelpTopic = WebTopics.HelpAddExchangeTimeline;

        IsAuthSuccess = false;

        TestConnectionCommand = new DelegateCommand(OnTestConnection)
        {
            CanExecute = true
        };

        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        if (State.EditedTimeline != null) // EDIT
        {
            var editedTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;

            // In Editing Mode
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["exchange_calendar"] : State.EditedTimeline.DisplayName;
            // TotalSeconds is a double, so 90 seconds gives "90", but a fractional value such as
            // 90.5 gives "90.5", which fails int.TryParse and becomes "90" in CanMoveToNextPage.
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Stored credentials replace the global ones only when the timeline has an access
            // token; otherwise the global credentials stay as they were.
            if (editedTimeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
            }
            editing = true;

            OnTestConnection();

            // OnTestConnection is async void and returns at its first await, so the button is
            // disabled while the test is still running; the catch block enables it again if the
            // test fails.
            TestConnectionCommand.CanExecute = false;
        }
    }

    /// <summary>
    /// Clears earlier error and status flags, then refreshes authentication and loads calendars;
    /// any failure is shown through Error and ConnectionStatusVisible instead of being thrown.
    /// </summary>
    private async void OnTestConnection()
    {
        Error = null;

        ConnectionStatusVisible = false;
        NoCalendarsSelectedMessageVisible = false;

        try
        {
            try
            {
                IsRefreshing = true;

                cancellationTokenSource = new CancellationTokenSource();

                ShowCancelButton = true;

                // ConfigureAwait(false) lets the code after this line run off the UI thread, which
                // is why the catch block goes through the dispatcher to change the command.
                await authentication.RefreshTokenSilentlyAsync(!editing, cancellationTokenSource.Token).ConfigureAwait(false);

                await InitializeCalendarList().ConfigureAwait(false);

                // Reached only when both the token refresh and the calendar load succeed.
                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                Error = e;
                Application.Current.Dispatcher.Invoke(() => EnableTestConnection());
                CalendarListVisible = false;
                IsAuthSuccess = false;
                ConnectionStatusVisible = true;
                ApplicationLog.WriteError(e);
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the refresh indicator and the
            // Cancel button never stay on.
            ShowCancelButton = false;
            IsRefreshing = false;
            cancellationTokenSource = null;
        }
    }

    private async Task InitializeCalendarList()
    {
        var editedTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;
        CalendarList = await calendarService.GetCalendarViewModelItems();
        // When editing, only previously saved calendars still returned by the service are
        // checked. Ids that are no longer listed are dropped on save, because SelectedCalendars is
        // rebuilt from this list.
        if (editedTimeline != null && editedTimeline.SelectedCalendars != null)
        {
            // For example, with saved ids {A, B} and a service list of A and C, A is checked and C
            // is not, while B has no item at all.
            CalendarList.Each(d =>
            {
                d.IsChecked = editedTimeline.SelectedCalendars.Contains(d.Id);
            });
        }
        CalendarListVisible = true;
    }

    /// <summary>
    /// Editing keeps the stored color, and a new timeline gets the fixed RGB value 128, 0, 160.
    /// </summary>
    private int GetColor()
    {
        return State.EditedTimeline != null ? ((ExchangeCalendarTimeline) State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(128, 0, 160);
    }

    /// <summary>
    /// Returns false, leaving the wizard state unchanged, when no calendar is checked or when any
    /// step throws; in that case the exception is stored in Error.
    /// </summary>
    private bool ValidateSave()
    {
        try
        {
            ExchangeCalendarTimeline timeline;

            if (State.EditedTimeline == null)
            {
                //CreateMode
                timeline = (ExchangeCalendarTimeline) timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "Office365Calendar");
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
            }
            else
            {
                timeline = (ExchangeCalendarTimeline) State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["exchange_calendar"] : Title;
            // Empty text falls back to 90 seconds, and text that is not an integer makes int.Parse
            // throw, which the catch below turns into a false result.
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 90.0 : int.Parse(UpdateInterval));
            timeline.Color = GetColor();

            // The token data comes from the shared credentials object, which the connection test
            // refreshed or OnViewLoaded filled from the edited timeline.
            timeline.AccessToken = credentials.AccessToken;

            timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);

            ((ConcurrentDictionary<string, object>) timeline.Properties).TryRemove(Office365CredentialCachePropertyHelper.AccessTokenCacheKey, out _);

            ((ConcurrentDictionary<string, object>) timeline.Properties).TryRemove(Office365CredentialCachePropertyHelper.AccountCacheKey, out _);

            if (credentials.SerializedTokenCache != null)
            {
                // Stores each element of the token cache as an int in a new array.
                timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(d => (int) d).ToArray();
            }
            timeline.SourceAddress = "";

            // CalendarList stays null when no test has succeeded, and then Where throws, which
            // ends in the catch with a false result.
            var selectedCalendars = CalendarList.Where(d => d.IsChecked).ToArray();

            if (selectedCalendars.Any() == false)
            {
                ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["calendar_list_not_selected"], Translation.Current["calendar_list_not_selected_no_entries_are_shared"], MessageButtons.Ok);
                NoCalendarsSelectedMessageVisible = true;
                return false;
            }
            else
            {
                NoCalendarsSelectedMessageVisible = false;
            }

            timeline.SelectedCalendars = selectedCalendars.Select(d => d.Id).ToArray();

            // Whether the timeline is added or updated depends on the same EditedTimeline check
            // that chose between create and edit above.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }
        }
        catch (Exception e)
        {
            // Any failure while saving also marks authentication as failed, so the page shows the
            // failure state.
            IsAuthSuccess = false;
            Error = e;
            return false;
        }
        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null; // Last Page
    }

    public override bool IsLastPage => true;

    /// <summary>
    /// Does nothing unless a connection test is running; otherwise it cancels that test, disposes
    /// its source and asks the window to close with the Cancel result.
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

    /// <summary>
    /// Called through Dispatcher.Invoke from the failure path of OnTestConnection so that the
    /// command changes on the UI thread.
    /// </summary>
    private bool EnableTestConnection()
    {
        TestConnectionCommand.CanExecute = true;
        return true;
    }

    /// <summary>
    /// Task.Run together with Dispatcher.Invoke gives the caller a Task, while the validation and
    /// property changes run on the UI thread.
    /// </summary>
    public override Task<bool> CanMoveToNextPage()
    {
        return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
        {
            // For example, "abc" or "" becomes "90" before saving, so int.Parse in ValidateSave
            // only receives integer text.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                UpdateInterval = "90";

            if (ValidateSave())
                return true;

            // Shows the connection status only when the failure was not the no-calendars case,
            // because that case already shows its own message.
            ConnectionStatusVisible = NoCalendarsSelectedMessageVisible == false;

            return false;
        }));
    }
}
