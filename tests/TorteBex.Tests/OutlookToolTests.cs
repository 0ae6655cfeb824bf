/*
 * Calls OutlookTool_RDO directly on the shared TestMailStore. It covers the hop count taken from
 * transport headers, subject matching with a REGEX[...] filter, the error text of a failed send,
 * and housekeeping of aged messages. The tool is built with the id {HOUSEKEEPING}, and only
 * messages whose subject carries that id are purged.
 */
using System;
using System.IO;
using TorteBex.OutlookTool;
using Xunit;

namespace TorteBex.Tests
{
    public class OutlookToolTests
    {
        private const string Id = "{HOUSEKEEPING}";
        private readonly OutlookTool_RDO tool = new OutlookTool_RDO(Id, 0, 60, 60, "File", 1);

        [Fact]
        public void HopCountFollowsTheReceivedHeaders()
        {
            // The count is one more than the number of Received: from headers, as splitting on
            // them gives one more piece: one header gives 2, three give 4.
            Assert.Equal("2", tool.GetTransportMessageHeaderText("Received: from a by b\r\n", "Received: from"));
            Assert.Equal("4", tool.GetTransportMessageHeaderText("Received: from a by b\r\nReceived: from b by c\r\nReceived: from c by d\r\n", "Received: from"));
        }

        [Fact]
        public void RegexFilterMatchesTheSubjectAndABadPatternMatchesNothing()
        {
            // The pattern inside REGEX[...] is anchored by ^, so RE: Order 17 fails, and a pattern
            // that does not compile matches nothing instead of throwing.
            Assert.True(tool.DoesSubjectMatchRegex("Order 17", "REGEX[^Order [0-9]+]"));
            Assert.False(tool.DoesSubjectMatchRegex("RE: Order 17", "REGEX[^Order [0-9]+]"));
            Assert.False(tool.DoesSubjectMatchRegex("Order 17", "REGEX[(]"));
        }

        [Fact]
        public void ASendThatFailsIsReportedAsAnError()
        {
            // The attachment file does not exist, so adding it fails and the tool answers with
            // text starting Error in.
            Assert.StartsWith("Error in", tool.SendReceiveMessages("probe@example.com", "Probe", "TestID:X", 1, "no-such-attachment.txt"));
        }

        [Fact]
        public void HousekeepingPurgesOldTestMessagesAndKeepsTheRest()
        {
            // Two hours old by ReceivedTime; new-test.eml has none, so its time is the file's
            // write time, which is now.
            string old = "ReceivedTime: " + DateTime.Now.AddHours(-2).ToString("o") + "\nTo: me@example.com\n\nBody";
            TestClient.PutMessage("Sent Items", "old-test.eml", "Subject: Probe - " + Id + "\n" + old);
            // Old, but its subject lacks the id, so it must stay.
            TestClient.PutMessage("Sent Items", "old-other.eml", "Subject: Other\n" + old);
            TestClient.PutMessage("Sent Items", "new-test.eml", "Subject: Probe - " + Id + "\nTo: me@example.com\n\nBody");
            TestClient.PutMessage("Deleted Items", "old-deleted.eml", "Subject: Probe - " + Id + "\n" + old);
            // Named to come before the replies that the EmailDelegate of the other tests may
            // deliver into the same Inbox meanwhile.
            TestClient.PutMessage("Inbox", "0-old-reply.eml", "Subject: RE: Probe - " + Id + "\n" + old);
            TestClient.PutMessage("Inbox", "0-old-reply2.eml", "Subject: RE: Probe - " + Id + "\n" + old);

            // The first check opens the mail session and soft-deletes the aged Inbox messages; the
            // second purges Sent Items and Deleted Items.
            tool.PeriodicCheck_Elapsed(null);
            Assert.False(File.Exists(Path.Combine("TestMailStore", "Inbox", "0-old-reply.eml")));
            Assert.False(File.Exists(Path.Combine("TestMailStore", "Inbox", "0-old-reply2.eml")));
            Assert.True(File.Exists(Path.Combine("TestMailStore", "Deleted Items", "0-old-reply.eml")));
            tool.PeriodicCheck_Elapsed(null);

            Assert.False(File.Exists(Path.Combine("TestMailStore", "Sent Items", "old-test.eml")));
            Assert.False(File.Exists(Path.Combine("TestMailStore", "Deleted Items", "old-deleted.eml")));
            Assert.False(File.Exists(Path.Combine("TestMailStore", "Deleted Items", "0-old-reply.eml")));
            Assert.True(File.Exists(Path.Combine("TestMailStore", "Sent Items", "old-other.eml")));
            Assert.True(File.Exists(Path.Combine("TestMailStore", "Sent Items", "new-test.eml")));
        }
    }
}
