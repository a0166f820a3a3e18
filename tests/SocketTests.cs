/*
 * Drives the socket plug-in end to end. A lazily built host starts the plug-in's server on a free
 * port, and one lazily opened client sends JSON browser messages. Tests then poll the host until
 * the document or status derived from a message appears. Other tests write straight into the
 * static caches to check the lookup order and naming rules of GetDocument. Because the server and
 * caches are static, all tests share that state.
 */
using Example;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using Plugins.Socket;

namespace Plugins.Tests;

public class SocketTests
{
    /// <summary>
    /// Chosen once per process and reused by both the server and the client.
    /// </summary>
    private static readonly int Port = TestSupport.FreePort();
    private static readonly Lazy<PluginHost> Host = new(() =>
    {
        // Must be set before the host is built, so the plug-in's server listens on this port.
        DocumentSocketServer.Port = Port;
        return new PluginHost(TestSupport.NewFolder());
    });

    /// <summary>One host for all, as the plug-in's one server and its caches are process-wide.</summary>
    private static PluginHost StartHost() => Host.Value;

    /// <summary>One connection for all, as a browser extension keeps its connection open.</summary>
    private static readonly Lazy<WebSocketSharp.WebSocket> Client = new(() =>
    {
        // The host is started first so the server is listening before the client connects.
        StartHost();
        var client = new WebSocketSharp.WebSocket($"ws://127.0.0.1:{Port}{DocumentSocketServer.ServicePath}");
        client.Connect();
        return client;
    });

    /// <summary>Sends the message and waits until it has arrived.</summary>
    private static T Send<T>(string message, Func<T> read, Func<T, bool> arrived)
    {
        // Fails at once if the shared connection has dropped, rather than polling for ten seconds.
        Assert.Equal(WebSocketSharp.WebSocketState.Open, Client.Value.ReadyState);
        Client.Value.Send(message);
        // Messages are handled asynchronously, so the result is polled for.
        return TestSupport.WaitFor(read, arrived);
    }

    [Fact]
    public void MessageFromSocketBecomesWebsiteDocument()
    {
        var host = StartHost();
        // The message names the process with ".exe", while the host looks it up without it,
        // together with process id and title.
        var document = Send("""{"ProcessName":"chrome.exe","ProcessId":4242,"Title":"Example","Url":"https://www.example.com/a/b","IsPrivate":false}""",
            () => host.Document("chrome", 4242, "Example"), d => d?.DocumentName == "https://www.example.com/a/b");

        Assert.NotNull(document);
        Assert.Equal("Website", document.DocumentType);
        // The group is the host part of the URL.
        Assert.Equal("www.example.com", document.DocumentGroupName);
        Assert.Equal("https://www.example.com/a/b", document.DocumentName);
        Assert.Null(host.Document("unknown", 1, "x"));
    }

    [Fact]
    public void MessageFromSocketSetsStatus()
    {
        var host = StartHost();
        // A non-private message marks the process Active.
        Assert.Equal(ApplicationStatus.Active, Send("""{"ProcessName":"msedge.exe","ProcessId":77,"Url":"https://a.org/","IsPrivate":false}""",
            () => host.Status("msedge", 77), s => s == ApplicationStatus.Active));
        // The same process sent again as private switches to IdleDoNotTrack, overwriting the
        // earlier state.
        Assert.Equal(ApplicationStatus.IdleDoNotTrack, Send("""{"ProcessName":"msedge.exe","ProcessId":77,"Url":"https://a.org/","IsPrivate":true}""",
            () => host.Status("msedge", 77), s => s == ApplicationStatus.IdleDoNotTrack));
        // A process that sent no message has no status.
        Assert.Null(host.Status("notepad", 5));
    }

    [Theory]
    [InlineData("chrome")]
    [InlineData("msedge")]
    [InlineData("opera")]
    [InlineData("firefox")]
    public void MessageWithoutProcessIdIsFoundByMappedName(string browser)
    {
        StartHost();
        // The message carries no ProcessId, so id 999 misses and lookup falls back to the process
        // name.
        var document = Send($$"""{"ProcessName":"{{browser}}.exe","Url":"https://{{browser}}.example/"}""",
            () => DocumentSocketServer.GetDocument(browser, 999), d => d?.DocumentGroupName == $"{browser}.example");

        Assert.Equal($"{browser}.example", document?.DocumentGroupName);
    }

    [Fact]
    public void ProcessIdIsLookedUpBeforeName()
    {
        StartHost();
        // The caches are filled directly to test lookup without the socket.
        DocumentSocketServer.DocumentCacheByProcessName["chrome.exe"] = new BrowserMessage { Url = "https://by-name.example/" };
        DocumentSocketServer.DocumentCacheById[10] = new BrowserMessage { Url = "https://by-id.example/" };

        // Id 10 is cached, so it wins over the name entry.
        Assert.Equal("by-id.example", DocumentSocketServer.GetDocument("chrome", 10)?.DocumentGroupName);
        // Id 11 is absent, so the name entry is used.
        Assert.Equal("by-name.example", DocumentSocketServer.GetDocument("chrome", 11)?.DocumentGroupName);
    }

    /// <summary>
    /// For an office document, both name and group are the full path. For a pdf, the name is the
    /// path and the group is its file name, unless DocumentName is given, which then becomes both.
    /// An unparsable website URL yields neither.
    /// </summary>
    [Theory]
    [InlineData("office document", @"C:\docs\a.docx", null, @"C:\docs\a.docx", @"C:\docs\a.docx")]
    [InlineData("pdf", "/docs/b.pdf", null, "/docs/b.pdf", "b.pdf")]
    [InlineData("pdf", "/docs/b.pdf", "Named", "Named", "Named")]
    [InlineData("Website", "not a url", null, null, null)]
    public void DocumentTypeDecidesNameAndGroup(string type, string document, string? name, string? expectedName, string? expectedGroup)
    {
        StartHost();
        // Id 20 is overwritten by each case, so cases do not see each other's entries.
        DocumentSocketServer.DocumentCacheById[20] = new BrowserMessage { DocumentType = type, Document = document, DocumentName = name };

        var info = DocumentSocketServer.GetDocument("x", 20);

        Assert.Equal(expectedName, info?.DocumentName);
        Assert.Equal(expectedGroup, info?.DocumentGroupName);
    }
}
