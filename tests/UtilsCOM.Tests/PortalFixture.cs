using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Factory holds shared state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sonata.UtilsCOM.Tests
{
    /// <summary>
    /// Starts the portal stand-in (stubs/NbuPortal) on a free loopback port, with one account, and
    /// stops it at the end.
    /// </summary>
    public class PortalFixture : IDisposable
    {
        public const string Login = "tester";
        public const string Password = "secret-pass";
        public readonly int Port;
        public readonly string Host;
        private readonly Process portal;

        public PortalFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Host = "http://127.0.0.1:" + Port + "/";

            // The stand-in is built beside the tests, in the same configuration: bin/CONFIG/net48.
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            var root = output;
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent;
            string dll = Path.Combine(root.FullName, "stubs", "NbuPortal", "bin", output.Parent.Name, "net10.0", "NbuPortal.dll");

            portal = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + dll + "\" --urls " + Host + " --login " + Login + " --password " + Password + " --Logging:LogLevel:Default=Warning")
            { UseShellExecute = false });

            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) when (i < 200) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            portal.Kill();
            portal.WaitForExit();
        }
    }
}
