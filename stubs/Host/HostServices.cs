// Stand-in for the host's own service registrations, which the plug-ins' configurators add to.
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Client
{
    public static class HostServices
    {
        public static IServiceCollection AddHostServices(this IServiceCollection services, string dataDir)
        {
            services.AddSingleton(new GlobalAppSettings(dataDir));
            return services;
        }
    }
}
