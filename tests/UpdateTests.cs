/*
 * Serves an update manifest and its files from an HttpListener on a free loopback port. It then
 * checks that the agent fetches only the listed file that differs locally, gives it the listed
 * timestamp, writes S1Agent.upd.txt, and leaves no process running in the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace S1Agent.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void DownloadsTheListedFilesThatDifferFromTheManifestsUrl()
        {
            // Binding port 0 lets the system pick a free port; the socket is stopped again so
            // HttpListener can bind that number.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();

            // Whole seconds: Mono sets file times to the microsecond.
            long matchTime = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).Ticks;
            long newTime = new DateTime(2026, 2, 3, 4, 5, 6, DateTimeKind.Utc).Ticks;
            // Each [FILES] entry is name;size;ticks, and url is the base for downloads. The sizes
            // 5 and 9 are the lengths of "match" and "new bytes".
            string manifest = $"url=http://127.0.0.1:{port}/files/\n[FILES]\nmatch.dat;5;{matchTime}\nnew.dat;9;{newTime}\n";
            var served = new ConcurrentQueue<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is disposed at the end of the using
                    // block, and that ends this loop.
                    try { context = listener.GetContext(); } catch { return; }
                    string path = context.Request.Url.AbsolutePath;
                    served.Enqueue(path);
                    // Any path other than the manifest or new.dat gets "match", so a request for
                    // match.dat would still be answered, but it is recorded in served.
                    byte[] body = Encoding.ASCII.GetBytes(path == "/agent.txt" ? manifest : path == "/files/new.dat" ? "new bytes" : "match");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            using (listener)
            using (var run = new AgentRun($"LOCAL=OFF\nUPDATEURL=http://127.0.0.1:{port}/agent.txt\n"))
            {
                string match = Path.Combine(run.Dir, "match.dat"), added = Path.Combine(run.Dir, "new.dat");
                File.WriteAllText(match, "match");
                // Gives match.dat exactly the size and ticks listed in the manifest, so it should
                // count as unchanged.
                File.SetLastWriteTimeUtc(match, new DateTime(matchTime, DateTimeKind.Utc));
                run.Start();

                Assert.True(AgentRun.WaitFor(() => File.Exists(added) && File.GetLastWriteTimeUtc(added).Ticks == newTime), string.Join(" ", served));
                Assert.Equal("new bytes", File.ReadAllText(added));
                Assert.DoesNotContain("/files/match.dat", served);
                string[] listed = File.ReadAllLines(Path.Combine(run.Dir, "S1Agent.upd.txt"));
                // Only the first three lines are compared; whatever follows [UPDATE] is not
                // checked.
                Assert.Equal(new[] { "[FILES]", $"new.dat;9;{newTime}", "[UPDATE]" }, listed.Take(3));
                Assert.True(AgentRun.WaitFor(() => !run.Running().Any()), "the updater and the relaunched agent end");
            }
        }
    }
}
