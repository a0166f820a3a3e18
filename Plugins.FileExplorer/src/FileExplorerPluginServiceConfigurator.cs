/*
 * Adds the file explorer document retriever to the host's dependency injection services.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.FileExplorer;

public class FileExplorerPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // As a singleton, the container builds one retriever and hands it to every consumer of the
        // interface.
        services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
    }
}
