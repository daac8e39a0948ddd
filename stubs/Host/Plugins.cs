// Stand-in for the host program's plug-in contracts: what a part registers its services with and
// what the host hands it.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Created by the host for each part; registers the part's services.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class the host creates from the part's services after start-up.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>What the host tells a part about itself.</summary>
    public class PluginContext
    {
        public PluginContext(string assemblyDir, string contentDir, PluginSpec spec)
        {
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
            Spec = spec;
        }

        /// <summary>Folder of the part's assembly.</summary>
        public string AssemblyDir { get; }

        /// <summary>The part's own folder under the host's data folder.</summary>
        public string ContentDir { get; }

        public PluginSpec Spec { get; }
    }

    /// <summary>Names the part a registration comes from.</summary>
    public record PluginSpec(string Name);
}
