/*
 * Drives the shared Results instance with request batches and step reports, with no socket
 * involved. The constructor empties the active requests and the results, since Results.Instance is
 * shared by every test. Receive builds the incoming requests, then updates the active test and
 * attribute requests, in that order. Report passes a round-trip step's values under item ids 201
 * to 204, with 0 for the last, plus the key part 1000 and the completed time. Results are held
 * under the test id and that part, such as CT:1000.
 */
using TorteBex.Data;
using TorteBex.Data.Request;
using TorteBex.Data.Response;
using Xunit;

namespace TorteBex.Tests
{
    public class ResultsTests
    {
        private const string Step = "email_roundtrip(\"probe@example.com\",\"Probe\",1)";
        private static readonly string Count = "email_folder_message_count(\"Inbox\")" + TestClient.US + "count" + TestClient.US + "60";

        public ResultsTests()
        {
            Results.Instance.ActiveTestRequests = null;
            Results.Instance.ActiveAttributeRequests = null;
            Results.Instance.CurrentTestResults = new SerializableDictionary<string, EmailTestResponse>();
            Results.Instance.CurrentAttributeResults.Clear();
        }

        private static void Receive(string inBatch)
        {
            Results.BuildIncomingTestRequests(inBatch);
            Results.UpdateActiveTestRequests();
            Results.UpdateActiveAttributeRequests();
        }

        private static void Report(string inTestId, string inStep, string inTime, string inSize, string inHops, double inCompleted)
        {
            Results.UpdateEmailRoundTrip(inTestId, "S" + inStep, inStep, "201", inTime, "202", inSize, "203", inHops, "204", "0", "1000", inCompleted);
        }

        [Fact]
        public void ARepeatedBatchKeepsStateAndAMissingCommandIsSwept()
        {
            string test = TestClient.TestRequest("MS", 30, Step);
            Receive(test + TestClient.RS + Count);
            // Sets states by hand to see whether a repeated batch resets them.
            EmailTestRequest active = Results.Instance.ActiveTestRequests["MS"];
            active.EmailTest[0].State = STATE.IN_PROCESS;
            Results.Instance.ActiveAttributeRequests[Count].State = EmailAttributeRequest.STATE.COMPLETE;

            Receive(test + TestClient.RS + Count);
            // The same request object is kept, not rebuilt, and its state survives.
            Assert.Same(active, Results.Instance.ActiveTestRequests["MS"]);
            Assert.Equal(STATE.IN_PROCESS, active.EmailTest[0].State);
            Assert.Equal("email_folder_message_count", Results.Instance.ActiveAttributeRequests[Count].Command);
            Assert.Equal(EmailAttributeRequest.STATE.COMPLETE, Results.Instance.ActiveAttributeRequests[Count].State);

            // A batch without MS or the count command drops both.
            Receive(TestClient.TestRequest("OTHER", 30, Step));
            Assert.False(Results.Instance.ActiveTestRequests.ContainsKey("MS"));
            Assert.Empty(Results.Instance.ActiveAttributeRequests);
        }

        [Fact]
        public void ATestCompletesWithTotalsOnceEveryStepReportedAndTheFirstReportWins()
        {
            Receive(TestClient.TestRequest("CT", 30, Step, Step));

            // One of two steps is reported, so the test has no completed time yet.
            Report("CT", "1", "1.5", "100", "3", 1001.2);
            Assert.Null(Results.Instance.CurrentTestResults["CT:1000"].completedTime);
            // A second report for step 1 is ignored, so the totals keep 1.5, 100 and 3.
            Report("CT", "1", "9", "999", "7", 1002.0);
            Report("CT", "2", "2.5", "50", "3", 1003.4);

            EmailTestResponse result = Results.Instance.CurrentTestResults["CT:1000"];
            // The last report's 1003.4 comes out as 1004; the totals are 1.5 + 2.5 = 4, 100 + 50 =
            // 150 and 3 + 3 = 6.
            Assert.Equal("1004", result.completedTime);
            Assert.Equal(new[] { "4", "150", "6", "0" }, System.Array.ConvertAll(result.EmailTest[0].EmailTestItem, i => i.value));
        }

        [Fact]
        public void StepsSharingAStepIdAreToldApartByTheirNumber()
        {
            // Decodes the request XML from the first field, renames step S2 to S1, then encodes it
            // again with the fields 30 and SN.
            string xml = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(TestClient.TestRequest("SN", 30, Step, Step).Split(TestClient.US)[0]));
            Receive(Text.Encoding.base64Encode(xml.Replace("stepId=\"S2\"", "stepId=\"S1\"")) + TestClient.US + "30" + TestClient.US + "SN");

            Results.UpdateEmailRoundTrip("SN", "S1", "1", "201", "1", "202", "10", "203", "2", "204", "0", "1000", 1001);
            Results.UpdateEmailRoundTrip("SN", "S1", "2", "201", "1", "202", "10", "203", "2", "204", "0", "1000", 1002);

            // Both reports count, told apart by step numbers 1 and 2, so the test completes at
            // 1002.
            Assert.Equal("1002", Results.Instance.CurrentTestResults["SN:1000"].completedTime);
        }

        [Fact]
        public void SerializeResultsSendsOnlyCompletedResultsOnce()
        {
            Receive(TestClient.TestRequest("SR", 30, Step, Step) + TestClient.RS + Count);
            Report("SR", "1", "1", "10", "2", 1001);
            Results.UpdateEmailFolderMessageCount(Count, "5", "1001");
            // Only the count result goes out, because the test has reported one of its two steps.
            Assert.Equal("email_folder_message_count(\"Inbox\")\x001Fcount\x001F5\x001E", Results.SerializeResults());

            Report("SR", "2", "1", "10", "2", 1002);
            string answer = Results.SerializeResults();
            // The record starts with the original command in base64, then the test id and the
            // response.
            Assert.StartsWith(Text.Encoding.base64Encode(Results.Instance.ActiveTestRequests["SR"].OriginalCommand) + "\x001FSR\x001F<EmailTestResponse completedTime=\"1002\">", answer);
            // A result that was already sent is not sent again.
            Assert.Equal("", Results.SerializeResults());
        }

        [Fact]
        public void SerializeResultsDropsAllWhenMoreThanOneIsHeld()
        {
            Receive(TestClient.TestRequest("MR", 30, Step));
            // The same test, reported under key parts 1000 and 2000, holds two results.
            Results.UpdateEmailRoundTrip("MR", "S1", "1", "201", "1", "202", "10", "203", "2", "204", "0", "1000", 1001);
            Results.UpdateEmailRoundTrip("MR", "S1", "1", "201", "1", "202", "10", "203", "2", "204", "0", "2000", 2001);

            // With more than one result held, nothing is sent and all results are dropped.
            Assert.Equal("", Results.SerializeResults());
            Assert.Empty(Results.Instance.CurrentTestResults);
        }
    }
}
