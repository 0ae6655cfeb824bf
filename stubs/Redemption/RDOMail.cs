// Stand-in for Outlook Redemption's RDOMail and its recipients, attachments and fields: one message
// of the disk store (see RDOSession.cs). A message file holds "Name: value" lines (Subject, To,
// CreationTime, ReceivedTime, Unread, FlagIcon, FlagStatus, BodyFormat, Message-ID, Attachment),
// any other header lines as the transport headers (such as "Received: from ..."), an empty line
// and the body. A file dropped in with only some of them is read too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Redemption
{
    public class RDOMail
    {
        private readonly RDOSession session;
        private string folderPath;
        private bool unread = true;
        private int flagIcon;
        private int flagStatus;

        internal string FilePath;
        internal string MessageId = "";
        internal string TransportHeaders = "";

        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public int BodyFormat { get; set; }
        public RDORecipients Recipients { get; } = new RDORecipients();
        public RDOAttachments Attachments { get; } = new RDOAttachments();
        public DateTime CreationTime { get; private set; }
        public DateTime ReceivedTime { get; private set; }

        internal RDOMail(RDOSession inSession, string inFolderPath)
        {
            session = inSession;
            folderPath = inFolderPath;
        }

        internal bool Unread
        {
            get { return unread; }
        }

        /// <summary>
        /// The size of the whole message, headers, body and attachments, in bytes.
        /// </summary>
        public int Size
        {
            get { return Encoding.UTF8.GetByteCount(ToText()); }
        }

        /// <summary>
        /// MAPI properties by tag: PR_TRANSPORT_MESSAGE_HEADERS and PR_INTERNET_MESSAGE_ID.
        /// </summary>
        public RDOFields Fields
        {
            get { return new RDOFields(this); }
        }

        public int FlagIcon
        {
            get { return flagIcon; }
            set { flagIcon = value; Store(); }
        }

        public int FlagStatus
        {
            get { return flagStatus; }
            set { flagStatus = value; Store(); }
        }

        /// <summary>
        /// The argument is ignored in this stub; in Redemption, true suppresses the read receipt
        /// that marking the message read could otherwise send.
        /// </summary>
        public void MarkRead(bool inSuppressReceipt)
        {
            unread = false;
            Store();
        }

        /// <summary>
        /// Stores the message in its folder; the first save stamps its creation time and message
        /// id.
        /// </summary>
        public void Save()
        {
            if (FilePath == null)
            {
                CreationTime = DateTime.Now;
                if (ReceivedTime == DateTime.MinValue)
                {
                    ReceivedTime = CreationTime;
                }
                MessageId = "<" + Guid.NewGuid().ToString("N") + "@" + Environment.MachineName + ">";
                FilePath = Path.Combine(folderPath, DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".eml");
            }
            Store();
        }

        /// <summary>
        /// Moves the message into Sent Items and hands it to the transport.
        /// </summary>
        public void Send()
        {
            ReceivedTime = DateTime.Now;
            unread = false;
            Save();
            MoveTo(session.DefaultFolderPath(rdoDefaultFolders.olFolderSentMail));
            session.Transmit(Subject, Body, Recipients.Addresses.ToArray());
        }

        /// <summary>
        /// A soft delete moves the message into Deleted Items; a hard one, or any delete there,
        /// removes it.
        /// </summary>
        public void Delete(rdoDeleteOptions inOption)
        {
            string deletedItems = session.DefaultFolderPath(rdoDefaultFolders.olFolderDeletedItems);
            if (inOption == rdoDeleteOptions.olSoftDelete && Path.GetFullPath(folderPath) != Path.GetFullPath(deletedItems))
            {
                MoveTo(deletedItems);
            }
            else if (FilePath != null)
            {
                File.Delete(FilePath);
                FilePath = null;
            }
        }

        private void MoveTo(string inFolderPath)
        {
            string target = Path.Combine(inFolderPath, Path.GetFileName(FilePath));
            File.Move(FilePath, target);
            folderPath = inFolderPath;
            FilePath = target;
        }

        /// <summary>
        /// Writes a stored message anew; the file is swapped in whole in one step, so a reader finds
        /// the old or the new file, never half of one or none, and overlapping stores both succeed.
        /// </summary>
        private void Store()
        {
            if (FilePath != null)
            {
                string temp = Path.Combine(folderPath, "." + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(temp, ToText(), new UTF8Encoding(false));
                if (File.Exists(FilePath))
                {
                    File.Replace(temp, FilePath, null);
                }
                else
                {
                    File.Move(temp, FilePath);
                }
            }
        }

        private string ToText()
        {
            StringBuilder text = new StringBuilder();
            text.Append("Subject: ").Append(Subject).Append("\r\n");
            text.Append("To: ").Append(string.Join(";", Recipients.Addresses)).Append("\r\n");
            text.Append("CreationTime: ").Append(CreationTime.ToString("o")).Append("\r\n");
            text.Append("ReceivedTime: ").Append(ReceivedTime.ToString("o")).Append("\r\n");
            text.Append("Unread: ").Append(unread).Append("\r\n");
            text.Append("FlagIcon: ").Append(flagIcon).Append("\r\n");
            text.Append("FlagStatus: ").Append(flagStatus).Append("\r\n");
            text.Append("BodyFormat: ").Append(BodyFormat).Append("\r\n");
            text.Append("Message-ID: ").Append(MessageId).Append("\r\n");
            foreach (RDOAttachment attachment in Attachments.Items)
            {
                text.Append("Attachment: ").Append(attachment.Name).Append(";").Append(Convert.ToBase64String(attachment.Content)).Append("\r\n");
            }
            text.Append(TransportHeaders);
            text.Append("\r\n").Append(Body);
            return text.ToString();
        }

        internal static RDOMail Load(RDOSession inSession, string inFilePath)
        {
            RDOMail mail = new RDOMail(inSession, Path.GetDirectoryName(inFilePath));
            mail.FilePath = inFilePath;
            mail.CreationTime = mail.ReceivedTime = File.GetLastWriteTime(inFilePath);

            string text = File.ReadAllText(inFilePath, Encoding.UTF8).Replace("\r\n", "\n");
            int headerEnd = text.IndexOf("\n\n");
            string header = headerEnd < 0 ? text : text.Substring(0, headerEnd);
            mail.Body = headerEnd < 0 ? "" : text.Substring(headerEnd + 2).Replace("\n", "\r\n");

            StringBuilder transportHeaders = new StringBuilder();
            foreach (string line in header.Split('\n'))
            {
                int colon = line.IndexOf(':');
                string name = colon < 0 ? "" : line.Substring(0, colon);
                string value = colon < 0 ? "" : line.Substring(colon + 1).Trim();
                DateTime time;
                switch (name)
                {
                    case "Subject": mail.Subject = value; break;
                    case "To":
                        foreach (string address in value.Split(';').Where(a => a.Trim().Length > 0))
                        {
                            mail.Recipients.Add(address.Trim());
                        }
                        break;
                    case "CreationTime":
                        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)) mail.CreationTime = time;
                        break;
                    case "ReceivedTime":
                        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)) mail.ReceivedTime = time;
                        break;
                    case "Unread": mail.unread = !value.Equals("false", StringComparison.OrdinalIgnoreCase); break;
                    case "FlagIcon": int.TryParse(value, out mail.flagIcon); break;
                    case "FlagStatus": int.TryParse(value, out mail.flagStatus); break;
                    case "BodyFormat": mail.BodyFormat = int.Parse(value); break;
                    case "Message-ID": mail.MessageId = value; break;
                    case "Attachment":
                        int split = value.LastIndexOf(';');
                        mail.Attachments.Add(value.Substring(0, split), Convert.FromBase64String(value.Substring(split + 1)));
                        break;
                    default:
                        if (line.Length > 0) transportHeaders.Append(line).Append("\r\n");
                        break;
                }
            }
            mail.TransportHeaders = transportHeaders.ToString();
            return mail;
        }
    }

    public class RDORecipient
    {
        internal string Address;
    }

    public class RDORecipients : IEnumerable
    {
        private readonly List<RDORecipient> recipients = new List<RDORecipient>();

        internal IEnumerable<string> Addresses
        {
            get { return recipients.Select(r => r.Address); }
        }

        public RDORecipient Add(string inAddress)
        {
            RDORecipient recipient = new RDORecipient { Address = inAddress };
            recipients.Add(recipient);
            return recipient;
        }

        /// <summary>
        /// Every address resolves: the transport answers for any of them.
        /// </summary>
        public bool ResolveAll()
        {
            // Always true in this stub, with no lookup; Redemption resolves each recipient against
            // the address books and returns false when any stays unresolved.
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            return recipients.GetEnumerator();
        }
    }

    public class RDOAttachment
    {
        internal string Name;
        internal byte[] Content;

        public int Size
        {
            get { return Content.Length; }
        }
    }

    public class RDOAttachments
    {
        internal readonly List<RDOAttachment> Items = new List<RDOAttachment>();

        /// <summary>
        /// Attaches a copy of the file at inSource.
        /// </summary>
        public RDOAttachment Add(string inSource, rdoAttachType inType, int inPosition, string inDisplayName)
        {
            // inType and inPosition are ignored here, and the file's bytes are always copied in;
            // Redemption honours the attachment type, such as a link by reference, and the
            // position.
            return Add(inDisplayName, File.ReadAllBytes(inSource));
        }

        internal RDOAttachment Add(string inName, byte[] inContent)
        {
            RDOAttachment attachment = new RDOAttachment { Name = inName, Content = inContent };
            Items.Add(attachment);
            return attachment;
        }

        /// <summary>
        /// 1-based, as in MAPI.
        /// </summary>
        public RDOAttachment this[int inIndex]
        {
            get { return Items[inIndex - 1]; }
        }
    }

    public class RDOFields
    {
        private readonly RDOMail mail;

        internal RDOFields(RDOMail inMail)
        {
            mail = inMail;
        }

        public object this[int inPropertyTag]
        {
            get
            {
                // Only these two tags give a value in this stub, and any other tag gives null,
                // whereas Redemption reads any MAPI property the message holds.
                switch (inPropertyTag)
                {
                    case 0x007D001F: return mail.TransportHeaders;
                    case 0x1035001E: return mail.MessageId;
                    default: return null;
                }
            }
        }
    }
}
