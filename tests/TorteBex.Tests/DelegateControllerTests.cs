/*
 * Runs DelegateController inside the test process against the real EmailDelegate binary. Each test
 * writes agent_test_config.xml with a port and an enabled flag, then builds a Service, whose
 * controller starts or skips the delegate. Tests observe the result through the process list, the
 * /proc command line and an answer on the port. Dispose stops the controller and kills any
 * EmailDelegate left, because Answering expects exactly one to run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TorteBex.Tests
{
    /// <summary>
    /// DelegateController in the test process, starting the native EmailDelegate of the build
    /// folder from the agent configuration that the test writes.
    /// </summary>
    public class DelegateControllerTests : IDisposable
    {
        /// <summary>
        /// Exposes the protected OnStop so tests and Dispose can stop the controller.
        /// </summary>
        private class Service : DelegateController.DelegateController
        {
            public void StopService()
            {
                OnStop();
            }
        }

        private Service service;

        private static void WriteAgentConfiguration(int inPort, string inEnabled = "true")
        {
            string command = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test's base directory to the first folder that holds
            // build/EmailDelegate; that full path becomes the command the controller runs.
            while (!File.Exists(Path.Combine(command, "build", "EmailDelegate")))
            {
                command = Path.GetDirectoryName(command.TrimEnd(Path.DirectorySeparatorChar));
            }
            // The prefixes are joined to host and port on the delegate's command line, which is
            // how the first test finds -PORT=18050 there.
            string[,] props = { { "EmailDelegateHostName", "127.0.0.1" }, { "EmailDelegateHostNamePrefix", "-HOST=" }, { "EmailDelegatePort", inPort.ToString() },
                                { "EmailDelegatePortPrefix", "-PORT=" }, { "EmailDelegateCommand", Path.Combine(command, "build", "EmailDelegate") },
                                { "EmailDelegateParameters", "" }, { "EmailDelegateEnabled", inEnabled } };
            string xml = "<tortebex_agentd_config><GeneralProperties>";
            for (int i = 0; i < props.GetLength(0); i++)
            {
                xml += "<prop><key>" + props[i, 0] + "</key><value>" + props[i, 1] + "</value></prop>";
            }
            // Written in place, as a user's editor saves it.
            using (FileStream file = new FileStream("agent_test_config.xml", FileMode.OpenOrCreate))
            {
                // OpenOrCreate keeps the old bytes, so the file is cut to zero first; otherwise a
                // shorter configuration would leave the tail of a longer one behind.
                file.SetLength(0);
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xml + "</GeneralProperties></tortebex_agentd_config>");
                file.Write(bytes, 0, bytes.Length);
            }
        }

        private static Process[] EmailDelegates()
        {
            return Process.GetProcessesByName("EmailDelegate");
        }

        /// <summary>
        /// The running EmailDelegate once it answers on the port.
        /// </summary>
        private static Process Answering(int inPort)
        {
            TestClient.SendUntil(inPort, "", a => true, 30);
            // Single fails the test when no EmailDelegate or more than one is running.
            return EmailDelegates().Single();
        }

        private void Start(int inPort, string inEnabled = "true")
        {
            WriteAgentConfiguration(inPort, inEnabled);
            service = new Service();
        }

        [Fact]
        public void WatchdogStartsEmailDelegateWithTheAgentConfiguration()
        {
            // Every test uses its own port, apart from the 18048 and 18049 of EmailDelegateTests,
            // so the answer comes from this test's delegate.
            Start(18050);
            // /proc/<id>/cmdline separates arguments with NUL characters, which become spaces
            // before the search; this check needs Linux.
            Assert.Contains("-PORT=18050", File.ReadAllText("/proc/" + Answering(18050).Id + "/cmdline").Replace('\0', ' '));
        }

        [Fact]
        public void ADisabledEmailDelegateIsNotStarted()
        {
            Start(18054, "false");
            // Three seconds gives the controller time to start a process; none may appear.
            Thread.Sleep(3000);
            Assert.Empty(EmailDelegates());
        }

        [Fact]
        public void AChangedAgentConfigurationRestartsEmailDelegate()
        {
            Start(18051);
            Process first = Answering(18051);
            Thread.Sleep(1000);

            // Rewriting the same file in place is the change the controller has to notice.
            WriteAgentConfiguration(18052);

            // The old process must exit within ten seconds, and a different process must answer on
            // the new port.
            Assert.True(first.WaitForExit(10000));
            Assert.NotEqual(first.Id, Answering(18052).Id);
        }

        [Fact]
        public void StopKillsEmailDelegate()
        {
            Start(18053);
            Process running = Answering(18053);

            service.StopService();

            Assert.True(running.WaitForExit(5000));
        }

        public void Dispose()
        {
            // The controller is stopped first, then any EmailDelegate still running is killed, so
            // the next test's Single sees only its own.
            service.StopService();
            foreach (Process p in EmailDelegates())
            {
                p.Kill();
                p.WaitForExit();
            }
        }
    }
}
