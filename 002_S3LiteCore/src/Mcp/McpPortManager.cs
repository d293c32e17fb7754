/*
 * Chooses a loopback TCP port for the MCP server. It first maps out-of-range values to 8001. It
 * then tests ports by briefly starting a listener, scanning upward from the preferred port and
 * wrapping around from 1024.
 */
using System.Net;
using System.Net.Sockets;

namespace S3Lite.Core.Mcp;

public static class McpPortManager
{
    public const int DefaultPort = 8001;
    public const int MinPort = 1024;
    public const int MaxPort = 65535;

    /// <summary>
    /// For example, 80 or 70000 both become 8001, while 9000 stays 9000.
    /// </summary>
    public static int NormalizePort(int port) => port is < MinPort or > MaxPort ? DefaultPort : port;
    public static bool IsPortInUse(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return false;
        }
        catch (SocketException)
        {
            return true;
        }
    }

    /// <summary>
    /// If 8001 is busy and 8002 is free, 8002 is returned; if every port is busy, the normalized
    /// port is returned unchanged.
    /// </summary>
    public static int FindAvailablePort(int preferredPort)
    {
        var normalized = NormalizePort(preferredPort);
        for (var port = normalized; port <= MaxPort; port++)
        {
            if (!IsPortInUse(port))
            {
                return port;
            }
        }

        for (var port = MinPort; port < normalized; port++)
        {
            if (!IsPortInUse(port))
            {
                return port;
            }
        }

        return normalized;
    }
}
