using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LethalDirector.Tests
{
    /// <summary>
    /// Runs the example host program as a user does: a process fed with commands on standard
    /// input, whose standard output is returned.
    /// </summary>
    public static class ExampleRun
    {
        private static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "LethalDirector.Example.dll");

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewConfigDir() => Directory.CreateTempSubdirectory("ld-config-").FullName;

        public static Process Start(string mode, int port, string configDir)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{Dll}\" {mode} --port {port} --config \"{configDir}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = configDir
            };
            return Process.Start(info);
        }

        /// <summary>Feeds the script (one command a line) and waits for the process to end.</summary>
        public static Task<string> Feed(Process process, string script)
        {
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            return Task.Run(() =>
            {
                process.StandardInput.Write(script.Replace("\r", "") + "\nquit\n");
                process.StandardInput.Close();
                if (!process.WaitForExit(120000))
                    process.Kill(true);
                return output.Result;
            });
        }

        /// <summary>One host process, alone.</summary>
        public static string Host(string script, string configDir = null)
        {
            using Process host = Start("host", FreePort(), configDir ?? NewConfigDir());
            return Feed(host, script).Result;
        }

        /// <summary>
        /// A host and a client on the same port. The client starts once the host listens; each
        /// script paces itself with "sleep".
        /// </summary>
        public static (string host, string client) Pair(string hostScript, string clientScript)
        {
            int port = FreePort();
            using Process host = Start("host", port, NewConfigDir());
            Task<string> hostOut = Feed(host, "sleep 1500\n" + hostScript);
            Thread.Sleep(700);
            using Process client = Start("client", port, NewConfigDir());
            Task<string> clientOut = Feed(client, clientScript);
            return (hostOut.Result, clientOut.Result);
        }
    }
}
