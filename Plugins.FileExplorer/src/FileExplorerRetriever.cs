using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer;

/// <summary>
/// Reports the folder shown in the tracked Explorer window, read over the Shell's late-bound
/// automation; the folder is the name and its parent folder the group.
/// </summary>
public class FileExplorerRetriever : DocumentRetreiverBase
{
    protected override bool CheckForProcess(ApplicationInfo application)
        => string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        // Every COM object taken is released on every exit.
        var taken = new List<object>();
        object Take(object value)
        {
            taken.Add(value);
            return value;
        }

        try
        {
            var shell = Take(Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true)!)!);
            var windows = Take(ReflectionDynamicWrapperExtension.Wrap(shell).Windows());
            int count = ReflectionDynamicWrapperExtension.Wrap(windows).Count;
            for (var i = 0; i < count; i++)
            {
                var window = Take(ReflectionDynamicWrapperExtension.Wrap(windows).Item(i));
                // The window is matched to the tracked one by its title, the shown folder's name.
                if ((string)ReflectionDynamicWrapperExtension.Wrap(window).LocationName != application.WindowTitle)
                    continue;
                var document = Take(ReflectionDynamicWrapperExtension.Wrap(window).Document);
                var folder = Take(ReflectionDynamicWrapperExtension.Wrap(document).Folder);
                var self = Take(ReflectionDynamicWrapperExtension.Wrap(folder).Self);
                string path = ReflectionDynamicWrapperExtension.Wrap(self).Path;
                return new DocumentInfo
                {
                    DocumentGroupName = Path.GetDirectoryName(path),
                    DocumentName = path,
                    DocumentType = "Folder"
                };
            }
            return null;
        }
        finally
        {
            foreach (var comObject in taken.Where(Marshal.IsComObject))
                Marshal.ReleaseComObject(comObject);
        }
    }
}
