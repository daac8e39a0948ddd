using System.Reflection;
using Runner;

// The host reads its data folder from the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Starts the host over the given parts, in a data folder of the test's own.</summary>
public sealed class Host : IDisposable
{
    public Host(IDictionary<string, string>? settings = null, params Type[] parts) : this(settings, true, parts)
    {
    }

    /// <summary>With mustStart false, a part whose plug-in class stops at start-up keeps its services.</summary>
    public Host(IDictionary<string, string>? settings, bool mustStart, params Type[] parts)
    {
        DataDir = Directory.CreateTempSubdirectory("parts-").FullName;
        Environment.SetEnvironmentVariable("STUBS_DATA", DataDir);
        Plugins = new PluginHost(DataDir, settings ?? new Dictionary<string, string>());
        foreach (var part in parts)
        {
            Assert.True(Plugins.Load(part.Assembly, Errors) || !mustStart, Errors.ToString());
        }
    }

    public string DataDir { get; }

    public PluginHost Plugins { get; }

    public StringWriter Errors { get; } = new();

    /// <summary>Writes a data file of a stand-in under the data folder.</summary>
    public void Write(string relativePath, string text)
    {
        var path = Path.Combine(DataDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public void Dispose() => Directory.Delete(DataDir, true);
}
