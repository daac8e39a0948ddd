namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Source and timeline types use the same id string; the plugin repeats the literal instead of
/// using these constants.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
  public const string SourceTypeName = "ManicTime/ExchangeCalendar";
  public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}
