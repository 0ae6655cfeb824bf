// Stand-in for Outlook Redemption's RDOItems: the messages of one folder of the disk store (see
// RDOSession.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Redemption
{
    public class RDOItems : IEnumerable
    {
        private readonly RDOSession session;
        private readonly string folderPath;
        private List<RDOMail> items = new List<RDOMail>();
        private int findPosition;
        private bool findUnread;

        /// <summary>
        /// Reads every message file of the folder, in the order of their names; a file that is
        /// gone before it is read is left out.
        /// </summary>
        internal RDOItems(RDOSession inSession, string inFolderPath)
        {
            session = inSession;
            folderPath = inFolderPath;
            foreach (string file in Directory.GetFiles(folderPath).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (!Path.GetFileName(file).StartsWith("."))
                {
                    try
                    {
                        items.Add(RDOMail.Load(session, file));
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// 1-based, as in MAPI.
        /// </summary>
        public RDOMail this[int inIndex]
        {
            get { return items[inIndex - 1]; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// A new message in this folder; it is stored by Save.
        /// </summary>
        public RDOMail Add(string inMessageClass)
        {
            return new RDOMail(session, folderPath);
        }

        public void Sort(string inProperty, bool inDescending)
        {
            if (inProperty != "ReceivedTime")
            {
                throw new NotSupportedException("Sort: only ReceivedTime is supported, not " + inProperty);
            }
            items = inDescending ? items.OrderByDescending(m => m.ReceivedTime).ToList() : items.OrderBy(m => m.ReceivedTime).ToList();
        }

        /// <summary>
        /// The first message that meets the restriction; only "Unread = 'true'" or 'false' is
        /// supported.
        /// </summary>
        public RDOMail Find(string inRestriction)
        {
            string[] parts = inRestriction.Split('=');
            if (parts.Length != 2 || parts[0].Trim() != "Unread")
            {
                throw new NotSupportedException("Find: only Unread = 'true' or 'false' is supported, not " + inRestriction);
            }
            findUnread = bool.Parse(parts[1].Trim().Trim('\''));
            findPosition = 0;
            return FindNext();
        }

        public RDOMail FindNext()
        {
            while (findPosition < items.Count)
            {
                RDOMail mail = items[findPosition++];
                if (mail.Unread == findUnread)
                {
                    return mail;
                }
            }
            return null;
        }
    }
}
