/*
 * Talks to a native library through its one exported command function to read this machine's
 * identity and a contract record, then decides whether the agent may start. GetPCData parses the
 * "KEY=value;" reply of command 0 into the static fields; GetStatus sends a feedstatus request
 * with the serial number and keeps the ';'-separated reply in statusdata. CanStart calls GetStatus
 * when no reply is held, compares the registered and local machine codes and the reply date, and
 * retries.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace S1Agent
{
    public class XOps
    {
        public static string serialno;
        public static string pcname;
        public static string pccode;
        public static string regpccode;
        public static DateTime ExpDate;

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        unsafe private delegate int FeedCommandProc(int cmd, char* indata, char* outdata);

        static FeedCommandProc AFeedCommand=Init();
        static private IntPtr LibHandle;
        static public DateTime LastDate;

        /// <summary>
        /// Loads XDll.dll and returns a delegate for its FeedCommand export, or null when the
        /// library or the export cannot be found.
        /// </summary>
        static private FeedCommandProc Init()
        {
            LibHandle = LoadLibrary("XDll.dll");

            if (LibHandle.ToInt32() != 0)
            {
                IntPtr addr = GetProcAddress(LibHandle, "FeedCommand");

                if (addr.ToInt32() != 0)
                    return (FeedCommandProc)Marshal.GetDelegateForFunctionPointer(addr, typeof(FeedCommandProc));
            }

            return null;
        }

        public static bool ValidContract()
        {
            return DateTime.Now <= ExpDate;
        }

        /// <summary>
        /// Tries loading again on every call until it succeeds; returns -1 when the native function
        /// is still unavailable, and 0 from the library means success to callers.
        /// </summary>
        unsafe static private int DoFeedCommand(int cmd, char* indata, char* outdata)
        {
            if (AFeedCommand == null)
                AFeedCommand = Init();
            if (AFeedCommand != null)
               return AFeedCommand(cmd, indata, outdata);
            return -1;
        }

        /// <summary>
        /// Finds the key case-insensitively and returns the text from after its '=' up to the next
        /// ';' or the end: in "PCNAME=X1;CODE=7", "PCNAME" gives "X1". Returns null when the key is
        /// absent or not followed directly by '='.
        /// </summary>
        static string Extract(string data, string code)
        {
            int start = data.IndexOf(code, StringComparison.OrdinalIgnoreCase);
            if (start>=0)
            {
               start += code.Length;

               if (data[start] == '=')
               {
                  int end = ++start;
                  
                  while (end < data.Length && data[end] != ';') 
                      end++;

                  return data.Substring(start, end - start);
               }
            }
            return null;
        }

        static int ToInt(string s, int start, int count)
        {
            return Convert.ToInt32(s.Substring(start, count));
        }
        /// <summary>
        /// Reads machine data into a 512-char stack buffer; the reply is read as a null-terminated
        /// string. A reply starting with "Exception" marks the serial number as "error".
        /// </summary>
        unsafe static void GetPCData()
        {
            char* buf = stackalloc char[512];

            if (DoFeedCommand(0, null, buf) == 0)
            {
                   string data = new string(buf);
                   if (data.StartsWith("Exception", StringComparison.OrdinalIgnoreCase))
                   {
                       serialno = "error";
                   }
                   else
                   {
                       serialno = Extract(data, "CODE");
                       pccode = Extract(data, "PCCODE"); ;
                       pcname = Extract(data, "PCNAME");
                       string expdate = Extract(data, "EXPDATE");
                       // EXPDATE holds eight digits: year in characters 0 to 3, month in 4 and 5,
                       // day in 6 and 7.
                       ExpDate = new DateTime(ToInt(expdate, 0, 4), ToInt(expdate, 4, 2), ToInt(expdate, 6, 2));
                   }
             }
        }


        /// <summary>
        /// Returns the library's reply to a text command, or an empty string when the call fails or
        /// throws.
        /// </summary>
        unsafe static string SendCommand(string cmd)
        {
            try
            {
                char* buf = stackalloc char[512];
                fixed (char* input = cmd)
                {
                    if (DoFeedCommand(1, input, buf) == 0)
                        return new string(buf);
                }
            }
            catch
            {}

            return "";
        }

        static public string[] statusdata=null;

        /// <summary>
        /// Loads machine data on first use, then asks for the status only while the contract date
        /// has not passed and the serial number is valid, otherwise it stores a single "error"
        /// entry. From a reply with at least eight fields, field 5 is read as an eight-digit date
        /// and field 6 as the registered machine code; exceptions are logged.
        /// </summary>
        static public void GetStatus()
        {
           try
           {
              if (string.IsNullOrEmpty(pccode))
                  GetPCData();

              if (ValidContract() && !serialno.Equals("error", StringComparison.OrdinalIgnoreCase))
              {
                  statusdata=SendCommand("0saas OP=feedstatus;CODE="+serialno).Split(';');

                  if (statusdata.Length >= 8)
                  {
                      int year = Convert.ToInt32(statusdata[5].Substring(0, 4));
                      int month = Convert.ToInt32(statusdata[5].Substring(4, 2));
                      int day = Convert.ToInt32(statusdata[5].Substring(6, 2));
                      LastDate = new DateTime(year, month, day);
                      regpccode = statusdata[6];
                  }
             }
             else
                 statusdata = new string[] {"error"};
           }
           catch (Exception e)
           {
               Agent.Log(string.Format("Exception {0}", e.Message));
           }
        }

        /// <summary>
        /// Makes up to 10 attempts, 3 seconds apart, re-requesting the status each time. It
        /// succeeds when the serial number is valid, the registered machine code equals this
        /// machine's, and the current time is before the day after the reply date.
        /// </summary>
        public static bool CanStart()
        {
            int count=0;
            while (count++<10)
            {
                if (statusdata == null) GetStatus();

                Agent.Log(string.Format("serialno: {0}, regpccode: {1}, pccode: {2}, LastDate:{3}",
                                      serialno, regpccode, pccode, LastDate));

                // Ignore contract expiration date
                if (!serialno.Equals("error") && 
                     regpccode.Equals(pccode) && DateTime.Now<LastDate.AddDays(1))
                     return true;

                statusdata = null;
                Thread.Sleep(3000);
            }

            return false;
        }

        /// <summary>
        /// Sends a feedreg command registering the site name together with this machine's serial
        /// number, code and name, and returns the library's reply.
        /// </summary>
        static public string RegisterName(string sitename)
        {
            return SendCommand(string.Format("0saas OP=feedreg;CODE={0};WEBPREFIX={1};PCCODE={2};PCNAME={3}", serialno, sitename, pccode, pcname));
        }
    }
}
