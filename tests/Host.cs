using System.Reflection;
using Runner;

// The host reads its data folder from the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Starts the host over the given parts, in a data folder of the test's own.</summary>
public sealed class Host : IDisposable
{
    public Host(IDictionary<string, string>? settings = null, params Type[] parts)
    {
        DataDir = Directory.CreateTempSubdirectory("parts-").FullName;
        Environment.SetEnvironmentVariable("STUBS_DATA", DataDir);
        Plugins = new PluginHost(DataDir, settings ?? new Dictionary<string, string>());
        foreach (var part in parts)
        {
            Assert.True(Plugins.Load(part.Assembly, Errors), Errors.ToString());
        }
    }

    public string DataDir { get; }

    public PluginHost Plugins { get; }

    public StringWriter Errors { get; } = new();

    public void Dispose() => Directory.Delete(DataDir, true);
}
