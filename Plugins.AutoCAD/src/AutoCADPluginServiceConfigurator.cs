/*
 * Registers AutoCADRetriever as a singleton IDocumentRetreiver, so the host resolves one shared
 * instance for AutoCAD document lookups.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoCAD;

public class AutoCADPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services) =>
        services.AddSingleton<IDocumentRetreiver, AutoCADRetriever>();
}
