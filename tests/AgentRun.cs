/*
 * Gives each test its own copy of the built agent and runs it. The constructor copies every file
 * of the out folder into a fresh temporary folder and writes the given S1Agent.cfg there. Start
 * runs the copy under mono-service, which keeps a lock file in that folder, and Stop sends SIGTERM
 * to the pid read from that file. Running finds related processes by scanning /proc. Dispose stops
 * the service, kills whatever is left, waits, and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace S1Agent.Tests
{
    // The built agent and its stand-ins in a temporary folder, started under mono-service as the README does.
    sealed class AgentRun : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("s1agent").FullName;
        Process service;

        public AgentRun(string cfg)
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test binaries until a parent holds out/S1Agent.exe.
            while (!File.Exists(Path.Combine(dir, "out", "S1Agent.exe")))
                dir = Path.GetDirectoryName(dir);
            foreach (string f in Directory.GetFiles(Path.Combine(dir, "out")))
                File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(Dir, "S1Agent.cfg"), cfg);
        }

        string Lock => Path.Combine(Dir, "S1Agent.lock");

        public void Start(string exitCode = null)
        {
            var psi = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Lock + " S1Agent.exe") { WorkingDirectory = Dir };
            // The Xplorer.exe in the folder reads this variable and, when it is set, exits at once
            // with that code.
            if (exitCode != null) psi.Environment["XPLORER_EXITCODE"] = exitCode;
            service = Process.Start(psi);
        }

        public void Stop()
        {
            Process.Start("kill", "-TERM " + File.ReadAllText(Lock).Trim()).WaitForExit();
            // Waits at most 30 seconds, so Stop can return while the service is still running.
            service.WaitForExit(30000);
        }

        public string Read(string name)
        {
            string path = Path.Combine(Dir, name);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static bool WaitFor(Func<bool> done, int seconds = 30)
        {
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
                if (done()) return true;
            // One last check after the deadline, so a condition that became true during the final
            // 200 ms sleep still counts.
            return done();
        }

        // The processes whose command line names a file of this folder.
        public IEnumerable<int> Running(string name = "")
        {
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                string cmd;
                // A process can exit between listing and reading, so an unreadable entry is
                // skipped.
                try { cmd = File.ReadAllText(Path.Combine(proc, "cmdline")); } catch { continue; }
                // With the default empty name, Path.Combine(Dir, "") is Dir itself, so any process
                // naming anything in the folder matches, mono-service included.
                if (cmd.Contains(Path.Combine(Dir, name)) && int.TryParse(Path.GetFileName(proc), out int pid))
                    yield return pid;
            }
        }

        public void Dispose()
        {
            if (service != null && !service.HasExited) Stop();
            foreach (int pid in Running())
                try { Process.GetProcessById(pid).Kill(); } catch { }
            // Waits up to 10 seconds for the killed processes to go before the folder is removed.
            WaitFor(() => !Running().Any(), 10);
            Directory.Delete(Dir, true);
        }
    }
}
