/*
 * Checks that CommandParser splits a command into its name and its arguments without quotes, and
 * pads a missing argument with an empty string. It appends the label and maximum age that follow
 * \x1F. It also keeps a REGEX filter containing parentheses, a bar and the comma of {2,} as one
 * argument.
 */
using TorteBex.ServerCommands;
using Xunit;

namespace TorteBex.Tests
{
    public class CommandParserTests
    {
        [Fact]
        public void SplitsNameAndArgumentsAndDropsQuotes()
        {
            // The round-trip command has no \x1F part, and its list ends with one empty field
            // after the three arguments.
            Assert.Equal(new object[] { "email_roundtrip", "a@example.com;b@example.com", "Probe one", "2", "" },
                         CommandParser.ParseCommand_email_roundtrip("email_roundtrip(\"a@example.com;b@example.com\",\"Probe one\",2)").ToArray());
            Assert.Equal(new object[] { "email_folder_message_count", "Inbox", "", "label", "60" },
                         CommandParser.ParseCommand_email_folder_message_count("email_folder_message_count(\"Inbox\")\x001Flabel\x001F60").ToArray());
        }

        [Fact]
        public void KeepsARegexFilterWhole()
        {
            Assert.Equal(new object[] { "email_custom_subject_filter", "Inbox", "REGEX[^(Order|Invoice) [0-9]{2,}]", "", "label", "60" },
                         CommandParser.ParseCommand_email_custom_subject_filter("email_custom_subject_filter(\"Inbox\",\"REGEX[^(Order|Invoice) [0-9]{2,}]\")\x001Flabel\x001F60").ToArray());
        }
    }
}
