namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Source and timeline types use the same id string.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
  public const string SourceTypeName = "ManicTime/ExchangeCalendar";
  public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}
