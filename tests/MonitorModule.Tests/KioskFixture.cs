/*
 * Starts the whole kiosk in a fresh temp folder: copies of the KioskModule program under each
 * module name, then the monitor, with all their console output gathered in one buffer. Tests type
 * lines at the monitor's console or send request lines through KioskCommand, take a Mark of the
 * buffer, and wait for lines written after it. Processes are found by name, and test
 * parallelization is off because every test shares the same registry keys and process names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DataLib.Common;
using DataLib.DataModel;
using KMSEntityLib.SystemEnum;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MonitorModule.Tests
{
    /// <summary>
    /// Runs MonitorModule.exe as the start command does: the stand-in modules from a folder of their own,
    /// the stand-in device, TimeSpace 1 s. Every program's output is gathered in Output.
    /// </summary>
    public class KioskFixture : IDisposable
    {
        public static readonly string[] Modules = { "Middleware", "KioskUI", "UI", "KioskCommand", "MonitorModule", "KioskMonitor" };
        /// <summary>
        /// A new GUID per fixture keeps runs from sharing files.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "kiosk-" + Guid.NewGuid().ToString("N"));
        private readonly string modules;
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process monitor;
        private readonly Process requests;

        public KioskFixture()
        {
            // Modules run from their own subfolder, so their recorded paths differ from the
            // monitor's folder.
            modules = Directory.CreateDirectory(Path.Combine(Dir, "modules")).FullName;
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var f in Directory.GetFiles(bin))
            {
                File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
                File.Copy(f, Path.Combine(modules, Path.GetFileName(f)));
            }
            // The test assembly's config is installed as the monitor's own config file.
            File.Copy(Path.Combine(bin, "MonitorModule.Tests.dll.config"), Path.Combine(Dir, "MonitorModule.exe.config"), true);
            foreach (var m in Modules)
            {
                // Processes left from an earlier run are killed, so lookups by name find only this
                // run's processes.
                Kill(m);
                File.Copy(Path.Combine(bin, "KioskModule.exe"), Path.Combine(modules, m + ".exe"), true);
                // Path.Combine keeps an absolute second argument, so Start uses this path as is;
                // any argument makes KioskModule read request lines from its input.
                var p = Start(Path.Combine(modules, m + ".exe"), "requests");
                if (m == "KioskCommand")
                    requests = p;
            }
            // the stand-ins record themselves before the monitor's first check
            Wait(() => Modules.All(m => RegistryHelper.GetModulPath((Module)Enum.Parse(typeof(Module), m)) == Path.Combine(modules, m + ".exe")), 60);
            monitor = Start("MonitorModule.exe");
            // Offset 0 searches all output so far; the results are not checked here.
            WaitForLine(0, "EchoDevice Ready");
            WaitForLine(0, "[Middleware] is Alive");
        }

        private Process Start(string exe, string arguments = "")
        {
            var p = Process.Start(new ProcessStartInfo(Path.Combine(Dir, exe), arguments)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Output and error lines of every process go into one buffer under a lock because the
            // handlers run on other threads; the null that ends each stream adds an empty line.
            DataReceivedEventHandler gather = (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.OutputDataReceived += gather;
            p.ErrorDataReceived += gather;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// The buffer only grows, so a Mark stays a valid offset for WaitForLine and Substring.
        /// </summary>
        public int Mark
        {
            get { return Output.Length; }
        }

        /// <summary>A line typed at the monitor's "command >"</summary>
        public void Command(string line)
        {
            monitor.StandardInput.WriteLine(line);
        }

        /// <summary>A request sent by the KioskCommand stand-in: "target Command [Parmas]"</summary>
        public void Request(string line)
        {
            requests.StandardInput.WriteLine(line);
        }

        /// <summary>Whether a line written after the mark holds all the parts</summary>
        public bool WaitForLine(int from, params string[] parts)
        {
            // Splits the text after from at newlines and succeeds when a single line contains
            // every part, polling for up to 40 s.
            return Wait(() => Output.Substring(from).Split('\n').Any(l => parts.All(l.Contains)), 40);
        }

        /// <summary>
        /// Checks done before each 200 ms sleep, so a condition that is already true returns at
        /// once; returns false after the given seconds.
        /// </summary>
        public static bool Wait(Func<bool> done, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > until)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static int Pid(string module)
        {
            int pid = 0;
            // The first matching process's id, or 0 if none appears within 40 s.
            Wait(() => (pid = Process.GetProcessesByName(module).Select(p => p.Id).FirstOrDefault()) != 0, 40);
            return pid;
        }

        public static void Kill(string module)
        {
            foreach (var p in Process.GetProcessesByName(module))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit();
                }
                catch (InvalidOperationException)
                {
                    // it had ended
                }
            }
        }

        public static bool Restarted(string module, int oldPid)
        {
            // True once a process of that name has an id other than oldPid; with oldPid 0, any
            // running process counts.
            return Wait(() => Process.GetProcessesByName(module).Any(p => p.Id != oldPid), 60);
        }

        public void Dispose()
        {
            if (!monitor.HasExited)
                monitor.Kill();
            foreach (var m in Modules)
                Kill(m);
            Directory.Delete(Dir, true);
        }
    }
}
