using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using TorteBex.SocketServer;
using Xunit;

namespace TorteBex.Tests
{
    /// <summary>
    /// One EmailDelegate, started as Start() joins it, on an empty store.
    /// </summary>
    public class EmailDelegateFixture
    {
        public const int Port = 18048;

        public EmailDelegateFixture()
        {
            // Deleting the store before the delegate starts means every test begins from an empty
            // store.
            if (Directory.Exists("TestMailStore"))
            {
                Directory.Delete("TestMailStore", true);
            }
            EmailDelegate.EmailDelegate app = new EmailDelegate.EmailDelegate();
            app.Host = new ServerParams { ipAddress = IPAddress.Loopback, port = Port };
            app.Start();
        }
    }

    public class EmailDelegateTests : IClassFixture<EmailDelegateFixture>
    {
        private const int Port = EmailDelegateFixture.Port;

        [Fact]
        public void RoundTripTestIsReportedAfterEachRun()
        {
            string request = TestClient.TestRequest("RT", 3, "email_roundtrip(\"probe@example.com\",\"Probe\",1)");
            // A result record has the test id between unit separators, followed by the response
            // XML.
            Func<string, bool> hasResult = a => a.Contains("\x001FRT\x001F<EmailTestResponse");

            // Sending the same request twice gives two runs, each reported on its own.
            XElement first = Response(TestClient.SendUntil(Port, request, hasResult));
            XElement second = Response(TestClient.SendUntil(Port, request, hasResult));

            // The items are, in order, the totals of time, size, hop count and a fourth item,
            // which is 0 here; ResultsTests shows them summed over the steps.
            string[] totals = first.Element("EmailTest").Elements("EmailTestItem").Select(e => e.Value).ToArray();
            Assert.True(double.Parse(totals[0]) >= 0);
            Assert.True(int.Parse(totals[1]) > 0);
            // The stand-in transport writes two "Received: from" lines, which split into three.
            Assert.Equal("3", totals[2]);
            Assert.Equal("0", totals[3]);
            // The second run's completedTime is later, so it is a fresh result, not the first one
            // sent again.
            Assert.True(long.Parse(second.Attribute("completedTime").Value) > long.Parse(first.Attribute("completedTime").Value));
            // Send moved the probe into the store's Sent Items.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine("TestMailStore", "Sent Items")));
        }

        [Fact]
        public void ARoundTripResultLeftUncollectedForSeveralDelaysIsCarriedWhenCollected()
        {
            // The answer is ignored, leaving the result uncollected.
            TestClient.SendUntil(Port, TestClient.TestRequest("UC", 2, "email_roundtrip(\"probe@example.com\",\"Uncollected\",1)"), a => true);
            Thread.Sleep(7000);

            // An empty batch, seven seconds later, still collects the pending result.
            Assert.Contains("\x001FUC\x001F<EmailTestResponse", TestClient.Send(Port, ""));
        }

        [Fact]
        public void FolderCountIsTheNumberOfMessagesInTheFolderEachCycle()
        {
            for (int i = 0; i < 3; i++)
            {
                // Each file holds only a Subject and a body; the store reads the missing headers
                // with defaults.
                TestClient.PutMessage("Counted", "m" + i + ".eml", "Subject: Message " + i + "\n\nBody");
            }
            // The command is followed by the label and the maximum age, 1.
            string command = "email_folder_message_count(\"Counted\")" + TestClient.US + "counted" + TestClient.US + "1";

            // The answer record is the label, the count and the record separator; three files give
            // 3.
            TestClient.SendUntil(Port, command, a => a.Contains("counted\x001F3\x001E"));
            // A fourth file must show up in a later count.
            TestClient.PutMessage("Counted", "m3.eml", "Subject: Message 3\n\nBody");
            // An empty command only collects the results: the next count comes from the request's
            // timer, AttributeTimeout seconds later, as its maximum age is 1.
            TestClient.SendUntil(Port, "", a => a.Contains("counted\x001F4\x001E"));
        }

        [Fact]
        public void SubjectFilterAnswersTheFirstUnreadMatchAndMarksItRead()
        {
            // Only 2.eml matches Invoice; 1.eml and 3.eml both match the order pattern, but 1.eml
            // is read, so 3.eml is the first unread match.
            TestClient.PutMessage("Filtered", "1.eml", "Subject: Order 17\nReceivedTime: 2026-01-01T10:00:00\nUnread: false\n\nRead order");
            TestClient.PutMessage("Filtered", "2.eml", "Subject: Invoice 3\nReceivedTime: 2026-01-01T11:00:00\n\nPlease pay invoice 3");
            TestClient.PutMessage("Filtered", "3.eml", "Subject: Order 18\nReceivedTime: 2026-01-01T12:00:00\n\nPlease ship order 18");
            string command = "email_custom_subject_filter(\"Filtered\",\"Invoice\")" + TestClient.US + "invoices" + TestClient.US + "60"
                           + TestClient.RS + "email_custom_subject_filter(\"Filtered\",\"REGEX[^Order [0-9]+$]\")" + TestClient.US + "orders" + TestClient.US + "60";

            // Waits until both labels appear; their values are the bodies of the matched messages.
            string answer = TestClient.SendUntil(Port, command, a => a.Contains("invoices\x001F") && a.Contains("orders\x001F"));

            Assert.Contains("invoices\x001FPlease pay invoice 3\x001E", answer);
            Assert.Contains("orders\x001FPlease ship order 18\x001E", answer);
            string stored = File.ReadAllText(Path.Combine("TestMailStore", "Filtered", "3.eml"));
            // A bool is written as False; the matched message is stored as read and with FlagIcon
            // 3.
            Assert.Contains("Unread: False", stored);
            Assert.Contains("FlagIcon: 3", stored);
        }

        [Fact]
        public void ShutdownEndsTheMessageLoop()
        {
            EmailDelegate.EmailDelegate app = new EmailDelegate.EmailDelegate();
            // A second instance on Port + 1, so it does not clash with the fixture's instance.
            app.Host = new ServerParams { ipAddress = IPAddress.Loopback, port = Port + 1 };
            ManualResetEvent running = new ManualResetEvent(false);
            // Start and the message loop run on a thread of their own; Idle fires once the loop is
            // running.
            Thread main = new Thread(() => { app.Start(); System.Windows.Forms.Application.Idle += (s, e) => running.Set(); System.Windows.Forms.Application.Run(); });
            main.Start();
            // Sent once the message loop runs, as Main starts it right after Start.
            Assert.True(running.WaitOne(TimeSpan.FromSeconds(10)));

            // The shutdown command must end Application.Run, so that the thread finishes.
            TestClient.SendUntil(Port + 1, "shutdown", a => true);

            Assert.True(main.Join(TimeSpan.FromSeconds(10)));
        }

        private static XElement Response(string inAnswer)
        {
            // Picks the RT record and parses its third field, the response XML.
            string record = inAnswer.Split(TestClient.RS).First(r => r.Contains("\x001FRT\x001F"));
            return XElement.Parse(record.Split(TestClient.US)[2]);
        }
    }
}
