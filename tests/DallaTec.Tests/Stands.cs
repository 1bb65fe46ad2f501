/*
 * Runs the data service and the Excel host as separate Mono processes and talks to them through
 * their standard streams. The service is given a free loopback port and counts as started once it
 * prints a line beginning with listening; every line it prints is kept as its request log. Each
 * Host gets a new home folder and environment variables pointing all of the add-in's URLs at the
 * service. Its output lines go into a queue that Send reads until a terminator line. Repo resolves
 * paths from the first ancestor folder that holds stubs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DallaTec.Tests
{
    /// <summary>
    /// Starts the stand-in data service on a free loopback port and keeps what it logs.
    /// </summary>
    public sealed class DataService : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled from the output event thread and read by tests through Log, hence the concurrent
        /// queue.
        /// </summary>
        readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();

        public DataService(string staticDir = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 makes the system pick a free port; the listener is stopped again so the child
            // process can bind that port.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var ready = new ManualResetEventSlim();
            process = Mono(Repo.Path("stubs/DataService/bin/Debug/net48/DataService.exe"),
                $"--port {Port}" + (staticDir == null ? "" : $" --static \"{staticDir}\""));
            // Null marks the end of the stream and is skipped; every other line is logged,
            // including the listening line that releases the wait below.
            process.OutputDataReceived += (_, e) => { if (e.Data == null) return; log.Enqueue(e.Data); if (e.Data.StartsWith("listening")) ready.Set(); };
            process.Start();
            process.BeginOutputReadLine();
            // Waits at most 30 seconds for the listening line.
            if (!ready.Wait(TimeSpan.FromSeconds(30)))
                throw new InvalidOperationException("data service did not start");
        }

        public int Port { get; }
        public string Url => $"http://127.0.0.1:{Port}";
        /// <summary>
        /// A copy taken at call time; lines logged later are not in it.
        /// </summary>
        public string[] Log => log.ToArray();

        internal static Process Mono(string exe, string arguments) => new Process
        {
            StartInfo = new ProcessStartInfo("mono", $"--debug \"{exe}\" {arguments}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            },
        };

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, which is
            // ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    /// <summary>One data service for a whole test class; each test starts its own host.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        public DataService Service { get; } = new DataService();
        public void Dispose() => Service.Dispose();
    }

    /// <summary>
    /// The stand-in Excel host with the add-in loaded, in a fresh home folder (its own registry
    /// and log), pointed at a data service. Send writes one command and returns its output up to
    /// the terminator line (ok, error: or dialog:).
    /// </summary>
    public sealed class Host : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Host(DataService service, Action<string> prepareHome = null)
        {
            Home = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dallatec-" + Guid.NewGuid().ToString("N"))).FullName;
            // Runs before the process starts, so files placed in the home folder are there when
            // the add-in loads.
            prepareHome?.Invoke(Home);
            process = DataService.Mono(Repo.Path("stubs/ExcelHost/bin/Debug/net48/ExcelHost.exe"), "");
            var env = process.StartInfo.EnvironmentVariables;
            // The host's per-user files, such as the registry and the log, go under the new home
            // folder.
            env["HOME"] = Home;
            env["DALLATEC_DATA_URL"] = service.Url;
            env["DALLATEC_STATIC_URL"] = service.Url + "/sheets";
            env["DALLATEC_AMPLITUDE_URL"] = service.Url;
            // A null line means stdout has closed; CompleteAdding then makes ReadUntil fail at
            // once instead of waiting out its timeout.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine("host: " + e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // No command is sent until the host prints ready.
            ReadUntil(line => line == "ready");
        }

        public string Home { get; }

        public string LogFile => System.IO.Path.Combine(Home, ".config", "Artemis.xyz", "DallaTec Excel Add-In", "logs", "logFile");

        public List<string> Send(string command, int timeoutSeconds = 120)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            // ok, error: and dialog: end a command's output; the lines before them are returned
            // with the terminator last.
            return ReadUntil(line => line == "ok" || line.StartsWith("error:") || line.StartsWith("dialog:"), timeoutSeconds);
        }

        /// <summary>Sends commands that must end with ok, and returns the output of the last one.</summary>
        public List<string> Run(params string[] commands)
        {
            // Null when no commands are given.
            List<string> output = null;
            foreach (var command in commands)
            {
                output = Send(command);
                if (output.Last() != "ok")
                    throw new InvalidOperationException($"{command}: {string.Join(" | ", output)}");
            }
            return output;
        }

        /// <summary>The cells printed by show: address to (formula, value).</summary>
        public Dictionary<string, (string Formula, string Value)> Show(string range = "")
        {
            // Only lines with a tab are cells: field 0 is the address, field 1 the formula and
            // field 2, when present, the value.
            return Run("show " + range).Where(l => l.Contains('\t'))
                .Select(l => l.Split('\t'))
                .ToDictionary(p => p[0], p => (p[1], p.Length > 2 ? p[2] : ""));
        }

        /// <summary>
        /// The timeout applies to each line, not to the whole answer; on a timeout the exception
        /// carries the lines read so far.
        /// </summary>
        List<string> ReadUntil(Func<string, bool> isLast, int timeoutSeconds = 120)
        {
            var output = new List<string>();
            while (true)
            {
                if (!lines.TryTake(out var line, TimeSpan.FromSeconds(timeoutSeconds)))
                    throw new TimeoutException("host answered: " + string.Join(" | ", output));
                output.Add(line);
                if (isLast(line))
                    return output;
            }
        }

        public void Dispose()
        {
            try
            {
                // Asks the host to quit, then kills it if it has not exited within 30 seconds.
                process.StandardInput.WriteLine("quit");
                process.StandardInput.Flush();
                if (!process.WaitForExit(30000))
                    process.Kill();
            }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    static class Repo
    {
        static readonly string root = FindRoot();

        public static string Path(string relative) => System.IO.Path.Combine(root, relative);

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries' folder until it finds a folder containing stubs.
            while (!Directory.Exists(System.IO.Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
