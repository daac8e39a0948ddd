/*
 * Exposes the plugin's recent-files file name, two window title patterns and two executable names;
 * each property looks up its string by numeric id from the embedded resource table on every
 * access.
 */
namespace Plugins.BluebeamRevu;

internal static class BluebeamRevuConstants
{
    public static string RecentFilesFileName => ResourceStrings.GetString(32505);
    public static string WindowTitleNoGroupRegex => ResourceStrings.GetString(32352);
    public static string WindowTitleGroupRegex => ResourceStrings.GetString(32645);
    public static string ExecutableNamePattern => ResourceStrings.GetString(32706);
    public static string LegacyExecutableName => ResourceStrings.GetString(32711);
}
