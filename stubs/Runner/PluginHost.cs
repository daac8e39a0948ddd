// The host program's start-up, as it joins the parts: creates each part's configurator, builds the
// part's service provider over the host's own services, then creates the part's [Plugin] classes.
using System.Reflection;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Api;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Runner;

public sealed class PluginHost
{
    private readonly List<(string Part, IServiceProvider Services)> _parts = new();

    public PluginHost(string dataDir, IDictionary<string, string> settings)
    {
        DataDir = dataDir;
        Settings = new GlobalAppSettings(dataDir, settings);
        HostServices.AddSingleton(Settings);
        HostServices.AddSingleton(Timelines);
        HostServices.AddSingleton<ITimelineTypeRegistry>(Timelines);
        HostServices.AddSingleton<ISourceTypeRegistry>(Timelines);
        HostServices.AddSingleton<ITimelineFactory>(Timelines);
        HostServices.AddSingleton<ITimelineEntityFactory>(Timelines);
        HostServices.AddSingleton<ITranslator>(new Translator());
        HostServices.AddSingleton<IPE>(new PE());
        HostServices.AddSingleton(new TimelinesMessageClient());
        HostServices.AddSingleton(LoggerFactory.Create(builder => builder
            .AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace)
            .SetMinimumLevel(LogLevel.Debug)));
    }

    public string DataDir { get; }

    public GlobalAppSettings Settings { get; }

    /// <summary>The host's timeline registries, which every part registers with.</summary>
    public TimelineRegistry Timelines { get; } = new();

    /// <summary>The host's own services, which every part's provider also serves.</summary>
    public IServiceCollection HostServices { get; } = new ServiceCollection();

    /// <summary>The [Plugin] objects created at start-up.</summary>
    public List<object> Plugins { get; } = new();

    /// <summary>Loads one part; a part whose start-up throws is reported and left out.</summary>
    public bool Load(Assembly assembly, TextWriter errors)
    {
        var name = assembly.GetName().Name!;
        try
        {
            var types = GetTypes(assembly);
            var context = new PluginContext(Path.GetDirectoryName(assembly.Location)!, Path.Combine(DataDir, name), new PluginSpec(name));
            var services = new ServiceCollection();
            foreach (var descriptor in HostServices)
            {
                ((ICollection<ServiceDescriptor>)services).Add(descriptor);
            }

            services.AddSingleton(context);
            foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var configurator = type.GetConstructor([typeof(PluginContext)]) is { } constructor
                    ? constructor.Invoke([context])
                    : Activator.CreateInstance(type);
                ((IServiceConfigurator)configurator!).ConfigureServices(services);
            }

            var provider = services.BuildServiceProvider();
            _parts.Add((name, provider));
            foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                Plugins.Add(Create(provider, type));
            }

            return true;
        }
        catch (Exception exception)
        {
            errors.WriteLine($"Part {name} did not start: {Describe(exception)}");
            return false;
        }
    }

    /// <summary>Every part's retrievers, in their call order.</summary>
    public IEnumerable<IDocumentRetreiver> Retrievers => _parts
        .SelectMany(part => part.Services.GetServices<IDocumentRetreiver>())
        .OrderBy(retriever => retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

    /// <summary>The first document with a group; a retriever that throws is logged and passed over.</summary>
    public DocumentInfo? GetDocument(ApplicationInfo application, TextWriter errors)
    {
        foreach (var retriever in Retrievers)
        {
            try
            {
                var document = retriever.GetDocument(application);
                if (!string.IsNullOrEmpty(document?.DocumentGroupName))
                {
                    return document;
                }
            }
            catch (Exception exception)
            {
                errors.WriteLine($"{retriever.GetType().Name}: {Describe(exception)}");
            }
        }

        return null;
    }

    /// <summary>
    /// Loads one period of a timeline through the loader, as the day view does: each result the
    /// loader reports, or its error.
    /// </summary>
    public static List<(DayViewLoadResult? Result, Exception? Error)> LoadDay(IDayViewLoader loader, Timeline timeline, DateTime from, DateTime to)
    {
        var reports = new List<(DayViewLoadResult?, Exception?)>();
        using var done = new SemaphoreSlim(0);
        loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, from, to, (results, error) =>
        {
            lock (reports)
            {
                reports.Add((results.GetValueOrDefault(timeline), error));
            }

            done.Release();
        });
        if (!done.Wait(TimeSpan.FromSeconds(60)))
        {
            throw new TimeoutException("The loader reported nothing.");
        }

        return reports;
    }

    public T GetService<T>(string part) where T : notnull =>
        _parts.First(p => p.Part == part).Services.GetRequiredService<T>();

    /// <summary>The exception and the ones inside it, outermost first.</summary>
    public static string Describe(Exception exception) => exception.InnerException == null
        ? $"{exception.GetType().Name}: {exception.Message}"
        : $"{exception.GetType().Name}: {exception.Message} <- {Describe(exception.InnerException)}";

    private static Type[] GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // Views that need the desktop UI framework do not load here; the other types do.
            return exception.Types.Where(t => t != null).ToArray()!;
        }
    }

    /// <summary>Creates a class from the services, handing a Func&lt;T&gt; for a parameter of that form.</summary>
    private static object Create(IServiceProvider provider, Type type)
    {
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        var arguments = constructor.GetParameters().Select(parameter =>
        {
            var parameterType = parameter.ParameterType;
            if (parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(Func<>))
            {
                var resolve = typeof(PluginHost).GetMethod(nameof(Resolver), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(parameterType.GetGenericArguments()[0]);
                return resolve.Invoke(null, [provider]);
            }

            return provider.GetRequiredService(parameterType);
        }).ToArray();
        return constructor.Invoke(arguments);
    }

    private static Func<T> Resolver<T>(IServiceProvider provider) where T : notnull =>
        () => ActivatorUtilities.GetServiceOrCreateInstance<T>(provider);
}
