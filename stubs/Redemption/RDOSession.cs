// Stand-in for Outlook Redemption (RDOSession and friends), which needs Outlook's MAPI and a mail
// server that can't run here. Only the members that OutlookTool_RDO calls are here. The mail store
// is a folder on disk, named by the RedemptionStore setting (the real library opens the default
// mail profile instead): each mail folder is a directory and each message one file in it. Sent
// messages go to a stand-in transport, whose recipients answer each with an automatic reply.
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace Redemption
{
    public enum rdoDefaultFolders { olFolderInbox, olFolderOutbox, olFolderSentMail, olFolderDeletedItems }

    public enum rdoBodyFormat { olFormatPlain }

    public enum rdoAttachType { olByValue }

    public enum rdoDeleteOptions { olSoftDelete, olHardDelete }

    /// <summary>
    /// 0 in FlagIcon and FlagStatus means no flag.
    /// </summary>
    public enum rdoFlagIcon { olFlagIconGreen = 3 }

    public enum rdoFlagStatus { olFlagComplete = 1 }

    public delegate void RDOSessionEvents_OnNewMailEventHandler(string EntryID);

    public class RDOSession
    {
        private string storePath;

        public bool LoggedOn { get; private set; }

        /// <summary>
        /// Raised with the message's EntryID (its file name) when a message arrives in the Inbox.
        /// </summary>
        public event RDOSessionEvents_OnNewMailEventHandler OnNewMail;

        /// <summary>
        /// Opens the store named by the RedemptionStore setting, a path relative to the working
        /// folder or a full one, and makes its default folders.
        /// </summary>
        public void Logon()
        {
            string setting = ConfigurationManager.AppSettings.Get("RedemptionStore");
            if (string.IsNullOrEmpty(setting))
            {
                throw new InvalidOperationException("Logon: the RedemptionStore setting names no mail store.");
            }

            storePath = Path.GetFullPath(setting);
            foreach (rdoDefaultFolders folder in Enum.GetValues(typeof(rdoDefaultFolders)))
            {
                Directory.CreateDirectory(DefaultFolderPath(folder));
            }
            LoggedOn = true;
        }

        public void Logoff()
        {
            LoggedOn = false;
        }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders inFolder)
        {
            return new RDOFolder(this, DefaultFolderPath(inFolder));
        }

        /// <summary>
        /// Finds a folder by its path in the store, "\\Store\Inbox\Sub" or "Inbox\Sub".
        /// </summary>
        public RDOFolder GetFolderFromPath(string inPath)
        {
            string[] names = inPath.TrimStart('\\').Split('\\');
            int first = inPath.StartsWith(@"\\") ? 1 : 0;
            string path = storePath;
            for (int i = first; i < names.Length; i++)
            {
                path = Path.Combine(path, names[i]);
            }

            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("GetFolderFromPath: no folder " + inPath);
            }
            return new RDOFolder(this, path);
        }

        internal string DefaultFolderPath(rdoDefaultFolders inFolder)
        {
            switch (inFolder)
            {
                case rdoDefaultFolders.olFolderOutbox:
                    return Path.Combine(storePath, "Outbox");
                case rdoDefaultFolders.olFolderSentMail:
                    return Path.Combine(storePath, "Sent Items");
                case rdoDefaultFolders.olFolderDeletedItems:
                    return Path.Combine(storePath, "Deleted Items");
                default:
                    return Path.Combine(storePath, "Inbox");
            }
        }

        /// <summary>
        /// The transport: each recipient's mailbox answers the sent message with an automatic
        /// reply, delivered into the Inbox on a thread of its own as a remote mail system would.
        /// </summary>
        internal void Transmit(string inSubject, string inBody, string[] inRecipients)
        {
            string sender = Environment.UserName + "@" + Environment.MachineName;
            ThreadPool.QueueUserWorkItem(delegate
            {
                foreach (string recipient in inRecipients)
                {
                    string server = recipient.Substring(recipient.IndexOf('@') + 1);
                    RDOMail reply = new RDOMail(this, DefaultFolderPath(rdoDefaultFolders.olFolderInbox));
                    reply.Subject = "RE: " + inSubject;
                    reply.Body = inBody;
                    reply.Recipients.Add(sender);
                    // One line for each server the message passed: the recipient's on the way
                    // out, this machine's on the way back.
                    reply.TransportHeaders = "Received: from " + Environment.MachineName + " by " + server + "; " + DateTime.UtcNow.ToString("r") + "\r\n"
                                           + "Received: from " + server + " by " + Environment.MachineName + "; " + DateTime.UtcNow.ToString("r") + "\r\n";
                    reply.Save();

                    RDOSessionEvents_OnNewMailEventHandler handler = OnNewMail;
                    if (handler != null)
                    {
                        handler(Path.GetFileName(reply.FilePath));
                    }
                }
            });
        }
    }

    public class RDOFolder
    {
        private readonly RDOSession session;
        private readonly string path;

        internal RDOFolder(RDOSession inSession, string inPath)
        {
            session = inSession;
            path = inPath;
        }

        /// <summary>
        /// The messages in the folder as they are now; each call reads the folder again.
        /// </summary>
        public RDOItems Items
        {
            get { return new RDOItems(session, path); }
        }
    }
}
