// Stand-in for the host's own service registrations, which the plug-ins' configurators add to.
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Client
{
    public static class HostServices
    {
        public static IServiceCollection AddHostServices(this IServiceCollection services, string dataDir)
        {
            services.AddSingleton(new GlobalAppSettings(dataDir));
            var registry = new TimelineRegistry();
            services.AddSingleton(registry);
            services.AddSingleton<ITimelineTypeRegistry>(registry);
            services.AddSingleton<ISourceTypeRegistry>(registry);
            services.AddSingleton<ITimelineFactory>(registry);
            services.AddSingleton<ITimelineEntityFactory>(registry);
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<IPE, PE>();
            services.AddSingleton<TimelinesMessageClient>();
            return services;
        }
    }
}
