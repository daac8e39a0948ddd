/*
 * Returns a timeline's calendar events as activities for a range of day numbers. Enumerate takes
 * the timeline's options from its controller and sets the global credentials from them when an
 * access token is present. It converts the day bounds to times using the global day-start shift.
 * It then fetches events through the importer, which receives factories that create groups and
 * activities bound to this timeline, and yields them with the latest end time first.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Api;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly Office365Credentials _office365Credentials;
		private readonly Office365CalendarService _office365CalenderService;
		private readonly IPE _iIpe;
		private readonly GlobalAppSettings _globalAppSettings;

		public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_office365Credentials = credentials;
			_office365CalenderService = office365CalenderService;
			_iIpe = iIpe;
			_globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			var wrapper = timeline.GetControllerAs<ExchangeCalendarTimeline>();
			// The shift is read once per call, so both bounds and the importer use the same value.
			var dayStartShift = (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift();
			// Without a token, the shared credentials object is left unchanged.
			if (wrapper.AccessToken != null)
			{
				_office365Credentials.SetGlobalCredentialsFromTimelineOptions(wrapper);
			}

			var activities = ExchangeCalendarImporter.GetEvents(wrapper, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
				startDate.AsStartDateTime(dayStartShift), endDate.AsEndDateTime(dayStartShift), _office365CalenderService, _iIpe.Decrypt, dayStartShift)
			.OrderByDescending(a => a.EndTime);

			// Because the method yields, the credential setup and fetch only run when the caller
			// starts enumerating.
			foreach (var activity in activities)
			{
				yield return activity;
			}
		}

	}
}
