/*
 * Wraps Win32 and WMI calls for single-instance handling and service start modes: a named global
 * mutex per program kind, a registered window message broadcast to bring an existing window
 * forward, and the service start mode read and changed through Win32_Service.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.ServiceProcess;
using System.Management;

namespace S1Agent
{
	public static class WinApi
	{
		public static int RegisterWindowMessage(string format, params object[] args)
		{
			string result = string.Format(format, args);
			return RegisterWindowMessage(result);
		}

		public const int HWND_BROADCAST = 0xffff;
		/// <summary>
		/// Registered by name, so every instance of the program gets the same message number.
		/// </summary>
		public static readonly int WM_SHOWFIRSTINSTANCE = RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|{0}", "S1CloudAgent");
		[DllImport("user32")]
		public static extern int RegisterWindowMessage(string message);
		[DllImport("user32")]
		public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
		public const int SW_SHOWNORMAL = 1;
		[DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);
		public static void ShowToFront(IntPtr window)
		{
			ShowWindow(window, SW_SHOWNORMAL);
			SetForegroundWindow(window);
		}

		public static void ShowFirstInstance()
		{
			PostMessage((IntPtr)HWND_BROADCAST, WM_SHOWFIRSTINSTANCE, IntPtr.Zero, IntPtr.Zero);
		}

		/// <summary>
		/// The Global\ prefix shares the mutex across sessions; the window variant adds "1" so it
		/// never collides with the service's mutex.
		/// </summary>
		public static Mutex CreateProgramMutex(bool HasUI)
		{
			string mutexName = @"Global\S1CloudAgent"+(HasUI ? "1" : "");
			return new Mutex(false, mutexName);
		}

        static string[] modes={"Automatic" , "Manual", "Disabled"} ;       

        static ManagementObject GetService(ServiceController srv)
        {
           string name="Win32_Service.Name='" + srv.ServiceName +"'";
           ManagementPath p=new ManagementPath(name);
           return new ManagementObject(p);
        }

        /// <summary>
        /// Maps Automatic, Manual and Disabled (values 2, 3 and 4) to modes indices 0, 1 and 2 and
        /// passes the name to the WMI ChangeStartMode method; a null controller is ignored.
        /// </summary>
        public static void SetStartupType(ServiceController srv, ServiceStartMode value)
        {
           if (srv!=null)
             GetService(srv).InvokeMethod("ChangeStartMode", new object[] {modes[(int) value-2] });
        }


        /// <summary>
        /// WMI reports names such as "Auto", which matches "Automatic" by prefix and gives index 0,
        /// returned as 2, Automatic; a null controller or an unmatched name gives Disabled.
        /// </summary>
        public static ServiceStartMode GetStartupType(ServiceController srv)
        {
           if (srv != null)
           {
                string mode=GetService(srv)["StartMode"].ToString();
               
                for (int i = 0; i < modes.Length; i++)
                	if (modes[i].StartsWith(mode)) return (ServiceStartMode) (i+2);
           }
           return ServiceStartMode.Disabled;
        }
    }
}
