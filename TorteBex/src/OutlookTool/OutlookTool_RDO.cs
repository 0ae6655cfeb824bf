/*
 * Measures mail round trips through a Redemption session. CreateMailMessage builds a test message
 * in the Outbox, stamps the unique identifier, creation time, size and message id into its subject
 * and body, records it in SentTestMessages and sends it. AnalyzeInbox finds returned test
 * messages; it is started either by the session's new-mail event or by a timer, and an interlocked
 * flag lets only one pass run at a time. For each match it splits the body into the fields named
 * by SUBJECT_LOCATION and passes delivery time, size and header hop count to Results while the
 * test is still active. The timer path also permanently deletes aged test messages from Sent Items
 * and Deleted Items. The session is opened lazily under a lock, and CloseAndCleanup stops the
 * timer and logs off.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Redemption;

using TorteBex.Data;
using TorteBex.OutlookTool;
using TorteBex.ServerCommands;
using TorteBex.SocketServer;
using TorteBex.Text;
using TorteBex.Logging;

namespace TorteBex.OutlookTool
{
	/// <summary>
	/// Sends test messages through a Redemption session and recognises the ones that come back by
	/// UniqueTorteBexTestMessageIdentifier in the subject. It reports round-trip time, size and hop
	/// count for active tests, and deletes old test messages.
	/// </summary>
	public class OutlookTool_RDO : AbstractEmailTool
	{
		#region RDO_Members

		/// <summary>
		/// Appended to every test subject by SendReceiveMessages; CleanupFolders and AnalyzeInbox
		/// only touch items whose subject contains it, and GetMessageId returns it when no message
		/// id can be read.
		/// </summary>
		string UniqueTorteBexTestMessageIdentifier;
		/// <summary>
		/// Set at construction from Encoding.ConvertToUnixTimestamp; PeriodicCheck_Elapsed compares
		/// the current value against it using AnalyzeInterval.
		/// </summary>
		private double lastAnalyzeTime;
		/// <summary>
		/// Stops OpenMailClient_ExistingOrStart from adding the new-mail handler again on later
		/// calls, which would run AnalyzeInbox once per registration.
		/// </summary>
		private bool EventHandlerCreated;

		/// <summary>
		/// 1 while AnalyzeInbox runs, so a timer tick or new-mail event that arrives during a
		/// pass does not start a second scan. It is taken with Interlocked in one step.
		/// </summary>
		private int CurrentlyAnalyzing;
		/// <summary>
		/// Used both as the timer period (times 1000 ms) and as the gap PeriodicCheck_Elapsed
		/// requires before it runs a pass.
		/// </summary>
		int AnalyzeInterval;

		public double LastAnalyzeTime
		{
			get
			{
				return lastAnalyzeTime;
			}
			set
			{
				lastAnalyzeTime = value;
			}
		}

		/// <summary>
		/// Stays null when the interval is zero or negative; CloseAndCleanup checks for that.
		/// </summary>
		System.Threading.Timer PeriodicCheck;

		/// <summary>
		/// Ages in seconds, compared with TotalSeconds; KeepSentMail governs Sent Items cleanup and
		/// deletion of returned messages in AnalyzeInbox, KeepDeletedMail only the Deleted Items
		/// cleanup.
		/// </summary>
		int KeepSentMail;
		int KeepDeletedMail;

		/// <summary>
		/// Created and logged on at first use; CleanupFolders does nothing while it is null.
		/// </summary>
		Redemption.RDOSession rdoSession;

		/// <summary>
		/// Set by CreateMailMessage; AnalyzeInbox declares a local of the same name parsed from the
		/// subject, so it does not read this field.
		/// </summary>
		DateTime NewMailCreatedDateTime;

		/// <summary>
		/// Size taken after the first Save, before the create time, size and message id are
		/// appended to the subject and body.
		/// </summary>
		string NewMailTotalSize;

		/// <summary>
		/// Passed to AnalyzeInbox by both the timer path and the new-mail path, and read at the
		/// moment of each call.
		/// </summary>
		public Command command;

		#endregion //RDO_Members

		#region RDO_Constructors

		public OutlookTool_RDO(string inUniqueTorteBexTestMessageIdentifier, int inCheckInboxInterval, int inKeepSentMail, int inKeepDeletedMail, string inWriteLogTo, long inMaxLogSize)
		{
			// Logging is set up first so that failures in later calls can be written.
			log.InitializeLogOutput(inWriteLogTo, inMaxLogSize);

			CurrentlyAnalyzing = 0;

			KeepSentMail = inKeepSentMail;
			KeepDeletedMail = inKeepDeletedMail;

			AnalyzeInterval = inCheckInboxInterval;
			LastAnalyzeTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);

			// With an interval of 60 the timer fires 200 ms after construction and then every
			// 60000 ms; with 0 or less no timer exists and only new-mail events start analysis.
			if (inCheckInboxInterval > 0)
			{
				// create a timer that wakes up every check interval and checks if we need to analyze the inbox
				System.Threading.TimerCallback PeriodicCheckCallback = new TimerCallback(PeriodicCheck_Elapsed);
				// The state argument is the value of command at construction;
				// PeriodicCheck_Elapsed does not use it and reads the field instead.
				PeriodicCheck = new System.Threading.Timer(PeriodicCheckCallback, command, 200, (AnalyzeInterval * 1000));
			}

			EventHandlerCreated = false;

			UniqueTorteBexTestMessageIdentifier = inUniqueTorteBexTestMessageIdentifier;
		}

		#endregion //RDO_Constructors

		#region RDO_Implementation

		/// <summary>
		/// Opens the Redemption session on first use and registers the new-mail event once, so
		/// that each message that arrives starts an analysis of the inbox.
		/// </summary>
		/// <returns>Whether the session is logged on.</returns>
		private bool OpenMailClient_ExistingOrStart()
		{
			// The lock makes the null check, Logon and handler registration one step, so the timer
			// thread and other callers share one session and one handler.
			lock (this)
			{
				if (rdoSession == null)
				{
					rdoSession = new Redemption.RDOSession();
					rdoSession.Logon();
				}

				if (!EventHandlerCreated)
				{
					rdoSession.OnNewMail += new Redemption.RDOSessionEvents_OnNewMailEventHandler(session_OnNewMail);
					EventHandlerCreated = true;
				}

				// LoggedOn is checked even when the session already existed, so each caller skips
				// its work when the session reports it is not logged on.
				return rdoSession.LoggedOn;
			}
		}

	    /// <summary>
	    /// Runs on a thread-pool thread on each tick. Cleanup runs before the scan, and both are
	    /// skipped until AnalyzeInterval has passed since LastAnalyzeTime.
	    /// </summary>
	    public void PeriodicCheck_Elapsed(Object inCommand)
	    {
	        var now = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
	        if ((now - LastAnalyzeTime) >= AnalyzeInterval)
	        {
	            CleanupFolders();
	            AnalyzeInbox(command);
	        }
	    }

	    /// <summary>
	    /// Returns an empty string; measured time and size reach Results through AnalyzeInbox.
	    /// </summary>
	    public override string email_roundtrip_total_size()
	    {
	        return "";
	    }

	    public override string email_roundtrip_total_time()
	    {
	        return "";
	    }

        /// <summary>
        /// this function gets the number of messages in the specified folder
        /// </summary>
        /// <param name="inFolderName">
        /// char*   - the name of the folder
        /// </param>
        /// <returns>
        /// char*   - a string containing the number of messages in the folder
		/// </returns>
		public override string email_folder_message_count(string inFolderName)
		{
			return GetMessageCountForFolder(inFolderName);
		}

		void Items_ItemAdd(Redemption.RDOMail Mail)
		{
			log.WriteLine("Inbox Item: " + Mail.Subject);
		}

		void olApplication_Startup()
		{
		}

		/// <summary>
		/// Returns, as millisecond text, how long building and sending took, measured from
		/// TimeStampBeforeEmailCreation. A null or empty filter returns an empty string and sends
		/// nothing. An empty recipient list also sends nothing but still returns a near-zero time.
		/// Example: filter "Check" with identifier "X1" gives the subject "Check - X1".
		/// </summary>
		public override string SendReceiveMessages(string inRecipients,
                                          string inSubjectFilter,
                                          string inSubjectIds,
                                          int inAttachments,
                                          string inFilename)
		{
			string returnValue = "";

			try
			{
				if (inSubjectFilter != null)
				{
					if (inSubjectFilter.Length > 0)
					{
						inSubjectFilter = inSubjectFilter + " - " + UniqueTorteBexTestMessageIdentifier;

						TimeStampBeforeEmailCreation = DateTime.UtcNow;

						if (inRecipients.Length > 0)
						{
							// A negative attachment count is treated as none.
							if (inAttachments <= 0)
								inAttachments = 0;

							CreateMailMessage(inRecipients, inSubjectFilter, inSubjectIds, inAttachments, inFilename);
						}

						TimeSpan EmailDeliveryDuration = DateTime.UtcNow.Subtract(TimeStampBeforeEmailCreation);
						returnValue = ((Int64)EmailDeliveryDuration.TotalMilliseconds).ToString();
					}
				}
			}
			catch (Exception e)
			{
				// Frame 1 of a trace taken here is the caller of this method, so the logged and
				// returned text names the caller's method and line. Without debug symbols the file
				// name is empty.
				System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
				System.Diagnostics.StackFrame sf = st.GetFrame(1);
				log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
				returnValue = "Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n";
			}

			return returnValue;
		}

		/// <summary>
		/// Builds the message in the Outbox, saves it to obtain its creation time and size, stamps
		/// those and the internet message id into the subject and body, sends it, and stores the
		/// final subject and body in SentTestMessages. Failures are logged and rethrown.
		/// </summary>
		public override void CreateMailMessage(string inRecipientList,
									  string inSubjectFilter,
                                      string inMessageId,
									  int inAttachments,
									  string inFilename)
		{
			try
			{
				if (OpenMailClient_ExistingOrStart())
				{
					Redemption.RDOMail MailMessage = (Redemption.RDOMail)rdoSession.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderOutbox).Items.Add("IPM.Note");
					MailMessage.Subject = inSubjectFilter;
					MailMessage.BodyFormat = (int)Redemption.rdoBodyFormat.olFormatPlain;
					MailMessage.Body = this.bodyText;

					// Quotation marks are removed before SetRecipients fills recipients. That list
					// feeds Recipients.Add below and the SentTestMessages loop after sending.
					SetRecipients(inRecipientList.Replace("\"", ""));

					foreach (string s in this.recipients)
					{
						MailMessage.Recipients.Add(s);
					}

					// Names are resolved against the address book once all have been added.
					MailMessage.Recipients.ResolveAll();

					if (inAttachments > 0)
					{
						this.SetAttachements(inAttachments, inFilename);

						foreach (String filepath in this.AttachedFiles)
						{
							// Each file is attached by value at position 1 with the display name
							// "My Attachment".
							MailMessage.Attachments.Add(filepath, Redemption.rdoAttachType.olByValue, 1, "My Attachment");
						}
					}

					// Save comes before CreationTime and Size are read below, so the stored size
					// does not include the text appended afterwards.
					MailMessage.Save();

					log.WriteLine("CreateMailMessage After Save");

					this.NewMailCreatedDateTime = MailMessage.CreationTime.ToUniversalTime();
					this.NewMailTotalSize = MailMessage.Size.ToString();

					// The create time is written as text in DateTimeFormat. AnalyzeInbox reads the
					// 26 characters that follow "Create Time: " back from the subject and parses
					// them as UTC.
					MailMessage.Subject = MailMessage.Subject + " Create Time: " + MailMessage.CreationTime.ToUniversalTime().ToString(DateTimeFormat);
					MailMessage.Body = MailMessage.Body + " Create Time: " + MailMessage.CreationTime.ToUniversalTime().ToString(DateTimeFormat);

					// The body ends up as the original text, then " Create Time: t", " Size: n -
					// inMessageId" and "|MessageID: id". AnalyzeInbox splits this on '|' and ':'.
					MailMessage.Body = MailMessage.Body + " Size: " + MailMessage.Size.ToString() + " - " + inMessageId;

					string messageId = GetMessageId(MailMessage);

					MailMessage.Body = MailMessage.Body + "|MessageID: " + messageId;

					MailMessage.Send();

					foreach (String UserName in recipients)
					{
						if (this.SentTestMessages == null)
						{
							this.SentTestMessages = new Hashtable();
						}

						// Keyed by the final subject, including the create time, which is what
						// AnalyzeInbox looks up on return; one entry serves every recipient.
						this.SentTestMessages[MailMessage.Subject] = MailMessage.Body;
					}
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
				System.Diagnostics.StackFrame sf = st.GetFrame(1);
				OutlookTool_RDO.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
				// SendReceiveMessages reports the failure in place of a send time.
				throw;
			}
		}

		void CleanupFolders()
		{
			// Local time is used, matching ReceivedTime. Example: with KeepSentMail at 3600, a
			// test message received two hours ago in Sent Items is deleted, and one received
			// thirty minutes ago is kept.
			DateTime Now = DateTime.Now;

			try
			{
				// No session is opened here, so nothing is removed until another call has created
				// one.
				if (rdoSession != null)
				{
					Redemption.RDOFolder SentMailFolder = rdoSession.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderSentMail);
					if (SentMailFolder != null)
					{
						if (SentMailFolder.Items != null)
						{
							// A copy is walked, as deleting changes the folder's items.
							foreach (Redemption.RDOMail item in SentMailFolder.Items.Cast<Redemption.RDOMail>().ToList())
							{
								TimeSpan SentMessageAge = Now - item.ReceivedTime;

								if ((item.Subject.Contains(UniqueTorteBexTestMessageIdentifier)) && (SentMessageAge.TotalSeconds > KeepSentMail))
								{
									// A hard delete removes the item outright instead of moving it
									// to Deleted Items.
									item.Delete(Redemption.rdoDeleteOptions.olHardDelete);
								}
							}
						}
					}

					// One try covers both folders, so an exception during the Sent Items pass also
					// skips Deleted Items.
					Redemption.RDOFolder ItemsFolder = rdoSession.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderDeletedItems);
					if (ItemsFolder != null)
					{
						if (ItemsFolder.Items != null)
						{
							foreach (Redemption.RDOMail item in ItemsFolder.Items.Cast<Redemption.RDOMail>().ToList())
							{
								TimeSpan SentMessageAge = Now - item.ReceivedTime;

								if ((item.Subject.Contains(UniqueTorteBexTestMessageIdentifier)) && (SentMessageAge.TotalSeconds > KeepDeletedMail))
								{
									item.Delete(Redemption.rdoDeleteOptions.olHardDelete);
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
				System.Diagnostics.StackFrame sf = st.GetFrame(1);
				OutlookTool_RDO.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
			}
		}

        /// <summary>
        /// Returns the item count as text. It returns "FAILURE" when the session is not logged on,
        /// and "ERROR: " with the caller's method and line when the path cannot be opened or read.
        /// </summary>
        public override string GetMessageCountForFolder(string inFolderPath)
        {
            string returnvalue = "FAILURE";

            try
            {
                if (OpenMailClient_ExistingOrStart())
                {
                    Redemption.RDOFolder rdoFolder = rdoSession.GetFolderFromPath(inFolderPath);

                    returnvalue = rdoFolder.Items.Count.ToString();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
                System.Diagnostics.StackFrame sf = st.GetFrame(1);
                OutlookTool_RDO.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
                returnvalue = "ERROR: " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n";
            }

            return returnvalue;
        }

		/// <summary>
		/// This function locates an email inside an Outlook folder
        /// If the search is successful it returns the body of the first email
        /// that contains the subject filter
		/// </summary>
		/// <param name="inFolderName">
		/// char*   - the name of the Outlook folder to search
		/// </param>
		/// <param name="inSubjectFilter">
		/// char*   - the subject filter to use to match an email
		/// </param>
		/// <returns>
		//  char*   - the body of the first email that matches the subject filter
		/// </returns>
		public override string GetEmailSubjectFilter(string inFolderName, string inSubjectFilter)
		{
			string returnvalue = "FAILURE";

			try
			{
				if (OpenMailClient_ExistingOrStart())
				{
					Redemption.RDOFolder rdoFolder = rdoSession.GetFolderFromPath(inFolderName);

					Redemption.RDOItems rdoItems = rdoFolder.Items;

					// Sorting with descending set to false orders the items by ReceivedTime,
					// oldest first, before Find and FindNext walk the unread ones.
					rdoItems.Sort("ReceivedTime", false);

					// Only unread items are visited, and a matched item is marked read, so a later
					// call does not return the same message.
					Redemption.RDOMail rdoMail = rdoItems.Find("Unread = 'true'");

					if(rdoMail != null)
					{
						log.WriteLine("GetEmailSubjectFilter: " + rdoMail.Subject);

						while(rdoMail != null)
						{
							// A filter that contains "REGEX[" anywhere is treated as a pattern;
							// any other filter is a plain case-sensitive substring test.
							if(inSubjectFilter.Contains("REGEX["))
							{
								string Subject = rdoMail.Subject;

								if(DoesSubjectMatchRegex(Subject,inSubjectFilter))
								{
									returnvalue = rdoMail.Body;
									rdoMail.MarkRead(true);
									rdoMail.FlagIcon = (int)Redemption.rdoFlagIcon.olFlagIconGreen;
									rdoMail.FlagStatus = (int)Redemption.rdoFlagStatus.olFlagComplete;
									break;
								}
							}
							else if(rdoMail.Subject.Contains(inSubjectFilter))
							{
								returnvalue = rdoMail.Body;
								rdoMail.MarkRead(true);
								rdoMail.FlagIcon = (int)Redemption.rdoFlagIcon.olFlagIconGreen;
								rdoMail.FlagStatus = (int)Redemption.rdoFlagStatus.olFlagComplete;
								break;
							}

							// If the unread items run out without a match, the loop ends and
							// "FAILURE" is returned, whereas no unread item at all gives
							// "NO_MATCHES".
							rdoMail = rdoItems.FindNext();
							if (rdoMail!=null && rdoMail.Subject!=null)
								log.WriteLine(rdoMail.Subject);
						}
					}
					else
					{
						returnvalue = "NO_MATCHES";
					}
				}
				else
				{
					returnvalue = "OUTLOOK_LOGIN_FAILURE";
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
				System.Diagnostics.StackFrame sf = st.GetFrame(1);
				OutlookTool_RDO.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
				// An exception reaches the caller as NO_MATCHES, the same as an empty result; the
				// details are only in the log.
				returnvalue = "NO_MATCHES";
			}

			return returnvalue;
		}

		/// <summary>
		/// Drops the first six characters and the last one from the trimmed filter and uses the
		/// rest as the pattern. Example: "REGEX[^Test.*]" has length 14, so Substring(6, 7) gives
		/// "^Test.*". A filter of six characters or fewer gives false, and so does an invalid
		/// pattern. "REGEX[]" leaves an empty pattern, which matches any subject.
		/// </summary>
		public bool DoesSubjectMatchRegex(string inSubject, string inRegExString)
		{
			bool returnvalue = false;

			string FilterStart = "REGEX[";
			string RegExString = inRegExString.Trim();
			int sizeOfFilter = FilterStart.Length;

			try
			{
				if (RegExString.Length > sizeOfFilter)
				{
					RegExString = RegExString.Substring(sizeOfFilter, (RegExString.Length)-sizeOfFilter-1);

					// Singleline lets '.' match newlines as well.
					Regex RegExParser = new Regex(RegExString, RegexOptions.Singleline);

					if (RegExParser.Matches(inSubject).Count > 0)
					{
						OutlookTool_RDO.log.WriteLine("DoesSubjectMatchRegex Match Found in " + inSubject + " using filter: " + inRegExString);
						returnvalue = true;
					}
					else
					{
						returnvalue = false;
					}
				}
			}
			catch(Exception e)
			{
				System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
				System.Diagnostics.StackFrame sf = st.GetFrame(1);
				OutlookTool_RDO.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
				returnvalue = false;
			}

			return returnvalue;
		}

		/// <summary>
		/// Counts the pieces that the RegExReceived pattern splits the transport headers into; any
		/// exception while reading or splitting gives "0".
		/// </summary>
		public override string GetMessageHopCount(Redemption.RDOMail inMailMessage)
		{
			string returnvalue = "UNKNOWN_VALUE";

			try
			{
				// PR_TRANSPORT_MESSAGE_HEADERS
				string Headers = inMailMessage.Fields[0x007D001F].ToString();
				returnvalue = GetTransportMessageHeaderText(Headers, RegExReceived);
			}
			catch
			{
				returnvalue = "0";
			}

			return returnvalue;
		}

        /// <summary>
        /// Returns how many pieces RegExIPAddress splits the headers into, not the addresses
        /// themselves; any exception gives "0".
        /// </summary>
        public string GetMessageIPAddresses(Redemption.RDOMail inMailMessage)
		{
			string returnvalue = "UNKNOWN_VALUE";

			try
			{
				// PR_TRANSPORT_MESSAGE_HEADERS
				string Headers = inMailMessage.Fields[0x007D001F].ToString();
				returnvalue = GetTransportMessageHeaderText(Headers, RegExIPAddress);
			}
			catch
			{
				returnvalue = "0";
			}

			return returnvalue;
		}

        /// <summary>
        /// Returns how many pieces RegExEmailAddress splits the headers into, not the addresses
        /// themselves; any exception gives "0".
        /// </summary>
        public string GetMessageEmailAddresses(Redemption.RDOMail inMailMessage)
		{
			string returnvalue = "UNKNOWN_VALUE";

			try
			{
				// PR_TRANSPORT_MESSAGE_HEADERS
				string Headers = inMailMessage.Fields[0x007D001F].ToString();
				returnvalue = GetTransportMessageHeaderText(Headers, RegExEmailAddress);
			}
			catch
			{
				returnvalue = "0";
			}

			return returnvalue;
		}

        /// <summary>
        /// Returns the first RegExMessageId match in the message id field. When nothing matches or
        /// the read fails, it returns the unique identifier.
        /// </summary>
        public string GetMessageId(Redemption.RDOMail inMailMessage)
        {
            string returnvalue = UniqueTorteBexTestMessageIdentifier;

            try
            {
                Regex RegExParser = new Regex(RegExMessageId);

                // PR_INTERNET_MESSAGE_ID
                string id = inMailMessage.Fields[0x1035001E].ToString();

                if(RegExParser.IsMatch(id))
                {
                    returnvalue = RegExParser.Match(id).Value;
                }
            }
            catch
            {
            }

            return returnvalue;
        }

		/// <summary>
		/// Returns the number of pieces Regex.Split yields, which is one more than the number of
		/// matches when the pattern has no capture groups. Example: headers with three matches give
		/// "4", and headers with none give "1". A null header throws, and each caller turns that
		/// into "0".
		/// </summary>
		public string GetTransportMessageHeaderText(string inHopHeader, string regexFilter)
		{
			Regex RegExParser = new Regex(regexFilter);

			string returnvalue = "-1";

			string[] results = RegExParser.Split(inHopHeader);

			if (results.GetUpperBound(0) >= 0)
			{
				returnvalue = (results.GetUpperBound(0) + 1).ToString();
			}

			return returnvalue;
		}

        /// <summary>
        /// EntryID is not used. Each new message raises NewMailMessageCount and rescans the whole
        /// Inbox, and AnalyzeInbox returns at once if a pass is already running.
        /// </summary>
        private void session_OnNewMail(string EntryID)
        {
            try
            {
                NewMailMessageCount++;

                AnalyzeInbox(command);
            }
            catch(Exception e)
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
				System.Diagnostics.StackFrame sf = st.GetFrame(1);
				OutlookTool_RDO.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
            }
        }

		/// <summary>
		/// Scans the Inbox for returned test messages. For each message whose key is in
		/// SentTestMessages, it derives delivery time, size and hop count and passes them to
		/// Results.UpdateEmailRoundTrip while the test is active. Test messages older than
		/// KeepSentMail are removed with a soft delete.
		/// </summary>
		public override void AnalyzeInbox(Command inCommand)
		{
			// Local time, so that the age check against ReceivedTime compares like with like.
			DateTime Now = DateTime.Now;

            bool analyzing = false;
            try
            {             
                if (Interlocked.CompareExchange(ref CurrentlyAnalyzing, 1, 0) == 0)
                {
                    analyzing = true;

                    if (OpenMailClient_ExistingOrStart())
                    {
                        Redemption.RDOFolder rdoFolder = null;

                        try
                        {
                            rdoFolder = rdoSession.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderInbox);
                        }
                        catch (Exception)
                        {
                        }


                        // Redemption item collections are 1-based, so the index runs from Count
                        // down to 1; a message deleted below shifts only those already seen.
                        for (int i = rdoFolder.Items.Count; i >= 1; i--)
                        {
                            Redemption.RDOMail rdoMail = rdoFolder.Items[i];


                            if (rdoMail.Subject.Contains(UniqueTorteBexTestMessageIdentifier))
                            {
                                TimeSpan tsSentMessageAge = Now - rdoMail.ReceivedTime;

                                // This block runs once per recipient of the message. After the
                                // first recipient removes the key, later recipients fall through
                                // to the age checks below.
                                foreach (Redemption.RDORecipient Recipient in rdoMail.Recipients)
                                {
                                    // The lookup key is the subject without its first four
                                    // characters.
                                    string messageId = rdoMail.Subject.Substring(4);

                                    if (this.SentTestMessages != null)
                                    {
                                        if (this.SentTestMessages.ContainsKey(messageId))
                                        {
                                            // The body text that follows the marker and one more
                                            // character is split into the test fields below.
                                            string messageBody = rdoMail.Body.Substring(rdoMail.Body.IndexOf("TestID") + "TestId".Length + 1);

                                            // Reads 26 characters starting one past "Create
                                            // Time:", which is the stamp CreateMailMessage wrote,
                                            // and treats them as UTC.
                                            string subjectTestCreateTime = rdoMail.Subject.Substring(rdoMail.Subject.IndexOf("Create Time:") + "Create Time:".Length + 1, 26);

                                            DateTime NewMailCreatedDateTime = DateTime.SpecifyKind(System.DateTime.Parse(subjectTestCreateTime), DateTimeKind.Utc);

                                            DateTime DateTimeEmailReceived = rdoMail.ReceivedTime.ToUniversalTime();


                                            char[] splitter = { ':', '|' };

                                            // A body with fewer than eight pieces throws here, and
                                            // the outer catch ends the whole pass.
                                            string[] keyArray = messageBody.Split(splitter);

                                            double TimeNow = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);

                                            string requestId = keyArray[(int)SUBJECT_LOCATION.TEST_ID];
                                            string strStepId = keyArray[(int)SUBJECT_LOCATION.STEP_ID];
                                            string strStepNum = keyArray[(int)SUBJECT_LOCATION.STEP_NUM];
                                            string strTimeKey = keyArray[(int)SUBJECT_LOCATION.TIME_KEY];
                                            string strSizeKey = keyArray[(int)SUBJECT_LOCATION.SIZE_KEY];
                                            string strHopCountKey = keyArray[(int)SUBJECT_LOCATION.HOPCOUNT_KEY];
                                            string strStatusKey = keyArray[(int)SUBJECT_LOCATION.STATUS_KEY];
                                            string strStatus = ((int)Results.ROUNDTRIPSTATUS.COMPLETE).ToString();
                                            string testStartTime = keyArray[(int)SUBJECT_LOCATION.TEST_START_TIME];
                                            string messagehops = GetMessageHopCount(rdoMail);
                                            // Delivery time in seconds from the stamped creation
                                            // to receipt. Example: created at 10:00:00.0 and
                                            // received at 10:00:12.5 gives "12.5".
                                            string strDiff = (DateTimeEmailReceived - NewMailCreatedDateTime).TotalSeconds.ToString();
                                            string strSize;

                                            char[] splitterBody = { '|', ':' };

                                            string[] Fields = rdoMail.Body.Split(splitterBody);

                                            // When the whole body splits into more than 24 pieces,
                                            // piece 22 is used as the size if it parses as an
                                            // integer; otherwise the message's own Size is used.
                                            if (Fields.GetUpperBound(0) > 23)
                                            {
                                                int fieldSize = 0;
                                                if (int.TryParse(Fields[22].Trim(), out fieldSize))
                                                {
                                                    strSize = fieldSize.ToString();
                                                }
                                                else
                                                {
                                                    strSize = rdoMail.Size.ToString();
                                                }
                                            }
                                            else
                                            {
                                                strSize = rdoMail.Size.ToString();
                                            }


                                            this.SentTestMessages.Remove(messageId);

                                            // Only messages older than KeepSentMail are deleted
                                            // here; younger ones stay in the Inbox after they are
                                            // counted.
                                            if (tsSentMessageAge.TotalSeconds > KeepSentMail)
                                            {
                                                rdoMail.Delete(Redemption.rdoDeleteOptions.olSoftDelete);
                                            }

                                            // Seconds from receipt to this pass. Example: received
                                            // at t and scanned at t+40 gives 40, which is recorded
                                            // only if the first email step's delay is 40 or more.
                                            double emailRoundtripTime = TimeNow - Encoding.ConvertToUnixTimestamp(DateTimeEmailReceived);

                                            /*
                                            * Only update the result while the test is active
                                            * and the round trip is within the test's delay
                                            */
                                            if ((TorteBex.Data.Results.Instance.ActiveTestRequests.ContainsKey(requestId)) && (emailRoundtripTime <= Double.Parse(TorteBex.Data.Results.Instance.ActiveTestRequests[requestId].EmailTest[0].delay)))
                                            {
                                                // The status is always COMPLETE. The test, step and
                                                // key names come from the body, and the time, size
                                                // and hop count come from this message.
                                                Results.UpdateEmailRoundTrip(requestId, strStepId, strStepNum, strTimeKey, strDiff, strSizeKey, strSize, strHopCountKey, messagehops, strStatusKey, strStatus, testStartTime, Encoding.ConvertToUnixTimestamp(DateTimeEmailReceived));
                                            }
                                            /*
                                             * old entry. remove it
                                             */
                                            else
                                            {
                                                this.SentTestMessages.Remove(messageId);
                                            }
                                        }
                                        else if (tsSentMessageAge.TotalSeconds > KeepSentMail)
                                        {
                                            rdoMail.Delete(Redemption.rdoDeleteOptions.olSoftDelete);
                                        }
                                    }
                                    else if (tsSentMessageAge.TotalSeconds > KeepSentMail)
                                    {
                                        rdoMail.Delete(Redemption.rdoDeleteOptions.olSoftDelete);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
                System.Diagnostics.StackFrame sf = st.GetFrame(1);
                OutlookTool_RDO.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
            }
            finally
            {
                // Only the pass that took the flag gives it back.
                if (analyzing) CurrentlyAnalyzing = 0;
            }
        }

		public override void CloseAndCleanup()
		{
			// The periodic check stops and the session logs off before the wrappers are let go.
			if (PeriodicCheck != null) PeriodicCheck.Dispose();
			if (rdoSession != null) rdoSession.Logoff();

			// Forcing a collection and waiting for finalizers lets the runtime-callable wrappers
			// around the Redemption COM objects be finalized, which releases their COM references.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		#endregion //RDO_Implementation

		/// <summary>
		/// Positions of the test fields among the pieces of the body text after "TestID", split on
		/// ':' and '|'.
		/// </summary>
		public enum SUBJECT_LOCATION : int
		{
			TEST_ID = 0,
			STEP_ID = 1,
			STEP_NUM = 2,
			TIME_KEY = 3,
			SIZE_KEY = 4,
			HOPCOUNT_KEY = 5,
			STATUS_KEY = 6,
			TEST_START_TIME = 7,
		}
	}
}
