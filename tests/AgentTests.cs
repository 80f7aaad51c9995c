/*
 * Runs the agent end to end and checks how it starts, restarts and stops its Xplorer.exe feeds. It
 * watches only from outside: the lines each start appends to Xplorer.log, processes found under
 * /proc, and messages in XIOCP.log.
 */
using System.Linq;
using Xunit;

namespace S1Agent.Tests
{
    public class AgentTests
    {
        const string Cfg = "SITE=alpha\nLOCAL=OFF\nUPDATEURL=http://127.0.0.1:1/agent.txt\n";

        [Fact]
        public void StartsAFeedForEachSiteAndStopsThemOnSigterm()
        {
            using var run = new AgentRun(Cfg);
            run.Start();
            // Both /WEBFEED:site and /WEBFEED:alpha must appear, so two feeds start even though
            // the config names only alpha.
            Assert.True(AgentRun.WaitFor(() => run.Read("Xplorer.log").Contains("/WEBFEED:site") && run.Read("Xplorer.log").Contains("/WEBFEED:alpha")), run.Read("Xplorer.log"));
            Assert.True(AgentRun.WaitFor(() => run.Running("Xplorer.exe").Count() == 2));
            Assert.Contains("Starting Agent", run.Read("XIOCP.log"));
            Assert.Contains("Local Xplorer Check (22099) is OFF", run.Read("XIOCP.log"));

            run.Stop();
            Assert.Contains("Stoping Agent", run.Read("XIOCP.log"));
            Assert.True(AgentRun.WaitFor(() => !run.Running("Xplorer.exe").Any()));
        }

        [Fact]
        public void ExitedFeedIsStartedAgainUnlessItsExitCodeIs99()
        {
            using (var run = new AgentRun(Cfg))
            {
                run.Start("1");
                // Each start logs one line, so more than two starts means a feed that exited with
                // code 1 was started again.
                Assert.True(AgentRun.WaitFor(() => run.Read("XIOCP.log").Contains("Lanrivo Terminated. ExitCode: 1") && Starts(run) > 2), run.Read("XIOCP.log"));
            }
            using (var run = new AgentRun(Cfg))
            {
                run.Start("99");
                Assert.True(AgentRun.WaitFor(() => run.Read("XIOCP.log").Contains("S1Agent - ExitCode: 99")), run.Read("XIOCP.log"));
                // With code 99 there must be no third start within 6 seconds; WaitFor returning
                // false here is the expected result.
                Assert.False(AgentRun.WaitFor(() => Starts(run) > 2, 6), run.Read("Xplorer.log"));
            }
        }

        /// <summary>
        /// Counts the non-empty lines of Xplorer.log, which is one line per feed start.
        /// </summary>
        static int Starts(AgentRun run) => run.Read("Xplorer.log").Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length;
    }
}
