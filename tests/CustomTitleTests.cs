using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    private const string DefaultRules = "Plugin that populates window-title with data from Recent Files list.";
    /// <summary>
    /// The counter gives every lookup its own window handle, so no two queries share one.
    /// </summary>
    private static int _window = 1;

    private static Host Start(string? dataDir = null, IDictionary<string, string>? settings = null)
    {
        var host = new Host(settings);
        if (dataDir != null)
        {
            // The files are copied before Load, so start-up sees them when it writes or migrates
            // the rules.
            foreach (var file in Directory.GetFiles(dataDir))
            {
                File.Copy(file, Path.Combine(host.DataDir, Path.GetFileName(file)));
            }
        }

        // On failure the collected error text becomes the assertion message.
        Assert.True(host.Plugins.Load(typeof(CustomTitleRetreiver).Assembly, host.Errors), host.Errors.ToString());
        return host;
    }

    private static string LocalRules(Host host) => Path.Combine(host.DataDir, "Plugins.CustomTitle", "!CustomTitle.txt");

    private static DocumentInfo? Document(Host host, string process, string title) =>
        host.Plugins.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 4242, WindowHandle = _window++ }, host.Errors);

    [Fact]
    public void StartUpWritesTheDefaultRulesAndMigratesAnOlderFile()
    {
        using (var fresh = Start())
        {
            Assert.Equal(DefaultRules, File.ReadAllText(LocalRules(fresh)));
        }

        var older = Directory.CreateTempSubdirectory().FullName;
        // An older rules.txt is moved into the local rules file and removed.
        File.WriteAllText(Path.Combine(older, "rules.txt"), "notepad\t(.*) - Notepad");
        using (var migrated = Start(older))
        {
            Assert.Equal("notepad\t(.*) - Notepad", File.ReadAllText(LocalRules(migrated)));
            Assert.False(File.Exists(Path.Combine(migrated.DataDir, "rules.txt")));
        }

        // A rules.txt holding only the default text still leaves the default rules and is removed.
        File.WriteAllText(Path.Combine(older, "rules.txt"), DefaultRules);
        using (var unchanged = Start(older))
        {
            Assert.Equal(DefaultRules, File.ReadAllText(LocalRules(unchanged)));
            Assert.False(File.Exists(Path.Combine(unchanged.DataDir, "rules.txt")));
        }
    }

    [Fact]
    public void TitleRulesGiveGroupAndDocumentLocalRulesFirst()
    {
        var commonRules = Path.Combine(Path.GetDirectoryName(typeof(CustomTitleRetreiver).Assembly.Location)!, "!CustomTitle.txt");
        // The common rules file sits beside the assembly and is deleted in finally, so other tests
        // do not pick it up.
        File.WriteAllText(commonRules, "notepad\t(.*) - Notepad\r\nword\t(.*) - Word" + Environment.NewLine);
        try
        {
            using var host = Start();
            // The lines are tab-separated. The "#" line and the space-separated line must be
            // ignored. The used line gives process, title regex, an empty field, group template,
            // document regex and document template.
            File.WriteAllText(LocalRules(host), string.Join(Environment.NewLine,
                "# comment\tline", "notepad (.*) - Notepad", "notepad\t(.*) - Notepad\t\t$1 (edited)\t(.*) - Notepad\t/notes/$1", "notepad\tno (match)"));

            // The process name "Notepad" still matches the lower-case rule, and the local rule
            // wins over the common notepad rule.
            var edited = Document(host, "Notepad", "a.txt - Notepad");
            Assert.Equal(("a.txt (edited)", "/notes/a.txt", "File"), (edited!.DocumentGroupName, edited.DocumentName, edited.DocumentType));
            var common = Document(host, "word", "b.docx - Word");
            // With only a title regex, both group and name take the first capture.
            Assert.Equal(("b.docx", "b.docx"), (common!.DocumentGroupName, common.DocumentName));
            Assert.Null(Document(host, "notepad", "Untitled"));
        }
        finally
        {
            File.Delete(commonRules);
        }
    }

    [Fact]
    public void EditingTheLocalRulesWhileRunningTakesEffect()
    {
        using var host = Start();
        Assert.Null(Document(host, "notepad", "a.txt - Notepad"));

        File.WriteAllText(LocalRules(host), "notepad\t(.*) - Notepad");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        DocumentInfo? document;
        // The edit is picked up some time after the write, so the test polls every 100 ms for up
        // to 10 seconds.
        while ((document = Document(host, "notepad", "a.txt - Notepad")) == null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
        }

        Assert.Equal("a.txt", document?.DocumentGroupName);
    }

    [Fact]
    public void JumpListGivesTheNewestEntryOfTheTitledDocument()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The jump list is written under a temporary XDG_CONFIG_HOME, and the old value is
        // restored in finally.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var folder = Path.Combine(config, @"Microsoft\Windows\Recent\AutomaticDestinations");
            Directory.CreateDirectory(folder);
            var now = DateTimeOffset.Now;
            // The .bak entry is the newest but has another name. Of the two report.txt entries,
            // the one from an hour ago beats the one from two hours ago.
            WriteJumpList(Path.Combine(folder, "9b9cdc69c1c24e2b.automaticDestinations-ms"),
                ("/docs/old/report.txt", now.AddHours(-2)), ("/docs/new/report.txt", now.AddHours(-1)), ("/docs/report.txt.bak", now));
            using var host = Start(settings: new Dictionary<string, string> { ["isEnabled"] = "true" });
            File.WriteAllText(LocalRules(host), "notepad\t(.*) - Notepad");

            Assert.Equal("/docs/new/report.txt", Document(host, "notepad", "report.txt - Notepad")?.DocumentName);
            // A title with no jump-list entry keeps the captured file name.
            Assert.Equal("other.txt", Document(host, "notepad", "other.txt - Notepad")?.DocumentName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    /// <summary>A jump list of format version 4 with the given entries.</summary>
    internal static void WriteJumpList(string path, params (string Path, DateTimeOffset LastModified)[] entries)
    {
        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        using var writer = new BinaryWriter(stream, Encoding.Unicode);
        // The header is the version, the entry count and 24 zero bytes, 32 bytes in all.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (entryPath, lastModified) in entries)
        {
            // Each entry has 100 zero bytes, the FILETIME, 20 zero bytes, a ushort char count, the
            // UTF-16 path and 4 zero bytes. "/docs/new/report.txt" (20 chars) takes
            // 100+8+20+2+40+4 = 174 bytes.
            writer.Write(new byte[8 + 64 + 16 + 4 + 4 + 4]);
            writer.Write(lastModified.ToFileTime());
            writer.Write(new byte[4 + 4 + 4 + 8]);
            writer.Write((ushort)entryPath.Length);
            writer.Write(entryPath.ToCharArray());
            writer.Write(0);
        }
    }
}
