using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Api;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly Office365Credentials _office365Credentials;
		private readonly Office365CalendarService _office365CalenderService;
		private readonly IPE _iIpe;
		private readonly GlobalAppSettings _globalAppSettings;

		public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_office365Credentials = credentials;
			_globalAppSettings = globalAppSettings;
			_office365CalenderService = office365CalenderService;
			_iIpe = iIpe;
		}

		/// <summary>
		/// Returns at once and loads on a background thread. The callback runs once, on that worker
		/// thread, not the caller's thread, with the error when a timeline could not be loaded.
		/// </summary>
		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				var timelines = timelinesWithTimestamps.Select(k => k.Key).ToList();
				// Every requested timeline gets a key up front, so the callback sees all of them
				// even before their results are filled in.
				var result = timelines.ToDictionary(a => a, a => (DayViewLoadResult)null);
				try
				{
					var dayStartShift = (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift();
					foreach (var timeline in timelines)
					{
						var wrapper = timeline.GetControllerAs<ExchangeCalendarTimeline>();
						if (wrapper.AccessToken != null)
						{
							_office365Credentials.SetGlobalCredentialsFromTimelineOptions(wrapper);
						}

						// Each timeline is read with its own credentials and selected calendars, and
						// gets entities bound to itself.
						var immutableActivitiesArray = ExchangeCalendarImporter.GetEvents(wrapper, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), fromLocalTime, toLocalTime, _office365CalenderService, _iIpe.Decrypt, dayStartShift);
						var dayViewLoadResult = new DayViewLoadResult(immutableActivitiesArray, new Folder[0], null);
						result[timeline] = dayViewLoadResult;
					}
				}
				catch (Exception e)
				{
					// A failing timeline ends the load; the results so far are reported with the error.
					onLoadComplete(result, e);
					return;
				}
				onLoadComplete(result, null);
			});
		}
	}
}
