using System;
using System.Collections;

using TorteBex.SocketServer;
using TorteBex.Logging;

namespace TorteBex.OutlookTool
{
	/// <summary>
	/// The base of the mail tools: the members each tool implements, and the test message's text,
	/// recipients, attachments and patterns they share.
	/// </summary>
	public abstract class AbstractEmailTool : IEmailTool
	{
		#region Members

		public static Logger log = Logger.Instance;

		/// <summary>
		/// UTC time taken just before a test message is created.
		/// </summary>
		protected DateTime TimeStampBeforeEmailCreation;

		/// <summary>
		/// The text of a test message. AnalyzeInbox splits the returned body on "TestID", ':' and
		/// '|', so none of them may appear here.
		/// </summary>
		protected string bodyText = "This is an automated round trip test message, please reply.";

		protected ArrayList recipients = new ArrayList();

		protected ArrayList AttachedFiles = new ArrayList();

		/// <summary>
		/// 26 characters that DateTime.Parse reads back, as AnalyzeInbox cuts 26 characters after
		/// "Create Time:".
		/// </summary>
		protected string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.ffffff";

		/// <summary>
		/// Sent test messages by subject, waiting for their replies.
		/// </summary>
		protected Hashtable SentTestMessages;

		/// <summary>
		/// Patterns for the transport headers: one "Received: from" line per hop, the IP and email
		/// addresses in them, and the Internet message id.
		/// </summary>
		protected string RegExReceived = "Received: from";
		protected string RegExIPAddress = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
		protected string RegExEmailAddress = @"[\w.+-]+@[\w-]+(\.[\w-]+)+";
		protected string RegExMessageId = "<[^<>]+>";

		protected int NewMailMessageCount;

		#endregion

		#region Message parts

		/// <summary>
		/// Takes the recipients of a list separated by ';'.
		/// </summary>
		public void SetRecipients(string inRecipientList)
		{
			recipients.Clear();
			foreach (string recipient in inRecipientList.Split(';'))
			{
				if (recipient.Trim().Length > 0)
				{
					recipients.Add(recipient.Trim());
				}
			}
		}

		/// <summary>
		/// Attaches the given file that many times.
		/// </summary>
		public void SetAttachements(int inAttachments, string inFilename)
		{
			AttachedFiles.Clear();
			for (int i = 0; i < inAttachments; i++)
			{
				AttachedFiles.Add(inFilename);
			}
		}

		#endregion

		#region Tool members

		public abstract string email_roundtrip_total_size();
		public abstract string email_roundtrip_total_time();
		public abstract string email_folder_message_count(string inFolderName);
		public abstract string SendReceiveMessages(string inRecipients, string inSubjectFilter, string inSubjectIds, int inAttachments, string inFilename);
		public abstract void CreateMailMessage(string inRecipientList, string inSubjectFilter, string inMessageId, int inAttachments, string inFilename);
		public abstract string GetMessageCountForFolder(string inFolderPath);
		public abstract string GetEmailSubjectFilter(string inFolderName, string inSubjectFilter);
		public abstract string GetMessageHopCount(Redemption.RDOMail inMailMessage);
		public abstract void AnalyzeInbox(Command inCommand);
		public abstract void CloseAndCleanup();

		#endregion
	}
}
