// Stand-in for the host maker's date helpers: the day-start shift from the settings (a day may
// start later than midnight, e.g. at 04:00), day numbers (DateOnly.DayNumber) and clock times.
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public readonly struct DayStartShift(TimeSpan shift)
    {
        private readonly TimeSpan _shift = shift;

        public static explicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift._shift;
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The setting "dayStartShift" (such as "04:00:00"); none is midnight.</summary>
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            new(settings.Get<TimeSpan?>("dayStartShift") ?? TimeSpan.Zero);

        /// <summary>A time of the shifted day as the clock time it stands for.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The calendar date of the shifted day the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }

    public static class DateTimeHelper
    {
        /// <summary>A clock time as the host's time; with no shift given, it stays as it is.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class DayNumberExtensions
    {
        /// <summary>Start of the day with that number, the day starting at the shift.</summary>
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        /// <summary>End of the day with that number, the start of the next.</summary>
        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => (date + 1).AsStartDateTime(dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class ClockTimeExtensions
    {
        /// <summary>A time stated in UTC as this machine's clock time; other times stay as they are.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        /// <summary>The activity's name, with the detail below it when there is one.</summary>
        public static string GetPluginTooltipDescription(this string displayName, string detail) =>
            string.IsNullOrEmpty(detail) ? displayName : displayName + Environment.NewLine + detail;

        public static string GetPluginDetailsDescription(this string displayName, string detail) =>
            string.IsNullOrEmpty(detail) || detail == displayName ? displayName : displayName + Environment.NewLine + Environment.NewLine + detail;
    }
}
