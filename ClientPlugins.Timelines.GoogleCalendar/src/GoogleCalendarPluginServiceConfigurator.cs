/*
 * Registers the calendar plug-in's services with the dependency injection container. The calendar
 * service is built here because it needs the plug-in's content directory. The other services are
 * singletons built by the container, except the wizard view model, which is transient, so each
 * request gets a new instance.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
    using ManicTime;
    using Microsoft.Extensions.DependencyInjection;

    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton(new GoogleCalendarService(this.pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
        }
    }
}
