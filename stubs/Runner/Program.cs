// The host program's part, as one console program: loads the built parts, runs the host's
// start-up, then runs one command. See README.md for the commands.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Shared.DayStartShifting;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Runner;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Runner document|dayview [options]");
    return 2;
}

var command = args[0];
var options = new Dictionary<string, List<string>>();
for (var index = 1; index + 1 < args.Length; index += 2)
{
    var key = args[index].TrimStart('-');
    if (!options.TryGetValue(key, out var values))
    {
        options[key] = values = new List<string>();
    }

    values.Add(args[index + 1]);
}

string? Option(string key) => options.TryGetValue(key, out var values) ? values[^1] : null;
Dictionary<string, string> Pairs(string key) => (options.GetValueOrDefault(key) ?? new List<string>())
    .Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);

var dataDir = Option("data") ?? Environment.GetEnvironmentVariable("STUBS_DATA") ?? Path.Combine(Path.GetTempPath(), "stubs-data");
dataDir = Path.GetFullPath(dataDir);
Environment.SetEnvironmentVariable("STUBS_DATA", dataDir);
Directory.CreateDirectory(dataDir);

var host = new PluginHost(dataDir, Pairs("setting"));
foreach (var part in FindParts())
{
    if (host.Load(Assembly.LoadFrom(part), Console.Out))
    {
        Console.WriteLine($"Loaded {Path.GetFileNameWithoutExtension(part)}");
    }
}

foreach (var (kind, names) in new (string, IEnumerable<string>)[]
{
    ("timeline types", host.Timelines.TimelineTypes.Keys), ("source types", host.Timelines.SourceTypes.Keys),
    ("day-view loaders", host.Timelines.DayViewLoaders.Keys), ("searches", host.Timelines.ActivityFetchers.Keys),
    ("wizard pages", host.Timelines.AddTimelineViewModelFactories.Keys)
})
{
    Console.WriteLine($"Registered {kind}: {string.Join(", ", names.Order())}");
}

switch (command)
{
    case "document":
        var application = new ApplicationInfo
        {
            ProcessName = Option("process"),
            WindowTitle = Option("title") ?? "",
            ProcessId = Option("pid") is { } pid ? int.Parse(pid) : Environment.ProcessId,
            WindowHandle = Option("hwnd") is { } hwnd ? new IntPtr(long.Parse(hwnd)) : IntPtr.Zero,
            ProductMajorPart = Option("major") is { } major ? int.Parse(major) : null
        };
        var document = host.GetDocument(application, Console.Out);
        Console.WriteLine(document == null
            ? "No document."
            : $"Document: group '{document.DocumentGroupName}', name '{document.DocumentName}', type '{document.DocumentType}'");
        return 0;
    case "dayview":
        var timeline = host.Timelines.Create(Option("type")!, Option("type")!);
        foreach (var (key, json) in Pairs("set"))
        {
            var value = JsonSerializer.Deserialize<JsonElement>(json);
            if (timeline.GetType().GetProperty(key) is { CanWrite: true } property)
            {
                property.SetValue(timeline, value.Deserialize(property.PropertyType));
            }
            else
            {
                timeline.Properties[key] = value.ValueKind == JsonValueKind.String ? value.GetString()! : value;
            }
        }

        var shift = (TimeSpan)host.Settings.GetSnapshot().GetDayStartShift();
        var from = DateTime.Parse(Option("date")!, CultureInfo.InvariantCulture).Date + shift;
        if (!host.Timelines.DayViewLoaders.TryGetValue(timeline.TypeName, out var loader))
        {
            Console.WriteLine($"No day-view loader is registered under '{timeline.TypeName}'.");
            return 1;
        }

        foreach (var (result, error) in PluginHost.LoadDay(loader, timeline, from, from.AddDays(1)))
        {
            if (error != null)
            {
                Console.WriteLine($"Error: {PluginHost.Describe(error)}");
            }

            foreach (var activity in result?.Activities ?? [])
            {
                Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.DisplayName.Replace("\n", " | ")}  [{activity.Group?.DisplayName} #{activity.Group?.Color:X6}]");
            }
        }

        return 0;
    default:
        Console.Error.WriteLine($"Unknown command '{command}'.");
        return 2;
}

// Each part's assembly, from the newest build in its folder's output.
static IEnumerable<string> FindParts()
{
    var root = new DirectoryInfo(AppContext.BaseDirectory);
    while (root != null && !File.Exists(Path.Combine(root.FullName, "Directory.Build.props")))
    {
        root = root.Parent;
    }

    foreach (var folder in root!.GetDirectories().Where(d => Directory.Exists(Path.Combine(d.FullName, "src"))).OrderBy(d => d.Name))
    {
        var project = folder.GetFiles("*.csproj").FirstOrDefault();
        var binaries = new DirectoryInfo(Path.Combine(folder.FullName, "bin"));
        var built = project == null || !binaries.Exists
            ? null
            : binaries.GetFiles(Path.GetFileNameWithoutExtension(project.Name) + ".dll", SearchOption.AllDirectories)
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (built != null)
        {
            yield return built.FullName;
        }
    }
}
