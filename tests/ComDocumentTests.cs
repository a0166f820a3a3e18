/*
 * Loads the AutoCAD and File Explorer retrievers through one shared PluginHost. Each retriever
 * must answer null for a process that is not its own. For its own process it must throw the given
 * exception when no COM server answers. A host query for those same processes must give no
 * document rather than an error.
 */
using System.Runtime.InteropServices;
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.AutoCAD;
using Plugins.FileExplorer;

namespace Plugins.Tests;

public class ComDocumentTests
{
    private static readonly PluginHost Host = new(TestSupport.NewFolder(),
        [typeof(AutoCADRetriever).Assembly, typeof(FileExplorerRetriever).Assembly]);

    /// <summary>
    /// Single throws unless the host registers exactly one retriever of that type.
    /// </summary>
    private static IDocumentRetreiver Retriever(Type type)
        => Host.Services.GetServices<IDocumentRetreiver>().Single(r => r.GetType() == type);

    [Theory]
    [InlineData(typeof(AutoCADRetriever), "acad", typeof(COMException))]
    [InlineData(typeof(FileExplorerRetriever), "explorer", typeof(PlatformNotSupportedException))]
    public void OnlyItsProcessReachesComAndNoServerIsAnError(Type retrieverType, string process, Type noServer)
    {
        var retriever = Retriever(retrieverType);

        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 1, WindowTitle = "x" }));
        // The upper-cased process name shows that the process check ignores case before COM is
        // reached.
        Assert.Throws(noServer, () => retriever.GetDocument(new ApplicationInfo { ProcessName = process.ToUpper(), ProcessId = 1, WindowTitle = "x" }));
    }

    [Theory]
    [InlineData("acad")]
    [InlineData("explorer")]
    public void HostQueryWithoutComServerAnswersNone(string process)
    {
        Assert.Null(Host.Document(process, 1, "Temp"));
    }
}
