using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Last page of the timeline editor wizard. It lists Outlook's calendar folders to check and
    /// creates a new Outlook calendar timeline, or updates the one being edited.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;

        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                // An equal value raises no PropertyChanged, so bindings are not refreshed for no
                // change.
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// It starts on for a new timeline; the edited timeline's own value replaces it when the
        /// view loads.
        /// </summary>
        private bool useCategories = true;
        public bool UseCategories
        {
            get { return useCategories; }
            set
            {
                if (useCategories == value)
                    return;
                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        /// <summary>
        /// This is null until the folders have loaded, and stays null if loading failed.
        /// </summary>
        private OutlookCalendarModelItem[] calendarList;
        public OutlookCalendarModelItem[] CalendarList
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

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            this.timelineFactory = timelineFactory;

            Name = Translation.Current["add_timeline"];
            Title = Translation.Current["outlook_calendar"];
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
        }

        /// <summary>
        /// Being async void, an exception escaping here would go to the dispatcher instead of a
        /// caller, so everything awaited stays inside the try.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // This is null when a new timeline is being added, or when the edited timeline is of
            // another type; then no calendar starts checked.
            var editedTimeline = State.EditedTimeline as OutlookCalendarTimeline;
            if (editedTimeline != null)
            {
                Title = string.IsNullOrEmpty(editedTimeline.DisplayName) ? Translation.Current["outlook_calendar"] : editedTimeline.DisplayName;
                UseCategories = editedTimeline.UseCategories;
            }

            try
            {
                // It is set before the await and cleared in finally, so the busy state ends even
                // when Outlook fails.
                IsRefreshing = true;
                // Outlook is asked in the background; the calendars the edited timeline shows
                // start checked.
                var folders = await Task.Run(OutlookCalendarImporter.GetAllCalendarFolders);
                CalendarList = folders.Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder,
                    IsChecked = editedTimeline != null && editedTimeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                }).ToArray();
            }
            catch (Exception e)
            {
                // The calendar list keeps its previous value, which is null on a first load; the
                // exception is kept for the view to bind to.
                Error = e;
                ApplicationLog.WriteError(e);
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        private bool CreateOrUpdateTimeline()
        {
            try
            {
                // A null list counts as nothing checked, so the page cannot advance before the
                // calendars have loaded.
                var checkedCalendars = (CalendarList ?? new OutlookCalendarModelItem[0]).Where(c => c.IsChecked).ToArray();

                // At least one calendar must be checked; otherwise the error is shown and the page
                // does not advance.
                if (checkedCalendars.Any() == false)
                {
                    Error = new ArgumentException(Translation.Current["calendar_list_not_selected"]);
                    return false;
                }

                // The cast throws when the edited timeline is of another type; the catch below
                // turns that into Error.
                var timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                if (timeline == null)
                {
                    timeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                    timeline.SourceAddress = "";
                }

                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["outlook_calendar"] : Title;
                timeline.UseCategories = UseCategories;
                // A calendar kept from the edited timeline keeps its colour; a new one gets the
                // colour of its name.
                var previousCalendars = timeline.OutlookCalendars;
                // Calendars are matched by folder id, so a renamed calendar keeps its colour and
                // takes the new name.
                timeline.OutlookCalendars = checkedCalendars.Select(c => new OutlookCalendar
                {
                    Name = c.OutlookCalendarFolder.Name,
                    OutlookCalendarId = c.OutlookCalendarFolder.Id,
                    Color = previousCalendars.FirstOrDefault(p => p.OutlookCalendarId == c.OutlookCalendarFolder.Id)?.Color
                        ?? RandomColorGenerator.GetRandomColor(c.OutlookCalendarFolder.Name)
                }).ToList();

                // Add or update is decided from State and not from the local, because the local
                // was just filled in for a new timeline.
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
                Error = e;
                return false;
            }

            // Error is cleared only on success, so an earlier error stays visible until the page
            // is valid.
            Error = null;
            return true;
        }

        /// <summary>
        /// Invoke blocks a pool thread until the UI thread has run the work, so the task completes
        /// with that result.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            // The timeline is built on the UI thread because it sets bound properties.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(CreateOrUpdateTimeline));
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null; // Last Page
        }

        public override bool IsLastPage => true;
    }
}
