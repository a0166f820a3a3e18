/*
 * Turns a browser's private flag into a tracking status: false gives Active and true gives
 * IdleDoNotTrack. An unknown flag gives null, leaving the status undecided here.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Highest)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process,  nint windowHandle)
    {
        bool? isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);


        // Null covers both the case with no cached message and a message sent without the flag.
        if (isPrivate != null)
        {
            if (isPrivate == false)
                return ApplicationStatus.Active;

            return ApplicationStatus.IdleDoNotTrack;
        }

        return null;
    }
}
