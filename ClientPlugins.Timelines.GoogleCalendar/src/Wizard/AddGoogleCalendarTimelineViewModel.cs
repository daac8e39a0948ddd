/*
 * Wizard page that connects ManicTime to Google Calendar and saves a Google Calendar timeline. In
 * add mode, the user runs AuthorizeCommand. Authorize then obtains OAuth credentials under a fresh
 * key and loads the calendar list. In edit mode, OnViewLoaded loads the list under the timeline's
 * own key, pre-checks its saved calendars and disables authorization. When the user moves on,
 * CanMoveToNextPage calls CreateOrUpdateTimeline on the UI dispatcher; it writes the checked
 * calendars into a new or existing timeline in the wizard state. The cancellation field is shared
 * between Authorize and OnCancel and is non-null only while authorization is running.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;

// ReSharper disable AsyncVoidLambda
// ReSharper disable AsyncConverter.AsyncAwaitMayBeElidedHighlighting

// ReSharper disable once CheckNamespace
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using ManicTime.GoogleCalendar;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    /// <summary>
    /// Generated once per view model. It keys both the credentials and the calendar list in add
    /// mode, and it becomes the new timeline's TimelineKey, so the timeline later finds the
    /// credentials obtained here.
    /// </summary>
    private readonly string uniqueId = Guid.NewGuid().ToString();
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleService;
    private DelegateCommand authorizeCommand;
    private string title;
    private bool connectionStatusVisible;
    private Exception error;
    private GoogleCalendarListItem[] calendarList;
    private bool calendarListVisible;
    private string connectionErrorHelpTopic;
    private UserCredential credential;
    private CancellationTokenSource cancellation;

    public DelegateCommand AuthorizeCommand
    {
        get => authorizeCommand;
        private set => authorizeCommand = value;
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value) return;
            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get { return connectionStatusVisible; }
        set
        {
            if (connectionStatusVisible == value) return;
            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
            // ConnectionSuccessful is raised as well, so bindings to it re-read whenever the
            // status panel is shown or hidden.
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public Exception Error
    {
        get { return error; }
        set
        {
            if (error == value) return;
            error = value;
            this.OnPropertyChanged(nameof(Error));
            // Each change to a different value passes the new value to ViewHelper.ShowError.
            ViewHelper.ShowError(WindowHost, error);
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get => calendarList;
        set
        {
            if (calendarList == value) return;
            calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public bool CalendarListVisible
    {
        get { return calendarListVisible; }
        set
        {
            if (calendarListVisible == value) return;
            calendarListVisible = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => connectionErrorHelpTopic;
        set
        {
            if (connectionErrorHelpTopic == value) return;
            connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    /// <summary>
    /// In add mode, success means a credential was obtained. In edit mode no authorization happens,
    /// so success means no error has been recorded.
    /// </summary>
    public bool ConnectionSuccessful => State.EditedTimeline is null
        ? credential is not null
        : Error is null;

    public AddGoogleCalendarTimelineViewModel(
        ITimelineFactory timelineFactory,
        GoogleCalendarService googleCalendarService)
    {
        this.timelineFactory = timelineFactory;
        this.googleService = googleCalendarService;

        Name = Translation.Current[
            "res.googleCalendarManicTime"];
        Title = Translation.Current[
            "res.googleCalendarManicTime"];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new DelegateCommand(Authorize);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public override async void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        bool isEditMode = this.State.EditedTimeline != null;
        if (isEditMode)
        {
            this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                ? Translation.Current["res.googleCalendarAddGoogleCalendarView_DefaultNamePartial"]
                : this.State.EditedTimeline.DisplayName;

            // Edit mode needs no authorization step, so the list is loaded immediately using the
            // timeline's stored key.
            await this.RefreshCalendarListAsync();
        }

        // Authorization is only offered for a new timeline.
        this.AuthorizeCommand.CanExecute = isEditMode == false;
    }

    /// <summary>
    /// Cancellation is swallowed silently, and any other failure clears the credential and is shown
    /// through Error. The calendar list is then refreshed whatever the authorization outcome, and
    /// its own failure also goes to Error.
    /// </summary>
    private async void Authorize()
    {
        try
        {
            this.IsRefreshing = true;
            this.ShowCancelButton = true; // NOTE: It opens pop-up for logging in with browser; don't make people wait until it timeouts.
            // Kept in a field so OnCancel can cancel the browser login that InitCredentials may be
            // waiting on.
            this.cancellation = new CancellationTokenSource();

            await this.InitCredentials(this.cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            this.credential = null;
            this.Error = e;
        }
        finally
        {
            this.ShowCancelButton = false;
            this.IsRefreshing = false;
            // Reset so OnCancel only acts while an authorization is in progress.
            this.cancellation = null;
        }

        try
        {
            await this.RefreshCalendarListAsync();
        }
        catch (Exception e)
        {
            this.Error = e;
        }

        this.OnPropertyChanged(nameof(ConnectionSuccessful));
        this.ConnectionStatusVisible = true;
    }

    private async Task RefreshCalendarListAsync()
    {
        // A null or non-Google edited timeline falls through to the add-mode key.
        if (this.State.EditedTimeline is not GoogleCalendarTimeline timeline)
        {
            this.CalendarList = await this.googleService.GetCalendarList(this.uniqueId);
        }
        else
        {
            this.CalendarList = await this.googleService.GetCalendarList(timeline.TimelineKey);

            // For example, with CalendarsToShow of a and b and a fetched list of a, b and c, a and
            // b become checked and c unchecked.
            if (timeline.CalendarsToShow is not null)
            {
                EnumerableHelper.Each(
                    this.CalendarList,
                    cal => cal.IsChecked = timeline.CalendarsToShow.Contains(cal.Id));
            }
        }

        this.CalendarListVisible = true;
    }

    public override async Task<bool> CanMoveToNextPage()
    {
        // The work runs on a task but is marshalled synchronously back onto the UI thread, because
        // CreateOrUpdateTimeline sets bound properties and changes the wizard state.
        return await Task.Factory.StartNew(
            () => Application.Current.Dispatcher.Invoke(() => this.CreateOrUpdateTimeline()));
    }

    private async Task<bool> InitCredentials(CancellationToken cancellationToken)
    {
        this.credential = await this.googleService.GetCredentialsAsync(this.uniqueId, cancellationToken);
        return this.credential != null;
    }

    private bool CreateOrUpdateTimeline()
    {
        // Hidden first, then shown again only if no calendar is selected.
        ConnectionStatusVisible = false;

        GoogleCalendarTimeline timeline;
        if (this.State.EditedTimeline is null)
        {
            if (this.credential is null)
            {
                // In add mode without a credential the page refuses to advance, and no error is
                // reported.
                return false;
            }

            timeline = (GoogleCalendarTimeline)this.timelineFactory.Create(
                GoogleCalendarPlugin.TimelineTypeName,
                "ClientPlugin.TimelineEditor.GoogleCalendar");
            timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            timeline.SourceAddress = string.Empty;
            // Matches the key the credentials were stored under during Authorize.
            timeline.TimelineKey = this.uniqueId;
        }
        else
        {
            timeline = (GoogleCalendarTimeline)State.EditedTimeline;
        }

        timeline.DisplayName = !string.IsNullOrEmpty(Title)
            ? Title
            : Translation.Current["res.googleCalendarAddGoogleCalendarView_DefaultNamePartial"];
        // Fixed refresh interval of ten minutes, set on both new and edited timelines.
        timeline.UpdateInterval = TimeSpan.FromMinutes(10);

        // The list is null when fetching it failed; nothing is then checked.
        var checkedCalendarsList = (this.CalendarList ?? [])
            .Where(l => l.IsChecked);

        var calendars = checkedCalendarsList.ToArray();

        // An empty selection sets an error, which is shown through the Error setter, and blocks
        // the wizard.
        if (calendars.Any() == false)
        {
            Error = new ArgumentException(
                Translation.Current["res.googleCalendarAddGoogleCalendarView_NoneCalendarsSelected"]);
            ConnectionStatusVisible = true;
            return false;
        }

        // Only the ids of the checked calendars are stored.
        timeline.CalendarsToShow = calendars.Select(l => l.Id).ToArray();

        if (this.State.EditedTimeline is null)
        {
            this.State.AddTimeline(timeline);
        }
        else
        {
            this.State.UpdateTimeline(timeline);
        }

        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        // No page follows; together with IsLastPage, this makes the wizard a single page.
        return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        // With no authorization running, this override does nothing. During authorization it
        // aborts the login wait, disposes the token source and closes the wizard with Cancel.
        if (this.cancellation is not null)
        {
            this.cancellation.Cancel();
            this.cancellation.Dispose();
            this.OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
