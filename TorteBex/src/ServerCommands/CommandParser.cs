using System;
using System.Collections;

namespace TorteBex.ServerCommands
{
    /// <summary>
    /// Splits a command such as email_roundtrip("probe@example.com","Probe",1) into an ArrayList of
    /// its name and then its arguments. The text splits as Results.BuildIncomingTestRequests splits
    /// it, on the unit separator, ',', '(' and ')', every piece in its place with the quotes dropped,
    /// so "" is an empty argument; a REGEX[...] filter is kept whole.
    /// </summary>
    public static class CommandParser
    {
        private static readonly char[] Separators = { '\x001F', ',', '(', ')' };
        private const string RegexStart = "REGEX[";

        /// <summary>
        /// [1] the recipients, [2] the subject, [3] the number of attachments.
        /// </summary>
        public static ArrayList ParseCommand_email_roundtrip(string inCommand)
        {
            return ParseCommand(inCommand);
        }

        /// <summary>
        /// [1] the folder.
        /// </summary>
        public static ArrayList ParseCommand_email_folder_message_count(string inCommand)
        {
            return ParseCommand(inCommand);
        }

        /// <summary>
        /// [1] the folder, [2] the subject filter, plain text or REGEX[...].
        /// </summary>
        public static ArrayList ParseCommand_email_custom_subject_filter(string inCommand)
        {
            return ParseCommand(inCommand);
        }

        private static ArrayList ParseCommand(string inCommand)
        {
            ArrayList parsed = new ArrayList();
            int regexStart = inCommand.IndexOf(RegexStart);

            if (regexStart >= 0)
            {
                // From "REGEX[" through the last ']', as BuildIncomingTestRequests takes it.
                int regexEnd = inCommand.LastIndexOf("]");
                AddItems(parsed, inCommand.Substring(0, regexStart));
                // The cut leaves the filter's quotes behind, one piece before it and one after it.
                DropQuoteFragment(parsed, parsed.Count - 1);
                parsed.Add(inCommand.Substring(regexStart, regexEnd - regexStart + 1));
                int afterFilter = parsed.Count;
                AddItems(parsed, inCommand.Substring(regexEnd + 1));
                DropQuoteFragment(parsed, afterFilter);
            }
            else
            {
                AddItems(parsed, inCommand);
            }

            return parsed;
        }

        private static void AddItems(ArrayList inParsed, string inText)
        {
            foreach (string item in inText.Split(Separators))
            {
                inParsed.Add(item.Replace("\"", "").Trim());
            }
        }

        private static void DropQuoteFragment(ArrayList inParsed, int inIndex)
        {
            if (inParsed[inIndex].ToString().Length == 0)
            {
                inParsed.RemoveAt(inIndex);
            }
        }
    }
}
