using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The tests share one sandbox folder (preferences, session), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// The game client and the launcher in these tests are shell scripts.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace ObnoBex.Tests;

static class Sandbox
{
    /// <summary>Every test runs with the launcher's data in a temporary sandbox folder.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("ZENLERA_SANDBOX", Directory.CreateTempSubdirectory("zenlera-").FullName);

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
