/*
 * Registers the calendar plugin's services with the dependency injection container.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    /// <summary>
    /// Every service here is a singleton, with one instance shared by all consumers, except the
    /// wizard view model. That one is transient, so each resolution yields a new instance.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<ManicTime.Office365Calendar.DataAccessApi>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
    }
}
