/*
 * Registers the plugin's retrievers in the dependency-injection container. It builds one jump-list
 * retriever, passes it into a custom-title retriever along with the plugin's assembly and content
 * directories, and registers these prebuilt instances as singletons.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir,
            jumpListRecentFileRetriever);
        services.AddSingleton(jumpListRecentFileRetriever);
        // The same title retriever instance is registered under the interface and its concrete
        // type, so both resolve to one object.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(customTitleRetreiver);
    }
}
