using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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

        /// <summary>A config folder whose file already holds these lines, as a user would have edited it.</summary>
        public static string Config(string lines)
        {
            string dir = NewConfigDir();
            File.WriteAllText(Path.Combine(dir, "Lordevia.LethalDirector_1v1.cfg"), lines.Replace("\r", ""));
            return dir;
        }

        /// <summary>A running example process and what it printed so far.</summary>
        public sealed class Run : IDisposable
        {
            public Process Process;
            public readonly StringBuilder Output = new StringBuilder();
            public readonly ManualResetEventSlim Ready = new ManualResetEventSlim();
            public void Dispose() => Process.Dispose();
        }

        public static Run Start(string mode, int port, string configDir)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{Dll}\" {mode} --port {port} --config \"{configDir}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = configDir
            };
            var run = new Run { Process = new Process { StartInfo = info } };
            run.Process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == null) return;
                lock (run.Output) run.Output.AppendLine(e.Data);
                if (e.Data.StartsWith("[example] ") && e.Data.Contains(" ready on ")) run.Ready.Set();
            };
            run.Process.Start();
            run.Process.BeginOutputReadLine();
            return run;
        }

        /// <summary>Feeds the script (one command a line) and waits for the process to end.</summary>
        public static Task<string> Feed(Run run, string script)
        {
            return Task.Run(() =>
            {
                run.Process.StandardInput.Write(script.Replace("\r", "") + "\nquit\n");
                run.Process.StandardInput.Close();
                if (!run.Process.WaitForExit(120000))
                    run.Process.Kill(true);
                run.Process.WaitForExit();
                lock (run.Output) return run.Output.ToString();
            });
        }

        /// <summary>One host process, alone.</summary>
        public static string Host(string script, string configDir = null)
        {
            using Run host = Start("host", FreePort(), configDir ?? NewConfigDir());
            return Feed(host, script).Result;
        }

        /// <summary>
        /// A host and a client on the same port. Both scripts start together once the client has
        /// joined, the host's after a 1.5 s pause; each paces itself with "sleep".
        /// </summary>
        public static (string host, string client) Pair(string hostScript, string clientScript)
        {
            int port = FreePort();
            using Run host = Start("host", port, NewConfigDir());
            host.Ready.Wait(30000);
            using Run client = Start("client", port, NewConfigDir());
            client.Ready.Wait(30000);
            Task<string> hostOut = Feed(host, "sleep 1500\n" + hostScript);
            Task<string> clientOut = Feed(client, clientScript);
            return (hostOut.Result, clientOut.Result);
        }
    }
}
