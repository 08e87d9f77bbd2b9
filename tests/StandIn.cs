/*
 * xUnit class fixture that finds a free loopback port, starts python3 pdd_cloud.py on it with the
 * client secret in its environment, and blocks until the port accepts connections. It then
 * replaces the process-wide WebRequest.DefaultWebProxy, so while it lives any request without its
 * own proxy is routed to the script. Dispose puts the old proxy back and kills the process.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Torvoza.Kingshop.Api.PDDSafe.Tests
{
    /// <summary>
    /// Starts stubs/pdd_cloud.py on a free port for the service tests, and points the default
    /// proxy at it so that the gateway's fixed host reaches it too.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// The same value goes into the script's environment and into the tests' signing, so
        /// signatures match.
        /// </summary>
        public const string Secret = "test-client-secret";

        public readonly string Url;

        readonly Process _process;

        /// <summary>
        /// Captured when the field is initialized, before the constructor replaces it, so Dispose
        /// can restore it.
        /// </summary>
        readonly IWebProxy _proxy = WebRequest.DefaultWebProxy;

        public StandIn()
        {
            // Binding port 0 lets the OS pick a free port, which is read and released for the
            // script to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // python3 must be on PATH, and pdd_cloud.py must sit in the test output directory used
            // as the working directory.
            var start = new ProcessStartInfo("python3", "pdd_cloud.py " + port)
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            start.EnvironmentVariables["PDD_CLIENT_SECRET"] = Secret;
            _process = Process.Start(start);
            Url = "http://127.0.0.1:" + port;
            // Retries every 100 ms; after 100 failures the filter stops matching and the
            // SocketException leaves the constructor, failing the test class.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
            WebRequest.DefaultWebProxy = new WebProxy(Url, true);
        }

        public void Dispose()
        {
            // The proxy is restored before the process is killed.
            WebRequest.DefaultWebProxy = _proxy;
            _process.Kill();
            _process.Dispose();
        }
    }
}
