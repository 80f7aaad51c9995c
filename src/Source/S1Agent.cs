/*
 * Supervises one child process per configured site, either inside a Windows service or from an
 * interactive Windows Forms window, and keeps the program current through a self-copying updater.
 * Main first lets an updater copy finish its work, then takes a global single-instance mutex and
 * either handles an install, start or stop verb, opens the window, or runs the service. Agent
 * reads the .cfg file into its site list, starts one child per site and, from a 2-second timer,
 * restarts children that exit, run over 12 hours, outgrow a memory limit or stop answering a local
 * HTTP probe. Autoupdate compares a downloaded manifest with local files and relaunches a .upd
 * copy of the exe, which downloads the changed files while the service is stopped and then
 * restarts the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Reflection;
using System.Configuration.Install;
using System.Security.Principal;
using System.Text;
using System.Net;
using System.Linq;
using System.Threading;

namespace S1Agent
{
    class TWebClient : WebClient
    {
        /// <summary>
        /// Gives every request a 3-second timeout, so a local probe that gets no reply fails after
        /// about 3 seconds instead of the WebRequest default.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 3000;
            return w;
        }
    }

    /// <summary>
    /// Child-process supervisor; Initialize keeps the single instance in the static agent field,
    /// and a System.Threading.Timer drives it through CheckIt.
    /// </summary>
    class Agent
    {
        public static Agent agent;
        /// <summary>
        /// Holds the installed service when it is found, null otherwise; AgentActive, Toggle and
        /// StatusText branch on it.
        /// </summary>
        public static ServiceController service=null;

        bool IsActive=false;
        /// <summary>
        /// One slot per entry of sites, at the same index; a null slot makes CheckIt start that
        /// child on its next tick, and the whole array is null while the agent is inactive.
        /// </summary>
        Process[] prs;
        string XplorerName;
        /// <summary>
        /// Tick count of the last once-a-minute health check in CheckIt.
        /// </summary>
        int lastcheck = 0;

        public const string LogFmtStr = "{0:yyyy-MM-dd HH:mm:ss}: S1Agent - {1}\r\n";
        Timer timer;
        const int HOUR = 3600000;
        /// <summary>
        /// Set once a child exits with code 99; from then on every CheckIt call returns at once, so
        /// no child is restarted again in this process.
        /// </summary>
        static bool exit99 = false;
        /// <summary>
        /// Starts an hour in the past, so the first memory restart never raises MemLimit; only a
        /// second one within an hour of the previous one does.
        /// </summary>
        static int LastMemTime = Environment.TickCount - HOUR;
        /// <summary>
        /// Working-set limit in bytes, starting at 1 GiB and raised by CheckIt in 128 MiB steps.
        /// </summary>
        static long MemLimit = 1024 * 1024 * 1024;

        /// <summary>
        /// While true, CheckLocal probes the local HTTP port; ReadCfg or repeated probe failures
        /// switch it off for the rest of the run.
        /// </summary>
        static bool localcheck = true;
        /// <summary>
        /// Probe counters shared by all children; CheckLocal uses them to forgive early failures
        /// and to detect a port that never answers.
        /// </summary>
        static int webcalls=0;
        static int websuccess=0;
        /// <summary>
        /// Count and tick of recent aborts, read by AddAbort; StartIt also increments aborts
        /// directly.
        /// </summary>
        private static int aborts = 0;
        private static int lastabort=0;

        /// <summary>
        /// Each call opens, appends one timestamped line to and closes the file named by
        /// Program.LogName, which Main sets before any Agent exists.
        /// </summary>
        public static void Log(string s)
        {
            File.AppendAllText(Program.LogName, string.Format(LogFmtStr , DateTime.Now, s));
        }

        /// <summary>
        /// Timer callback, every 2 seconds while active. For each slot: a null slot is started, an
        /// exited child is logged and restarted unless its exit code is 99, and a running child
        /// gets the health checks once a minute. Exceptions are swallowed per slot, so one failing
        /// child does not stop the loop over the others.
        /// </summary>
        void CheckIt(Object obj)
        {
            if (exit99) return;

            bool checkmem;
            // True at most once per 60 seconds; since lastcheck starts at 0, the first tick
            // normally checks at once.
            if (checkmem = Environment.TickCount - lastcheck > 60000)
               lastcheck = Environment.TickCount;

            if (IsActive && prs != null)
               for (int i = 0; prs != null && i < prs.Length; i++)
                   try
                    {
                        Process p = prs[i];

                        if (p == null) prs[i] = StartIt(i); else 
                        if (p.HasExited) {
                           Log("Lanrivo Terminated. ExitCode: "+p.ExitCode.ToString());

                           if (p.HasExited)
                           {
                              // Exit code 99 ends all supervision: the flag makes every later tick
                              // return immediately and the exited child is not restarted.
                              if (p.ExitCode == 99) 
                              {
                                 Log("ExitCode: 99");
                                 exit99 = true;
                                return;
                              }
                           }

                           prs[i] = StartIt(i);
                        }
                        else
                        if (checkmem)
                        {
                            // Whole minutes since the child started; for example 90.5 minutes
                            // becomes 90.
                            int mins = (int)DateTime.Now.Subtract(p.StartTime).TotalMinutes;
                            // The probe URL is the same for every slot, so one unanswered probe
                            // can restart each child checked in that pass.
                            bool answer = CheckLocal(mins);
                            bool morethan12 = mins > 720;
                            bool memtoobig = p.WorkingSet64>MemLimit ;                          

                             // Any one of a failed probe, more than 720 minutes (12 hours) of
                             // uptime or a working set above MemLimit restarts this child.
                             if (!answer || morethan12 || memtoobig)
                             {
                                if (morethan12) 
                                   Log("Running for more than 12 hours. Restarting"); else
                                if (memtoobig)
                                {
                                   // Raises the limit only when this overflow comes within an hour
                                   // of the last: 1024 MiB becomes 1152, then 1280, then 1408 MiB;
                                   // at 1408 the cap test fails, so the limit stops there.
                                   if (Environment.TickCount - LastMemTime < HOUR && MemLimit<1024*1024*1024+134217728*3)
                                       MemLimit+= 134217728;
                                   LastMemTime = Environment.TickCount;
                                   Log("Too much Memory. Restarting");
                                }

                                Restart(i);
                            }
                        }
                    }
                    catch {}
        }

        /// <summary>
        /// Returns true (healthy) unless probing is on, the child has run at least one minute and
        /// the probe fails. The first two probe calls of the run are forgiven; once there have been
        /// three or more calls and none ever succeeded, probing is switched off for good and true
        /// is returned.
        /// </summary>
        bool CheckLocal(int mins)
        {
            bool result = true;
            if (localcheck)
              if (mins > 0)
              {

                result = Answers("http://127.0.0.1:22099/s1services?info" );
                webcalls++;
                if (result)
                   websuccess++;
                else
                {
                    // webcalls is incremented before this test, so the first and second calls
                    // overall pass even when they fail.
                    if (webcalls < 3)
                        result = true;
                    else
                    if (websuccess == 0)
                    {
                        // Maybe port 22099 is not used. Do not check it next time
                        result = true;
                        SetLocalCheckOff();
                    }

                    if (!result)
                        Log("Local Xplorer did not answered in port 22099");
                }
              }

              return result;
        }

        /// <summary>
        /// True when the GET completes within the TWebClient timeout; only WebException is caught,
        /// so other exceptions reach the catch in CheckIt.
        /// </summary>
        public bool Answers(string url)
        {
            try
            {
                TWebClient client = new TWebClient();
                client.DownloadString(url);
                return true;
            }
            catch (WebException)
            {
                return false;
           }
        }

        /// <summary>
        /// Kills each process returned by the WMI query whose command line contains "/WEBFEED"
        /// after its first character, which is how StartIt launches children. Errors for a single
        /// process, such as a null CommandLine, are ignored and the loop continues.
        /// </summary>
        public static void KillRunning()
        {
            string query = "select ProcessId, CommandLine, ExecutionState, HandleCount, WorkingSetSize from Win32_Process WHERE NAME LIKE 'xplorer*'";
            var searcher = new System.Management.ManagementObjectSearcher(query);
            var processCollection = searcher.Get();

            foreach (var process in processCollection)
            {
               try
               {
                  string cmd = process["CommandLine"].ToString();
                  // Requires an index above 0, so the flag must follow something, such as the exe
                  // path that starts a command line.
                  if (cmd.IndexOf("/WEBFEED")>0)
                  {
                      int id = Convert.ToInt32(process["ProcessId"]);
                      Process p = Process.GetProcessById(id);

                      if (p != null) 
                         p.Kill();
                  }
               }
               catch (Exception) { }
            }
        }
        /// <summary>
        /// Site names passed to children as /WEBFEED:name; the index of each name is the index of
        /// its slot in prs.
        /// </summary>
        List<string> sites = new List<string>();

        DateTime[] ltimes=new DateTime[10];
        
        /// <summary>
        /// In interactive mode also looks up the service. The timer starts here with a 2-second
        /// period, but CheckIt does nothing until Start sets IsActive and allocates prs.
        /// </summary>
        public Agent(bool UserInteractive)
        {
           if (UserInteractive)  
            CheckService();

            try {  KillRunning(); } catch {}

            // The child executable is expected in the same directory as this program.
            XplorerName = Path.Combine(Path.GetDirectoryName(Program.ExeName) , "Xplorer.exe");
            timer = new Timer(new TimerCallback(CheckIt), null, 2000, 2000);
        }

        /// <summary>
        /// Counts aborts that come within 60 seconds of the previous one and resets the count after
        /// a quieter gap; more than 10 in such a run stops the service through Program.SrvProgram.
        /// </summary>
        private void AddAbort()
        {
            int tick = Environment.TickCount;
            if (tick - lastabort < 60000)
               aborts++;
            else
               aborts = 0;

            lastabort = tick;
            if (aborts > 10) Program.SrvProgram.Stop();
        }

        /// <summary>
        /// Launches the child through the shell, in this exe's directory, with the argument
        /// /WEBFEED:name. Returns null when the start throws, so CheckIt retries on the next tick;
        /// a child that has already exited is still returned and counted in aborts.
        /// </summary>
        Process StartIt(int i)
        {
            ProcessStartInfo psi=new ProcessStartInfo(XplorerName, "/WEBFEED:" +sites[i]);
            psi.UseShellExecute = true;
            psi.WorkingDirectory = Path.GetDirectoryName(Program.ExeName);

            Process p = null;
            try
            {
                p=Process.Start(psi);
                // Refresh re-reads the process state so HasExited sees an exit that happened right
                // after launch.
                p.Refresh();
                if (p.HasExited)
                {
                    aborts++;
                    Log("Xplorer immediate exit");
                }
            }
            catch (Exception e)
            {
                Log("Exception starting Xplorer: " + e.Message);
                aborts++;
            }
            return p;
        }

        /// <summary>
        /// Asks the child's main window to close, waits 200 ms, then kills it if it is still
        /// running. Always returns null so callers can clear the slot with the result.
        /// </summary>
        Process StopIt(Process p)
        {
            if (p != null)
            {
                p.CloseMainWindow();
                p.WaitForExit(200);
                if (!p.HasExited) p.Kill();
            }

            return null;
        }

        /// <summary>
        /// Any error while stopping or starting is ignored; if StartIt still leaves the slot null,
        /// CheckIt starts it on a later tick.
        /// </summary>
        void Restart(int i)
        {
            try
            {
                StopIt(prs[i]);
                prs[i] = StartIt(i);
            }
            catch {}
        }

        /// <summary>
        /// Brings slot i in line with IsActive: starts its child when active, stops it and clears
        /// the slot otherwise; errors are ignored.
        /// </summary>
        void SetPrg(int i)
        {
           try
           {
             if (IsActive)
                prs[i] = StartIt(i);
             else
             {
                prs[i] = StopIt(prs[i]);
             }
          }
          catch{}
       }

       /// <summary>
       /// Acts only on a change of mode. Activation allocates one slot per site and starts each
       /// child; deactivation stops each child and then drops the array. The timer resumes after 5
       /// seconds with a 2-second period, or is disabled so CheckIt cannot restart anything while
       /// inactive.
       /// </summary>
       void SetActive(bool mode)
       {
           if (IsActive != mode)
           {
              IsActive = mode;

              if (mode && prs == null)
                  prs = new Process[sites.Count];

              for (int i = 0; i < prs.Length; i++)
                  SetPrg(i);

              if (!mode)
                  prs = null;

              if (mode)
                 timer.Change(5000, 2000); else 
                 timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
          }
       }

       public void Stop()
       {
          SetActive(false);
       }

       public void Start()
       {
          SetActive(true);
       }

       /// <summary>
       /// With an installed service, reports whether it is running now; without one, reports the
       /// in-process flag.
       /// </summary>
       public bool AgentActive()
       {
          if (service!=null)
          {
             service.Refresh();
             return service.Status == ServiceControllerStatus.Running;
          }
          else
             return IsActive;
       }

       /// <summary>
       /// Polls every 100 ms until the service reaches Stopped or Running, giving up after about 2
       /// seconds, so a Start or Stop issued by Toggle has time to settle.
       /// </summary>
       public void CheckServiceStatus()
       {
           int start = Environment.TickCount;

           while (true)
           {
               Thread.Sleep(100);
               service.Refresh();
               if (!(service.Status != ServiceControllerStatus.Stopped && 
                   service.Status != ServiceControllerStatus.Running) ||
                   Environment.TickCount - start > 2000) break;
           }
       }

       /// <summary>
       /// When nothing runs and no service exists, an empty name returns false and any other name
       /// installs the service and looks it up. With a service, it flips it between stopped and
       /// started and waits for the new state; Start and Stop errors are ignored. In every other
       /// case it returns true without changing anything.
       /// </summary>
       public bool Toggle(String aname)
       {
            if (!IsActive && service==null) 
            {
                if (aname == "") return false;

                Program.InstallService(true);
                CheckService();
            }

            if (service!=null)
            {
                try
                {
                    service.Refresh();

                    if (service.Status == ServiceControllerStatus.Stopped)
                           service.Start();
                        else
                           service.Stop();
                }
                catch {}
                CheckServiceStatus();
                return true;
            }

            return true;
       }

       /// <summary>
       /// Rebuilds sites with a first entry "site", then appends the value of each SITE line, so
       /// "site=main" adds "main". A line without '=' gives p = -1 and v is then the whole line;
       /// such SITE lines are skipped. SITE is matched case-insensitively but LOCAL only by the
       /// default comparison; LOCAL=false or LOCAL=off turns off the probe.
       /// </summary>
       void ReadCfg()
       {
           sites.Clear();
           sites.Add("site");

           if ( File.Exists(Program.CfgName))
           {
              String[] lines = File.ReadAllLines(Program.CfgName);

              foreach (String s in lines)
              {
                  int p=s.IndexOf('=');
                  string v = s.Substring(p + 1).Trim();
                  
                  if (s.StartsWith("SITE", StringComparison.OrdinalIgnoreCase))
                  {
                      if (p>0) sites.Add(v);
                  } else 
              		if (s.StartsWith("LOCAL"))
              		{
						if (v.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ||
						    v.Equals("OFF", StringComparison.OrdinalIgnoreCase) ) 
						    SetLocalCheckOff();
					}

              }
           }
       }

       void SetLocalCheckOff()
       {
           localcheck = false;
           Log("Local Xplorer Check (22099) is OFF");
       }

       /// <summary>
       /// ReadCfg always adds the default entry, so the count test passes; children are started
       /// here only when running as the service, while in interactive mode the agent is created but
       /// not activated.
       /// </summary>
       public static void Initialize(bool UserInteractive)
       {
           agent = new Agent(UserInteractive);
           agent.ReadCfg();

           if (agent.sites.Count > 0)
            if (!UserInteractive)
                agent.Start();
       }

       public void CheckService()
       {
           // Finds the service by its name, or null when it is not installed.
           service=AutoUpd.FindService(Program.servicename);
       }

       /// <summary>
       /// Reports only whether a service was found, not its current status.
       /// </summary>
       public string StatusText()
       {
           if (service!=null)
           {
               return "Agent is Running as a Service";
           }

           return "";
       }

       /// <summary>
       /// After ReadCfg this is the default first entry "site", not a configured one.
       /// </summary>
       public string SiteName()
       {
            if (sites.Count>0) return sites[0]; else return "";
       }

    }

    /// <summary>
    /// Lookup helpers used by Agent, Autoupdate and Program.
    /// </summary>
    static class AutoUpd
    {
        public static string GetValue(string[] lines, String aname)
        {
            int len=aname.Length;

            foreach (string s in lines)
                if (s.StartsWith(aname, StringComparison.OrdinalIgnoreCase) && s.Length > len && s[len] == '=')
                   return s.Substring(len + 1);
 
            return null;
        }

        /// <summary>
        /// Returns the installed service whose name matches exactly, or null when the name is
        /// empty, nothing matches or the service list cannot be read.
        /// </summary>
        public static ServiceController FindService(string servicename)
        {
            if (!string.IsNullOrEmpty(servicename))
            {
               ServiceController[] services;
               try { services = ServiceController.GetServices(); } catch { return null; }
               foreach (var service in services)
                  if (service.ServiceName == servicename)
                  {
                    return service;
                  }
            }

            return null;
        }
    }


    /// <summary>
    /// Self-update in two phases: NeedUpdate runs in the normal program and hands off to a .upd
    /// copy of the exe; CheckIsUpdate and Run perform the update inside that copy.
    /// </summary>
    class Autoupdate
    {
        string fileurl;
        /// <summary>
        /// Static because the static CheckFile and DestName read it as well as the instance
        /// methods.
        /// </summary>
        static string destdir;
        string[] lines;
        /// <summary>
        /// Splits a manifest line "name=size;ticks" into the file name, its length and its UTC
        /// last-write ticks.
        /// </summary>
        static char[] dels = new char[] { '=', ';'};

        /// <summary>
        /// Downloads queued but not yet finished; worker threads decrement it, so both sides use
        /// Interlocked.
        /// </summary>
        int DownloadCount = 0;

        /// <summary>
        /// Reads the companion file written by NeedUpdate, e.g. Agent.upd.exe reads Agent.upd.txt,
        /// with Encoding.Default on both sides.
        /// </summary>
        public Autoupdate()
        {
            lines = File.ReadAllLines(Path.ChangeExtension(ExeName, ".txt"), Encoding.Default);
            destdir = AutoUpd.GetValue(lines, "destdir");
            fileurl = AutoUpd.GetValue(lines, "url");
        }

        /// <summary>
        /// Base URL plus file name, with no separator added.
        /// </summary>
        string UrlForFile(string[] parts)
        {
            return fileurl + parts[0] ;
        }

        /// <summary>
        /// Resolves the name against destdir and returns the full path only when it lies inside
        /// destdir; "sub\a.dll" passes, "..\a.dll" resolves outside and gives null.
        /// </summary>
        static string DestName(string name)
        {
           string fname = Path.GetFullPath(Path.Combine(destdir, name));
           return fname.StartsWith(Path.GetFullPath(destdir) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? fname : null;
        }

        /// <summary>
        /// Worker-thread body for one manifest line. Stamps the downloaded file with the manifest
        /// ticks so a later CheckFile sees it as current. Failures are swallowed, and the counter
        /// is decremented either way so Run's wait can end.
        /// </summary>
        void DownloadIt(object o)
        {
           string[] parts = (string[]) o;
           string fname = DestName(parts[0]);

           try {
                   new WebClient().DownloadFile(UrlForFile(parts), fname);
                   File.SetLastWriteTimeUtc(fname, new DateTime(Convert.ToInt64(parts[2])));
               }
               catch
               {}
           Interlocked.Decrement(ref DownloadCount);
        }

        /// <summary>
        /// Stops the service and waits for Stopped before any file is replaced, queues one download
        /// per manifest line, waits for all of them, restarts the service, relaunches the original
        /// exe with its saved arguments and exits.
        /// </summary>
        void Run()
        {
           ServiceController service = AutoUpd.FindService(AutoUpd.GetValue(lines, "service"));
           
           if (service != null && service.Status != ServiceControllerStatus.Stopped) service.Stop();
           if (service != null) service.WaitForStatus(ServiceControllerStatus.Stopped);

           for (int i=1; i<lines.Length; i++)
           {
                string l = lines[i];

                if (string.IsNullOrEmpty(l)) continue;
                if (l[0] == '[') break;
                Interlocked.Increment(ref DownloadCount);
                ThreadPool.QueueUserWorkItem(DownloadIt, l.Split(dels));
           }

           while (DownloadCount>0) Thread.Sleep(200);

           if (service!=null) service.Start();

           string exe = AutoUpd.GetValue(lines, "exe");
           string args = AutoUpd.GetValue(lines, "args");

           if (exe != null) Process.Start(exe, args);

           // Ends the updater copy here, so Main never continues in it.
           Environment.Exit(0);
        }

        /// <summary>
        /// Joins the arguments after the exe path with single spaces, e.g. "START c:\a.xco", so the
        /// relaunched program gets the same verb.
        /// </summary>
        static string CmdArgs()
        {
             string[] cmds = Environment.GetCommandLineArgs();

               StringBuilder b = new StringBuilder();  // args: used for parameter appending

               for (int i = 1; i < cmds.Length; i++)
               {
                   if (b.Length>0)
                        b.Append(' ');
                   b.Append(cmds[i]);
               }

             return b.ToString();
        }

        /// <summary>
        /// Path of this assembly; in the updater copy it is the .upd.exe file.
        /// </summary>
        static string ExeName = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Downloads the manifest and collects the lines of its [FILES] section whose local files
        /// differ. If any do, it writes them with an [UPDATE] section naming this exe, its
        /// arguments, the base url, the target directory and the service, copies this exe to a
        /// .upd.exe, starts that copy and exits. Any download failure leaves the program as it is.
        /// </summary>
        public static void NeedUpdate(string url, ServiceController service=null)
        {
            WebClient client = new WebClient();
            string[] lines;
            
            try 
            {
               lines=client.DownloadString(url).Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries );
            }
            catch
            {
                return;
            }

            List<string> remote = new List<string>();
            bool yes=false;
            bool startscan=false;

            // Compares against the files beside the running exe.
            destdir = Path.GetDirectoryName(ExeName);
            // Lines before the [FILES] header are ignored; after it, each line up to the next '['
            // section is checked.
            foreach (string l in lines)
              if (!string.IsNullOrEmpty(l))
                if (startscan)
                { 
                   if (l[0] == '[') break;
                   if (CheckFile(l))
                   {
                      yes = true;
                      remote.Add(l);
                   }
                }
                else
                   startscan = l.StartsWith("[FILES]", StringComparison.OrdinalIgnoreCase);

            if (yes)
            {
               remote.Insert(0, "[FILES]");
               remote.Add("[UPDATE]");
               remote.Add("exe="+ExeName);
               remote.Add("args="+CmdArgs());
               remote.Add("url="+AutoUpd.GetValue(lines, "url"));
               remote.Add("destdir="+destdir);
               if (service!=null) remote.Add("service="+service.ServiceName);
               remote.Add("time="+DateTime.Now.ToString());

               // Inserts before the last four characters ".exe": "Agent.exe" becomes
               // "Agent.upd.exe", the suffix CheckIsUpdate recognizes.
               string upd = ExeName.Insert(ExeName.Length-4, ".upd");
               File.Copy(ExeName, upd, true);
               File.WriteAllLines(Path.ChangeExtension(upd, ".txt"), remote.ToArray(),  Encoding.Default);
               // The copy now runs the update and the original exits so its exe file is no longer
               // in use.
               Process.Start(upd);
               Environment.Exit(0);
            }
        }

        /// <summary>
        /// Returns at once unless this process is the .upd.exe copy; otherwise it pauses briefly
        /// and runs the update, which ends the process.
        /// </summary>
        public static void CheckIsUpdate()
        {
           // We are running the updated .exe

           if (!ExeName.EndsWith(".upd.exe", StringComparison.OrdinalIgnoreCase)) 
              return; 

           Thread.Sleep(200);

           // Wait that parent image is terminated

           new Autoupdate().Run();
        }

        /// <summary>
        /// True when the listed file is missing or its size or UTC last-write ticks differ from the
        /// manifest; for example, a.dll listed at 1024 bytes against a local 1000-byte file gives
        /// true. A name outside destdir gives false.
        /// </summary>
        static bool CheckFile(string line)
        {
           string[] parts = line.Split(dels);
           string fname = DestName(parts[0]);
           if (fname == null) return false;
           System.IO.FileInfo info = new System.IO.FileInfo(fname);
           return !(info.Exists && info.Length.ToString()==parts[1] && info.LastWriteTimeUtc.Ticks.ToString()==parts[2]);
        }
    }

    /// <summary>
    /// Service host and program entry point.
    /// </summary>
    public class Program : ServiceBase
    {
        public static string ExeName;
        public static string CfgName;
        public static string LogName;
        public static Program SrvProgram;
        /// <summary>
        /// Also used by ManagedInstallation and FindService, so the installed service and the
        /// lookups share one name.
        /// </summary>
        public static string servicename = "Lanrivo Cloud Agent";

        public Program()
        {
            this.ServiceName = servicename;
        }

        public static ServiceController GetService()
        {
           return AutoUpd.FindService(servicename);
       }

        /// <summary>
        /// Set by OnStop to end the loop in RunService.
        /// </summary>
        bool IsStopped = false;

        /// <summary>
        /// Installs the service, or uninstalls it with "/u", through InstallHelper on this exe;
        /// errors are swallowed and the result is always true.
        /// </summary>
        public static bool InstallService(bool mode)
        {
           try
           {
              string[] args=mode ? new string[] { ExeName} : new string[] {"/u", ExeName };
               ManagedInstallerClass.InstallHelper(args);
           }
           catch
           {
           }
           return true;
        }

        /// <summary>
        /// Starts the given service, or the installed one when none is given; does nothing when it
        /// is not installed.
        /// </summary>
        static void StartService(ServiceController service=null)
        {
           if (service == null)
               service=GetService();

           if (service != null) 
              service.Start();
        }

        /// <summary>
        /// Copies the file named by the second argument over web.xco beside the exe, unless it
        /// already is that path by ordinal comparison; errors are ignored.
        /// </summary>
        static void CheckCopy(string[] args)
        {
            if (args.Length > 1)
            {
                try
                {
                    string fname = Path.Combine(Path.GetDirectoryName(ExeName) , "web.xco");
                    if (string.CompareOrdinal(fname, args[1]) != 0)
                        File.Copy(args[1], fname, true);
                }
                catch {}
            }
        }

        static bool InstallIt(string[] args)
        {
            InstallService(true);
            CheckCopy(args);
            StartService();
            return true;
        }

        /// <summary>
        /// Returns true when a command-line verb was handled, so Main skips the window; false when
        /// there is no argument or no known verb.
        /// </summary>
        static bool Installcmd(string[] args)
        {
            if (args.Length > 0 )
            {
                if (args[0].Equals("/INSTALL", StringComparison.OrdinalIgnoreCase) ||
                    args[0].Equals("autoreg",  StringComparison.OrdinalIgnoreCase) 
                   )
                   return InstallIt(args);

                if (args[0].Equals("/UNINSTALL", StringComparison.OrdinalIgnoreCase))
                   return InstallService(false);

                if (args[0].Equals("STOP", StringComparison.OrdinalIgnoreCase))
                {
                   ServiceController service = GetService();
                   if (service != null && service.Status!=ServiceControllerStatus.Stopped)
                             service.Stop();

                   // STOP also sets the start type to Manual so the service is not started
                   // automatically again; START below sets it back to Automatic.
                   WinApi.SetStartupType(service, ServiceStartMode.Manual);
                   return true;
                }

                if (args[0].Equals("START", StringComparison.OrdinalIgnoreCase))
                {
                   ServiceController service = GetService();

                   // START on a machine without the service performs a full install instead.
                   if (service == null) 
                       return InstallIt(args);
                   else
                   {
                       CheckCopy(args);

                       if (service != null)
                       {
                          if (service.Status != ServiceControllerStatus.Running)
                             service.Start();

                          WinApi.SetStartupType(service, ServiceStartMode.Automatic);
                       }
                   }
                   return true;
                }
            }
            return false;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Must come first: in the updater copy this call never returns.
            Autoupdate.CheckIsUpdate();
            ExeName = Assembly.GetExecutingAssembly().Location;
            CfgName = Path.ChangeExtension(ExeName, "cfg");
            LogName = Path.Combine(Path.GetDirectoryName(ExeName) , "XIOCP.log");

            // Allows up to 20 concurrent connections per host for the WebClient requests.
            System.Net.ServicePointManager.DefaultConnectionLimit = 20;

            // Window and service use differently named mutexes, so one of each can run together
            // but not two of the same kind.
            using (Mutex m = WinApi.CreateProgramMutex(Environment.UserInteractive))
            {

                // WaitOne(0) takes the mutex without waiting; failure means another instance of
                // the same kind holds it, so this one broadcasts a request for that instance to
                // show itself and exits.
                if (!m.WaitOne(0, false))
                {
                    WinApi.ShowFirstInstance();
                    return;
                }

                if (Environment.UserInteractive)
                {
                      if (!Installcmd(args))
                      {
                          VersionCheck();
                          Agent.Initialize(true);
                          System.Windows.Forms.Application.Run(new AgentForm());
                      }
                }
                else
                {
                    // The service skips the update check while a window instance is running.
                    if (!IsUIRunning()) VersionCheck();
                    ServiceBase.Run(SrvProgram=new Program());
                }
            }
        }

        private static bool IsUIRunning()
        {
            using (Mutex m = WinApi.CreateProgramMutex(true))
            {
               if (!m.WaitOne(0, false)) return true;
            }
            return false;
        }

        /// <summary>
        /// In interactive mode a service that is not running is dropped, so the update will neither
        /// stop nor restart it. The manifest URL comes from UPDATEURL in the .cfg file, otherwise a
        /// built-in default.
        /// </summary>
        static void VersionCheck()
        {
           ServiceController service=AutoUpd.FindService(servicename);
           if (service!=null && Environment.UserInteractive && service.Status!=ServiceControllerStatus.Running) service=null;

           string url = File.Exists(CfgName) ? AutoUpd.GetValue(File.ReadAllLines(CfgName), "UPDATEURL") : null;
           Autoupdate.NeedUpdate(url ?? "http://downloads.example/release/agent.txt", service);
        }

        
        /// <summary>
        /// Runs on its own thread: creates and activates the agent, then sleeps in 2-second steps
        /// until OnStop sets IsStopped; an exception during startup is logged and ends the thread.
        /// </summary>
        void RunService()
        {
            bool mode = true;
            Agent.Log("Starting Agent");

            if (mode)
               try
               {
                      Agent.Initialize(false);

                      while (!IsStopped)
                      {

                          Thread.Sleep(2000);
                      }
               }
               catch (Exception e)
               {
                   Agent.Log("Exception: " + e.Message);
               }
            else
               Stop();
        }

        /// <summary>
        /// Returns quickly to the service manager, leaving all work to the new thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            new Thread(RunService).Start();
        }

        /// <summary>
        /// Stops and clears every child before releasing the RunService loop.
        /// </summary>
        protected override void OnStop()
        {
            Agent.Log("Stoping Agent");
            if (Agent.agent != null) Agent.agent.Stop();

            IsStopped = true;
            base.OnStop();
        }
    }
}
