/*
 * Tests the custom-title plug-in in two ways. A PluginHost on a data folder covers the rules file
 * the plug-in writes, its move from LocalRules.txt and its reload after an edit. A
 * CustomTitleRetreiver built over its own local and common rule folders covers rule parsing,
 * local-before-common precedence, jump-list path lookup and caching by title. Rules are
 * tab-separated lines: a process, a title pattern, an optional second pattern, and then optional
 * group and name templates using $1.
 */
using Example;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;

namespace Plugins.Tests;

public class CustomTitleTests
{
    private static PluginHost StartHost(string dataDir) => new(dataDir, [typeof(CustomTitlePlugin).Assembly]);

    private static string LocalRulesFile(string dataDir) => Path.Combine(dataDir, "Plugins.CustomTitle", "CustomTitleRules.txt");

    /// <summary>
    /// Both rule files are always written, even when empty. The constructor takes the common folder
    /// first and the local one second.
    /// </summary>
    private static CustomTitleRetreiver Retriever(string rules, string commonRules = "", bool jumpLists = false)
    {
        var localDir = TestSupport.NewFolder();
        var commonDir = TestSupport.NewFolder();
        File.WriteAllText(Path.Combine(localDir, "CustomTitleRules.txt"), rules);
        File.WriteAllText(Path.Combine(commonDir, "CustomTitleRules.txt"), commonRules);
        var jumpListRetriever = new JumpListRecentFileRetriever();
        jumpListRetriever.SetIsEnabled(jumpLists);
        return new CustomTitleRetreiver(commonDir, localDir, jumpListRetriever);
    }

    private static DocumentInfo? Document(IDocumentRetreiver retriever, string process, string title, int processId = 1)
        => retriever.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = processId, WindowTitle = title });

    [Fact]
    public void StartWritesDefaultRulesFileAndNoRuleGivesNone()
    {
        var dataDir = TestSupport.NewFolder();
        var host = StartHost(dataDir);

        // The default file has no rule for notepad, so a fresh start names no document.
        Assert.Equal(Resource.LocalRulesFileContent, File.ReadAllText(LocalRulesFile(dataDir)));
        Assert.Null(host.Document("notepad", 10, "a.txt - Notepad"));
    }

    [Fact]
    public void OldRulesFileIsMovedAndItsRuleNamesTheDocument()
    {
        var dataDir = TestSupport.NewFolder();
        // The old file sits at the root of the data folder, not in the plug-in's subfolder.
        File.WriteAllText(Path.Combine(dataDir, "LocalRules.txt"), "notepad\t(.*) - Notepad\n");
        var host = StartHost(dataDir);

        var document = host.Document("notepad", 10, "a.txt - Notepad");

        Assert.False(File.Exists(Path.Combine(dataDir, "LocalRules.txt")));
        // With one pattern and no templates, the first capture names both the group and the
        // document.
        Assert.Equal(("NonApplicationLevelTracking", "a.txt", "a.txt"), (document?.DocumentType, document?.DocumentGroupName, document?.DocumentName));
    }

    /// <summary>
    /// The old file is deleted only when it still holds the default text. A user-edited one is
    /// kept. An existing new file is never overwritten.
    /// </summary>
    [Theory]
    [InlineData(Resource.LocalRulesFileContent, "edited\n", false)]
    [InlineData("user rules\n", "edited\n", true)]
    public void OldRulesFileIsDeletedOrKept(string oldContent, string newContent, bool oldKept)
    {
        var dataDir = TestSupport.NewFolder();
        var oldFile = Path.Combine(dataDir, "LocalRules.txt");
        File.WriteAllText(oldFile, oldContent);
        Directory.CreateDirectory(Path.GetDirectoryName(LocalRulesFile(dataDir))!);
        File.WriteAllText(LocalRulesFile(dataDir), newContent);

        StartHost(dataDir);

        Assert.Equal(oldKept, File.Exists(oldFile));
        Assert.Equal(newContent, File.ReadAllText(LocalRulesFile(dataDir)));
    }

    [Fact]
    public void EditedRulesFileTakesEffectWithoutRestart()
    {
        var dataDir = TestSupport.NewFolder();
        var host = StartHost(dataDir);
        Assert.Null(host.Document("notepad", 10, "a.txt - Notepad"));

        // The reload does not happen at the moment of the write, so the query goes through WaitFor
        // until it gives a document. A new title is used because a result is reused while the
        // title stays the same (see the last test), which here could return the earlier null.
        File.AppendAllText(LocalRulesFile(dataDir), "notepad\t(.*) - Notepad\n");

        Assert.Equal("b.txt", TestSupport.WaitFor(() => host.Document("notepad", 11, "b.txt - Notepad"), d => d != null)?.DocumentName);
    }

    [Theory]
    [InlineData("app1", "x - y", "x", "x")]
    [InlineData("app2", " - b - c", "b", "b")]
    [InlineData("app3", "doc.txt (draft) - App3", "G:doc.txt", "N:draft")]
    [InlineData("app4", "doc.txt (draft) - App4", "G:doc.txt", "draft")]
    [InlineData("app5", "nothing here", null, null)]
    [InlineData("app6", "anything", null, null)]
    [InlineData("app7", "anything", null, null)]
    public void RulesAreParsedAndMatched(string process, string title, string? group, string? name)
    {
        // The "#" line is a comment, so app6 has no rule. The app7 line has a space instead of a
        // tab, so no rule matches app7. For app2, the title " - b - c" gives $1 = "", $2 = "b" and
        // $3 = "c", and the expected "b" shows that the empty capture is passed over. For app3,
        // the group comes from the first pattern ("G:doc.txt") and the name from the second
        // ("N:draft"). For app5, the pattern fails on "nothing here", so the result is null.
        var retriever = Retriever(string.Join(Environment.NewLine,
            "# app6\t(.*)",
            "app7 (.*)",
            "app1\t(\\w+) - (\\w+)",
            "app2\t(\\w*) - (\\w+) - (\\w+)",
            "app3\t^(.*) \\(.*\\) - App3$\t^.* \\((.*)\\) - App3$\tG:$1\t\tN:$1",
            "app4\t^(.*) \\(.*\\) - App4$\t\\((\\w+)\\)\tG:$1",
            "app5\t(\\w+) - App5\t\tG:$1"));

        var document = Document(retriever, process, title);

        Assert.Equal((group, name), (document?.DocumentGroupName, document?.DocumentName));
    }

    [Fact]
    public void LocalRuleComesBeforeCommonRule()
    {
        // The local rule wins for "app", but a process ruled only in the common file ("app2")
        // still matches.
        var retriever = Retriever("app\t(\\w+)\t\tlocal-$1", "app\t(\\w+)\t\tcommon-$1\napp2\t(\\w+)");

        Assert.Equal("local-x", Document(retriever, "app", "x")?.DocumentGroupName);
        Assert.Equal("y", Document(retriever, "app2", "y")?.DocumentGroupName);
    }

    [Theory]
    [InlineData("1 - File Explorer", @"C:\Temp\1")]
    [InlineData("Music.library-ms - File Explorer", @"::{031E4825-7B94-4DC3-B131-E946B44C8DD5}\Music.library-ms")]
    public void EnabledJumpListLookupGivesFullPath(string title, string path)
    {
        var dataDir = TestSupport.NewFolder();
        // The jump-list folder is set up before the host starts, so the plug-in reads the
        // redirected location. The setting switched on after start takes effect on the next query.
        using var jumpLists = new JumpListFolder();
        File.WriteAllText(Path.Combine(dataDir, "LocalRules.txt"), "explorer\t(.*) - File Explorer\n");
        var host = StartHost(dataDir);

        host.Services.GetRequiredService<GlobalAppSettings>().Set("CustomTitleEnabled", "true");

        Assert.Equal(path, host.Document("explorer", 5, title)?.DocumentName);
    }

    [Fact]
    public void JumpListIsAskedAgainUntilRetriesAreUsedUpThenResultIsCached()
    {
        using var jumpLists = new JumpListFolder();
        // The first two queries find the path in the jump lists. After the lists are emptied, the
        // raw capture "1" comes back. Once the lists are refilled, the answer stays "1", because
        // after the retries are used up that answer is cached. Only a new title ("Temp") asks
        // again and gets C:\Temp.
        var retriever = Retriever("explorer\t(.*) - File Explorer", jumpLists: true);

        Assert.Equal(@"C:\Temp\1", Document(retriever, "explorer", "1 - File Explorer")?.DocumentName);
        Assert.Equal(@"C:\Temp\1", Document(retriever, "explorer", "1 - File Explorer")?.DocumentName);
        jumpLists.Empty();
        Assert.Equal("1", Document(retriever, "explorer", "1 - File Explorer")?.DocumentName);
        jumpLists.Fill();
        Assert.Equal("1", Document(retriever, "explorer", "1 - File Explorer")?.DocumentName);
        Assert.Equal(@"C:\Temp", Document(retriever, "explorer", "Temp - File Explorer")?.DocumentName);
    }

    [Fact]
    public void WithoutJumpListsFirstResultIsCachedUntilTitleChanges()
    {
        // With jump lists off, the cache is keyed on the title alone. The same title under another
        // process gives the cached "a", while a new title for that process, which has no rule,
        // gives null.
        var retriever = Retriever("app\t(.*) - App");
        Assert.Equal("a", Document(retriever, "app", "a - App")?.DocumentName);
        Assert.Equal("a", Document(retriever, "other", "a - App")?.DocumentName);
        Assert.Null(Document(retriever, "other", "b - App"));
    }

    /// <summary>The user's jump-list folder, pointed at a new folder holding the shared files.</summary>
    private sealed class JumpListFolder : IDisposable
    {
        /// <summary>
        /// The previous value is restored on Dispose. SetEnvironmentVariable with null removes the
        /// variable if it was unset before.
        /// </summary>
        private readonly string? previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string configDir = TestSupport.NewFolder();
        /// <summary>
        /// The AutomaticDestinations path under XDG_CONFIG_HOME is where the tests expect the
        /// plug-in to read jump lists.
        /// </summary>
        private string Folder => Path.Combine(configDir, "Microsoft", "Windows", "Recent", "AutomaticDestinations");

        public JumpListFolder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configDir);
            Fill();
        }

        /// <summary>
        /// Files are copied with overwrite on. The folder is recreated first, because Empty deletes
        /// it together with its contents.
        /// </summary>
        public void Fill()
        {
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(SharedFiles.JumpLists))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)), true);
        }

        public void Empty() => Directory.Delete(Folder, true);

        public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
    }
}
