using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

public class BluebeamRevuTests
{
    [Fact]
    public void TrackerStopsAtTheHiddenExecutableNamesWhileTheOtherPartsStillAnswer()
    {
        // The host loads both retrievers, so a failure in one can be checked against the other on
        // the same writer.
        using var host = new Host(null, typeof(Plugins.BluebeamRevu.BluebeamRevuRetriever), typeof(Plugins.AutoCAD.AutoCADRetriever));
        var output = new StringWriter();

        // A retriever's exception is not thrown to the caller: it is written to the writer as
        // "TypeName: ExceptionType" and GetDocument gives null.
        Assert.Null(host.Plugins.GetDocument(new ApplicationInfo { ProcessName = "Revu", WindowTitle = "plan.pdf - Revu", ProductMajorPart = 21 }, output));
        Assert.Contains("BluebeamRevuRetriever: TypeInitializationException", output.ToString());
        Assert.Contains("ResourceTable", output.ToString());

        // The second call still reaches the AutoCAD retriever, as its own COMException in the
        // shared output shows.
        Assert.Null(host.Plugins.GetDocument(new ApplicationInfo { ProcessName = "acad", WindowTitle = "plan.dwg" }, output));
        Assert.Contains("AutoCADRetriever: COMException", output.ToString());
    }

    [Fact]
    public void RecentFilesListIsReadEntryByEntry()
    {
        var stream = new MemoryStream();
        // leaveOpen is true so the stream stays usable for reading after the writer is disposed
        // and flushed.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(7u);
            writer.Write(0L);
            // Entry count: the reader must return exactly two records.
            writer.Write(2u);
            foreach (var (folder, file, ticks, comment) in new[] { (@"C:\Jobs", "plan.pdf", 100L, "  checked  "), (@"D:\B", "b.pdf", 200L, "") })
            {
                writer.Write(5L);
                writer.Write(true);
                writer.Write(folder);
                writer.Write(file);
                writer.Write(ticks);
                writer.Write(3);
                writer.Write("Drawings");
                // The padded comment comes back trimmed as "checked", and the empty one stays
                // empty.
                writer.Write(comment);
            }
        }

        stream.Position = 0;
        var records = DocumentReader.ReadDocumentList(new BinaryReader(stream, Encoding.UTF8));

        Assert.Equal(2, records.Length);
        Assert.Equal((@"C:\Jobs", "plan.pdf", new DateTime(100), 3, "Drawings", "checked"),
            (records[0].Folder, records[0].FileName, records[0].LastWriteUtc, records[0].Number, records[0].Category, records[0].Comment));
        Assert.Equal(("b.pdf", new DateTime(200), ""), (records[1].FileName, records[1].LastWriteUtc, records[1].Comment));
        // Ending exactly at the stream's length shows the reader consumed every field of both
        // entries, no more and no less.
        Assert.Equal(stream.Length, stream.Position);
    }
}
