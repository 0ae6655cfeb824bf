/*
 * Declares a plain struct bundling a command, recipient list, subject, attachments and message
 * count, plus two enums naming the parameters of folder and message operations.
 */
using System;
using System.Collections;

//Redemption Namespace
using Redemption;

using TorteBex.SocketServer;
using TorteBex.Logging;

using TorteBex.Data.Request;

namespace TorteBex.EmailDelegate
{
    public struct NewMessageParameters
    {
        public String Command;
        /// <summary>
        /// Untyped list, so each element comes back as object and needs a cast.
        /// </summary>
        public ArrayList RecipientList;
        public String Subject;
        public String Attachments;
        /// <summary>
        /// Held as text, so callers must parse it before using it as a number.
        /// </summary>
        public String NumberOfMessages;
    }

    public enum OUTLOOK_TOOL_FOLDER_PARAMETER
    {
        COMMAND,
        FOLDER,
        SUBJECT_FILTER
    }

    public enum OUTLOOK_TOOL_MESSAGE_PARAMETER
    {
        COMMAND,
        RECIPIENT_LIST,
        SUBJECT,
        MESSAGE_ID,
        ATTACHMENTS
    }
}
