using System.Reflection;
using Finkit.ManicTime.Client;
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
        var plugins = assemblies.Select(a => (Types: LoadableTypes(a), Context: new PluginContext(
            a.GetName().Name!, Path.GetDirectoryName(a.Location)!, Path.Combine(dataDir, a.GetName().Name!)))).ToList();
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
            return ex.Types.Where(t => t != null).ToArray()!;
        }
    }

    private static object Create(Type type, PluginContext context, IServiceProvider? provider)
    {
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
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
}
