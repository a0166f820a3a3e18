using System.Net;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    /// <summary>The loopback port the browser extension connects to; SOCKET_PLUGIN_PORT sets it.</summary>
    public static int Port { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("SOCKET_PLUGIN_PORT"), out var port) ? port : 8765;

    /// <summary>The path of the document service; SOCKET_PLUGIN_PATH sets it.</summary>
    public static string ServicePath { get; set; } = Environment.GetEnvironmentVariable("SOCKET_PLUGIN_PATH") ?? "/document";

    /// <summary>
    /// Starts the server unless it is already listening; the cleanup timer calls this again, so a
    /// server that could not start or has stopped is started on a later tick.
    /// </summary>
    private void StartSocket()
    {
        if (_socket?.IsListening == true)
            return;
        try
        {
            _socket = new WebSocketSharp.Server.WebSocketServer(IPAddress.Loopback, Port, false);
            _socket.AddWebSocketService<DocumentExtension>(ServicePath);
            _socket.Start();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
}
