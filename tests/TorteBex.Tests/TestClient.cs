/*
 * Drives a server under test from the monitoring side, over loopback TCP and a file-based message
 * store. Send opens one connection per command, writes it, half-closes and reads until the server
 * closes. SendUntil repeats Send to wait for the server to start listening or reach a state.
 * TestRequest builds a payload to pass as a command, and PutMessage seeds the TestMailStore
 * folders. The assembly attribute turns off parallel test runs.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorteBex.Tests
{
    /// <summary>
    /// A monitoring server's side of the wire: one command a connection.
    /// </summary>
    public static class TestClient
    {
        public const char US = '\x001F';
        public const char RS = '\x001E';

        public static string Send(int inPort, string inCommand)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", inPort))
            {
                NetworkStream stream = client.GetStream();
                byte[] command = Encoding.UTF8.GetBytes(inCommand);
                stream.Write(command, 0, command.Length);
                // Half-closing the send side gives the server end-of-stream, marking the command
                // complete; ReadToEnd then returns once the server closes its side.
                client.Client.Shutdown(SocketShutdown.Send);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        /// <summary>
        /// Sends the command every half second until an answer meets the condition.
        /// </summary>
        public static string SendUntil(int inPort, string inCommand, Func<string, bool> inCondition, int inSeconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(inSeconds);
            string answer = "";
            // With the default 20 seconds and 500 ms sleeps, there are at most about 40 attempts,
            // fewer when each Send takes time.
            while (DateTime.Now < end)
            {
                try
                {
                    answer = Send(inPort, inCommand);
                    if (inCondition(answer))
                    {
                        return answer;
                    }
                }
                catch (SocketException)
                {
                    // Not listening yet.
                }
                Thread.Sleep(500);
            }
            // answer holds the last reply received, or stays empty if no connection ever
            // succeeded.
            throw new TimeoutException("No answer met the condition; the last was: " + answer);
        }

        /// <summary>
        /// A round-trip test request, base64(XML) US timeout US name, with a step for each command.
        /// </summary>
        public static string TestRequest(string inTestId, int inDelay, params string[] inStepCommands)
        {
            // The test id and step commands are inserted as-is, without XML escaping.
            StringBuilder xml = new StringBuilder("<EmailTestRequest><EmailTest testId=\"" + inTestId + "\" delay=\"" + inDelay + "\">"
                + "<EmailTestItem testItemId=\"101\"/><EmailTestItem testItemId=\"102\"/><EmailTestItem testItemId=\"103\"/><EmailTestItem testItemId=\"104\"/></EmailTest>");
            // Steps are numbered from 1, so two commands give stepIds S1 and S2 with stepNum 1 and
            // 2.
            for (int i = 1; i <= inStepCommands.Length; i++)
            {
                xml.Append("<EmailStep stepId=\"S" + i + "\" stepNum=\"" + i + "\" timeout=\"30\"><Command>" + inStepCommands[i - 1] + "</Command>"
                    + "<EmailStepItem stepItemId=\"201\"/><EmailStepItem stepItemId=\"202\"/><EmailStepItem stepItemId=\"203\"/><EmailStepItem stepItemId=\"204\"/></EmailStep>");
            }
            xml.Append("</EmailTestRequest>");
            // For example, TestRequest("T1", 5, "a") returns the base64 text, then US, "30", US
            // and "T1".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml.ToString())) + US + "30" + US + inTestId;
        }

        /// <summary>
        /// Writes a message file into a folder of the test store.
        /// </summary>
        public static void PutMessage(string inFolder, string inName, string inText)
        {
            // The path is relative to the working directory; an existing folder is reused and an
            // existing file is overwritten.
            string folder = Path.Combine("TestMailStore", inFolder);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, inName), inText);
        }
    }
}
