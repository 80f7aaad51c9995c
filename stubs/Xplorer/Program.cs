// Stand-in for the vendor's Xplorer.exe, which the agent starts as `Xplorer.exe /WEBFEED:<site>`.
// At each start it appends its arguments to Xplorer.log beside it. With XPLORER_EXITCODE set it
// exits at once with that code; else it answers http://127.0.0.1:22099/s1services?info while that
// port is free, and just keeps running when it is not.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Xplorer
{
    static class Program
    {
        static int Main(string[] args)
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            File.AppendAllText(Path.Combine(dir, "Xplorer.log"), string.Join(" ", args) + "\n");

            string code = Environment.GetEnvironmentVariable("XPLORER_EXITCODE");
            if (!string.IsNullOrEmpty(code)) return Convert.ToInt32(code);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:22099/");
            try { listener.Start(); }
            catch (Exception) { Thread.Sleep(Timeout.Infinite); }

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] answer = Encoding.UTF8.GetBytes(context.Request.Url.PathAndQuery == "/s1services?info" ? "Xplorer " + string.Join(" ", args) : "");
                context.Response.StatusCode = answer.Length > 0 ? 200 : 404;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
