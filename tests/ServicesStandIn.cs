using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace RegionToolkit.Tests
{
    /// <summary>
    /// The services stand-in (stubs/Services, copied beside the tests) on a free port of 127.0.0.1 for the whole run.
    /// It starts before any type of the tests or the plug-in initialises, so the plug-in's service setting, read once
    /// (LicenseChecker.API_URL), points at it; Stop/Start let a test see the services down.
    /// </summary>
    internal static class ServicesStandIn
    {
        private static readonly int Port = FreePort();
        private static Process _process;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void StartForRun()
        {
            Environment.SetEnvironmentVariable(ServiceUrl.Variable, "http://127.0.0.1:" + Port);
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Stop();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
            Start();
        }

        public static void Start()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Services.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port}") { UseShellExecute = false, RedirectStandardOutput = true });
            _process.OutputDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(50))
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { }
            }
            throw new TimeoutException("the services stand-in did not start");
        }

        public static void Stop()
        {
            if (_process == null || _process.HasExited) return;
            _process.Kill();
            _process.WaitForExit();
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
