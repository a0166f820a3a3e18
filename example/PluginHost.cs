/*
 * Plays the host's part for a console program. The constructor runs every plug-in assembly's
 * service configurators into a collection that already holds the host services, builds the
 * container, and only then constructs the [Plugin] classes, whose constructors register timeline
 * types, fetchers and loaders. Configurators are created with no provider, so the two passes must
 * stay in this order. Status asks providers from the highest ApplicationStatusPriority down, a
 * provider without the attribute counting as null and so coming last, and it stops at the first
 * non-null status because the sequence is lazy.
 */
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>
/// Does the host's part: runs every plug-in's service configurator, builds the container, creates
/// every [Plugin] class, and asks what they registered.
/// </summary>
public sealed class PluginHost
{
    public IServiceProvider Services { get; }
    public List<object> Plugins { get; } = new();

    public PluginHost(string dataDir) : this(dataDir, PluginAssemblies()) { }

    public PluginHost(string dataDir, IEnumerable<Assembly> assemblies)
    {
        var services = new ServiceCollection().AddHostServices(dataDir);
        // Built once so both passes reuse the same types and context per assembly; the data folder
        // is named after the assembly under dataDir, e.g. ClientPlugins.Timelines.OutlookCalendar
        // with dataDir /d gets /d/ClientPlugins.Timelines.OutlookCalendar.
        var plugins = assemblies.Select(a => (Types: LoadableTypes(a), Context: new PluginContext(
            a.GetName().Name!, Path.GetDirectoryName(a.Location)!, Path.Combine(dataDir, a.GetName().Name!)))).ToList();
        // Configurators get no provider: a constructor that asks for a service fails here, while
        // one taking a PluginContext gets its assembly's context.
        foreach (var (types, context) in plugins)
            foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                ((IServiceConfigurator)Create(type, context, null)).ConfigureServices(services);
        Services = services.BuildServiceProvider();
        foreach (var (types, context) in plugins)
            foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                Plugins.Add(Create(type, context, Services));
    }

    /// <summary>The plug-in assemblies beside the program.</summary>
    public static IEnumerable<Assembly> PluginAssemblies() =>
        Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
            .Where(f => Path.GetFileName(f).StartsWith("Plugins.") || Path.GetFileName(f).StartsWith("ClientPlugins."))
            .Select(f => Assembly.LoadFrom(f));

    /// <summary>Types whose base cannot load here (WPF) are left out.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types holds null for each type that failed to load, so only the loaded ones are
            // kept.
            return ex.Types.Where(t => t != null).ToArray()!;
        }
    }

    private static object Create(Type type, PluginContext context, IServiceProvider? provider)
    {
        // Picks the public constructor with the most parameters, taking the first of any tie; a
        // type with no public constructor throws here.
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        // A PluginContext parameter gets the assembly's context, and a Func<T> gets a factory that
        // resolves T each time it is called; anything else is resolved now and throws if it is not
        // registered.
        var arguments = constructor.GetParameters().Select(p =>
            p.ParameterType == typeof(PluginContext) ? context
            : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(null, [provider])
            : provider!.GetRequiredService(p.ParameterType)).ToArray();
        return constructor.Invoke(arguments);
    }

    private static Func<T> Factory<T>(IServiceProvider provider) where T : notnull => () => provider.GetRequiredService<T>();

    /// <summary>The first document a retriever finds, asked in their CallOrder.</summary>
    public DocumentInfo? Document(string processName, int processId, string windowTitle)
    {
        var application = new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = windowTitle };
        // Retrievers without the attribute count as CallOrder 0, and OrderBy is stable, so orders
        // 5, none and -1 are asked as -1, none, 5.
        foreach (var retriever in Services.GetServices<IDocumentRetreiver>()
                     .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0))
        {
            try
            {
                var document = retriever.GetDocument(application);
                if (document != null)
                    return document;
            }
            catch (Exception ex)
            {
                // A throwing retriever is logged and skipped, so the next one is still asked.
                ApplicationLog.WriteError(ex);
            }
        }
        return null;
    }

    /// <summary>The first status a provider gives, the highest priority asked first.</summary>
    public ApplicationStatus? Status(string processName, int processId) =>
        Services.GetServices<IApplicationStatusProvider>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority)
            .Select(p => p.GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, 0))
            .FirstOrDefault(s => s != null);

    /// <summary>A timeline made by the registered factory, with name=value properties (JSON for arrays and objects).</summary>
    public Timeline CreateTimeline(string timelineTypeName, IEnumerable<string> properties)
    {
        // The type name is also passed as the source type name, and Day looks the loader up by
        // that name; this works for plug-ins such as the Outlook one, whose two names are equal.
        var timeline = Services.GetRequiredService<ITimelineFactory>().Create(timelineTypeName, timelineTypeName);
        foreach (var property in properties)
        {
            // Splits at the first '=', so a=b=c gives name a and value b=c; a property with no '='
            // makes the slice throw.
            var (name, value) = (property[..property.IndexOf('=')], property[(property.IndexOf('=') + 1)..]);
            // Values starting with [ or { are parsed as JSON and cloned so the element outlives
            // its document; all other values stay text.
            timeline.Properties[name] = value.StartsWith('[') || value.StartsWith('{') ? JsonDocument.Parse(value).RootElement.Clone() : value;
        }
        return timeline;
    }

    /// <summary>The day's activities from the timeline's registered day-view loader, or its error.</summary>
    public (Activity[]? Activities, Exception? Error) Day(Timeline timeline, DateOnly day)
    {
        // The range starts at midnight plus the day start shift and spans 24 hours, so a 4-hour
        // shift loads 04:00 of the day to 04:00 of the next.
        var from = day.ToDateTime(TimeOnly.MinValue) + (TimeSpan)Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDayStartShift();
        var loaded = new TaskCompletionSource<(Activity[]?, Exception?)>();
        Services.GetRequiredService<TimelineRegistry>().DayViewLoaders[timeline.SourceTypeName].BeginLoad(
            new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, from, from.AddDays(1),
            (results, error) => loaded.TrySetResult((results[timeline]?.Activities, error)));
        // Blocks the calling thread until the loader's first callback.
        return loaded.Task.Result;
    }

    /// <summary>The activities of the days from..to, from the timeline type's registered activity fetcher.</summary>
    public IEnumerable<Activity> Activities(Timeline timeline, DateOnly from, DateOnly to) =>
        Services.GetRequiredService<TimelineRegistry>().ActivityFetchers[timeline.TimelineType.TypeName]
            .Enumerate(timeline, from.DayNumber, to.DayNumber, "", DefaultNodeBehavior.Include);
}
