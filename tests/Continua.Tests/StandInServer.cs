using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Continua.Tests
{
    /// <summary>
    /// Starts stubs/ContinuaServer on a free loopback port from a state file the test writes, and
    /// points the service clients of this process at it.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        private readonly string _dataFile;

        public StandInServer(string stateJson, int port = 0)
        {
            // A port of 0 means any free loopback port.
            Port = port == 0 ? FreePort() : port;
            _dataFile = Path.GetTempFileName();
            File.WriteAllText(_dataFile, stateJson);
            _process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Paths.Output("stubs/ContinuaServer", "ContinuaServer.dll"), "--port", Port.ToString(), "--data", _dataFile },
                RedirectStandardOutput = true
            });
            // Blocks until the server writes its first line of output.
            _process.StandardOutput.ReadLine();
            // This is process-wide, so it applies to every client created after this point.
            Environment.SetEnvironmentVariable("CONTINUA_SERVICE_PORT", Port.ToString());
        }

        public int Port { get; }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            File.Delete(_dataFile);
        }

        internal static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused port, which is read back
            // and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public static class Paths
    {
        public static readonly string Root = FindRoot();

        /// <summary>
        /// The build output of a project folder, in the configuration this test assembly was built in.
        /// </summary>
        public static string Output(string projectFolder, string file)
        {
            // For example, a base directory of .../bin/Debug/net10.0/ gives "Debug".
            var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
            return Path.Combine(Root, projectFolder, "bin", configuration, "net10.0", file);
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until a folder holds Continua.sln.
            while (!File.Exists(Path.Combine(dir.FullName, "Continua.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
