using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

/// <summary>
/// The trackers that reach their program through COM: on a machine without COM each one answers
/// for its own process, fails at the program, and gives no document; other processes it leaves alone.
/// </summary>
public class ComTrackerTests
{
    [Theory]
    [InlineData(typeof(Plugins.Acrobat.AcrobatRetreiver), "Acrobat", "System.ArgumentNullException:")]
    [InlineData(typeof(Plugins.AutoCAD.AutoCADRetriever), "ACAD", "AutoCADRetriever: COMException")]
    [InlineData(typeof(Plugins.FileExplorer.FileExplorerRetriever), "explorer", "System.ArgumentNullException:")]
    [InlineData(typeof(Plugins.AutoDeskInventor.InventorRetriever), "Inventor", "InventorRetriever: COMException")]
    [InlineData(typeof(Plugins.MsProject.MsProjectRetriever), "WINPROJ", "MsProjectRetriever: COMException")]
    public void OwnProcessReachesTheProgram(Type part, string process, string failure)
    {
        using var host = new Host(null, part);
        var output = new StringWriter();
        var error = Console.Error;
        Console.SetError(output);
        try
        {
            Assert.Null(host.Plugins.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = "a - b", WindowHandle = 7 }, output));
            Assert.Null(host.Plugins.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a - b" }, output));
        }
        finally
        {
            Console.SetError(error);
        }

        Assert.Single(output.ToString().Split(failure).Skip(1));
    }
}
