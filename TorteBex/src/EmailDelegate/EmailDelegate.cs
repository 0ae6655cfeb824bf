using System;
using System.IO;
using System.Net;
using System.Configuration;
using System.Threading;
using System.Collections;
using System.Diagnostics;

using TorteBex.Logging;
using TorteBex.OutlookTool;
using TorteBex.Data;
using TorteBex.SocketServer;
using TorteBex.Text;
using TorteBex.ServerCommands;

namespace TorteBex.EmailDelegate
{
    /// <summary>
    /// Runs round-trip email tests and folder attribute checks on repeating System.Threading
    /// timers, driven by commands from the socket server. The per-request state lives in
    /// Results.Instance, so every timer callback reads and writes that shared store rather than its
    /// own copy.
    /// </summary>
    public class EmailDelegate
    {
        #region Delay State Classes

        /// <summary>
        /// A class for state information about email tests inside delay timer(s)
        /// </summary>
        private class EmailTestItemState
        {
            /// <summary>
            /// double that represents the time (unix timestamp) that queued up the test request
            /// </summary>
            public readonly double TestStartTime;
            /// <summary>
            /// Integer that represents the delay "interval" between each test stage -- only used when stage goes into timeout
            /// </summary>
            public readonly int TestDelay;
            /// <summary>
            /// String that represents the id of the test
            /// </summary>
            public readonly string TestId;

            /// <summary>
            /// TestDelay is in milliseconds (the test's delay in seconds times 1000). EmailRequest
            /// passes -1 as TestStartTime, and each timer tick replaces it with the current time
            /// before ExecuteTest sees it.
            /// </summary>
            public EmailTestItemState(string testId, double testStartTime, int testDelay)
            {
                TestId = testId;
                TestStartTime = testStartTime;
                TestDelay = testDelay;
            }
        }

        /// <summary>
        /// A class for state information about email steps inside delay timer(s)
        /// </summary>
        private class EmailStepItemState
        {
            /// <summary>
            /// The command to send to agent
            /// </summary>
            public readonly string OriginalCommand;
            /// <summary>
            /// The id of test we are inside
            /// </summary>
            public readonly string TestId;
            /// <summary>
            /// The delay used for error reporting
            /// </summary>
            public readonly int TestDelay;
            /// <summary>
            /// The time that the timer object for the whole test request was activated.
            /// </summary>
            public readonly double TestStartTime;
            /// <summary>
            /// The index of this test step in the test request
            /// </summary>
            public readonly int StepIndex;
            /// <summary>
            /// The unix timestamp when this step was called for execution in agent
            /// </summary>
            public readonly double StepStartTime;
            /// <summary>
            /// The amount of time to wait for agent to execute command before assuming there was a timeout
            /// </summary>
            public readonly int Timeout;
            /// <summary>
            /// The agent id of this step -- used for error reporting -- copied from original test request element
            /// </summary>
            public readonly string StepId;
            /// <summary>
            /// The agent step number of this step -- used for error reporting -- copied from original test request element
            /// </summary>
            public readonly string StepNum;
            /// <summary>
            /// The id of this step's time item -- copied from original test request element
            /// </summary>
            public readonly string TimeKey;
            /// <summary>
            /// The id of this step's size item -- copied from original test request element
            /// </summary>
            public readonly string SizeKey;
            /// <summary>
            /// The id of this step's hop count item -- copied from original test request element
            /// </summary>
            public readonly string HopCountKey;
            /// <summary>
            /// The id of this step's status item -- copied from original test request element
            /// </summary>
            public readonly string StatusKey;

            /// <summary>
            /// The last four values come from EmailStepItem[0] to [3] in that order, so each step
            /// must carry at least four items or ExecuteTest throws an IndexOutOfRangeException.
            /// </summary>
            public EmailStepItemState(string command, string testId, int testDelay, double testStartTime, int stepIndex, double stepStartTime, int timeout, string stepId
                                , string stepNum, string timeKey, string sizeKey, string hopCountKey, string statusKey)
            {
                OriginalCommand = command;
                TestId = testId;
                TestDelay = testDelay;
                TestStartTime = testStartTime;
                StepIndex = stepIndex;
                StepStartTime = stepStartTime;
                Timeout = timeout;
                StepId = stepId;
                StepNum = stepNum;
                TimeKey = timeKey;
                SizeKey = sizeKey;
                HopCountKey = hopCountKey;
                StatusKey = statusKey;
            }
        }

        /// <summary>
        /// A class for state information about email attribute requests inside delay timer(s)
        /// </summary>
        private class EmailAttributeState
        {
            public readonly double StartTime;
            public readonly int SleepDuration;
            public readonly string CommandText;
            public readonly string Folder;
            public readonly string Filter;

            /// <summary>
            /// SleepDuration is in milliseconds, and the tick handlers divide it by 1000 to compare
            /// it with elapsed Unix seconds. Filter is empty for folder message counts.
            /// </summary>
            public EmailAttributeState(string inCommand, string folder, string filter,  double startTime, int sleepDuration)
            {
                CommandText = inCommand;
                Folder = folder;
                Filter = filter;
                StartTime = startTime;
                SleepDuration = sleepDuration;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// This id really should be some kind of GUID.
        /// It needs to be treated as uniqueFlag by the plugin so the Toolkit does not attempt to send it to the server
        ///     as a result to server queries or test executions etc.
        /// </summary>
        private const string UniqueTorteBexTestMessageIdentifier = "{F14E0C09-EA0A-4ae1-BA4D-85F87BF9958F}";

        /// <summary>
        /// Property for the underlying Outlook Tool object
        /// </summary>
        private OutlookTool_RDO ot;

        /// <summary>
        /// The amount of seconds in between new messages checks in Outlook.
        /// This will always be at least 1 second.
        /// </summary>
        private int CheckInboxInterval;

        //timeout values for attribute messages are set here...
        /// <summary>
        /// The amount of miliseconds to wait for an attribute item to complete
        /// Used for Attribute Messages (such as email_folder_message_count) where we do not
        /// know the delay of the particular command requested.
        /// </summary>
        private int AttributeTimeout;

        /// <summary>
        /// The socket server that listens for messages and handles them.
        /// </summary>
        private SocketServer.SocketServer server;

        #region Startup Parameters

        /// <summary>
        /// Whether or not Debug mode is on/off.
        /// This is controlled by Main() Parameters
        /// </summary>
        private bool DebugFlag = false;

        /// <summary>
        /// Where to write the log output.
        /// This is controlled by Main() Parameters and the configuration file
        /// </summary>
        private string WriteLogTo;

        #endregion

        private long MaxLogSize = 0;
        private string AttachmentFile;

        /// <summary>
        /// The number of seconds to keep sent email in the Outlook.
        /// This will always be at least 1 second.
        /// </summary>
        public int KeepSentMail;

        /// <summary>
        /// The number of seconds to keep deleted email in the Outlook.
        /// This will always be at least 1 second.
        /// </summary>
        public int KeepDeletedMail;

        /// <summary>
        /// The singleton instance of the Logger to use.
        /// </summary>
        public Logger log;

        public TorteBex.SocketServer.Command command; //this has the commands
        public ServerParams Host;

        #endregion

        #region Startup and Main loop
        [STAThread]
        static void Main(string[] args)
        {
            // A named mutex makes this a single instance per machine session. A second process
            // gets false from the zero-wait WaitOne and only prints a message.
            Mutex m = new System.Threading.Mutex(false, "OnlyOneEmailDelegateInstanceAllowed");

            if (m.WaitOne(TimeSpan.Zero, true))
            {
                EmailDelegate app = new EmailDelegate();
                app.Host = new ServerParams();
                foreach (string arg in args)
                {
                    // This skips arguments of six characters or fewer, so a bare "-PORT=" or
                    // "-HOST=" with no value is ignored and the defaults in ServerParams stay.
                    if (arg.Length > 6)
                    {
                        // Takes the text up to and including the first '='. With no '=', IndexOf
                        // is -1 and the key becomes empty, so no case matches and the argument is
                        // ignored.
                        switch (arg.ToUpper().Substring(0, arg.IndexOf("=") + 1))
                        {
                            case "-PORT=":
                                // An unparsable port falls back to 8048.
                                if (!Int32.TryParse(arg.Substring((arg.IndexOf("=") + 1)), out app.Host.port))
                                    { app.Host.port = 8048; }
                                break;
                            case "-HOST=":
                                // An unparsable address falls back to the loopback address.
                                if (!IPAddress.TryParse(arg.Substring((arg.IndexOf("=") + 1)), out app.Host.ipAddress))
                                    { IPAddress.TryParse("127.0.0.1", out app.Host.ipAddress); }
                                break;
                            case "-DEBUG=":
                                // Any value after "-DEBUG=" turns debug on; the value itself is
                                // never read.
                                app.DebugFlag = true;
                                break;
                            case "-WRITELOGTO=":
                                // Any value after "-WRITELOGTO=" selects "File". GetConfiguration
                                // reads the config file's WriteLogTo setting only when no option
                                // has set it.
                                app.WriteLogTo = "File";
                                break;
                        }

                    }
                }
                app.Start();
                // Keeps the process alive on a Windows Forms message loop until Shutdown calls
                // Application.Exit. The mutex is released only after the loop ends.
                System.Windows.Forms.Application.Run();
                m.ReleaseMutex();
            }
            else
            {
                Console.WriteLine("Another instance of the EmailDelegate is already running.");
            }
        }

        public void Start()
        {
            // GetConfiguration runs inside Initialize and supplies the intervals, log settings and
            // attachment path that the Outlook tool and the logger are built with.
            Initialize(); //do this first -- very important... we need the configuration first to do ANYTHING.
            log.WriteLine("Initialize");

            log.WriteLine("Main: Port=" + Host.port + " Host=" + Host.ipAddress + " Debug=" + DebugFlag.ToString());
            // The listener accepts clients on a background thread, so the message loop that Main
            // runs next is what keeps the process alive.
            Thread listenerThread = new Thread(new ThreadStart(SocketListener));
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }

        private void SocketListener()
        {
            server.Bind();
            while (server.ShutdownReceived == false)
            {
                try
                {
                    // Accept blocks until a client connects. Closing the listener socket makes it
                    // throw ObjectDisposedException, and that is the only way out of the loop
                    // besides ShutdownReceived.
                    server.CreateNewClientManager(server.listenerSocket.Accept());
                }
                catch (ObjectDisposedException)
                {
                    //catch this exception, the socket is no longer needed
                    break;
                }

                // This pause of 500 ms between accepts caps how fast new client managers are
                // created.
                System.Threading.Thread.Sleep(500);
            }
        }

        private void Shutdown()
        {
            System.Windows.Forms.Application.Exit();
        }

        public EmailDelegate()
        {
            this.log = Logger.Instance;
        }

        public void Initialize()
        {
            try
            {
                //Initialize Test Storage
                GetConfiguration(); //Get config settings from config file -- set the defaults we always want.

                //Initialize Log Output
                log.InitializeLogOutput(this.WriteLogTo, this.MaxLogSize);

                //Initialize Plugin
                this.ot = new OutlookTool_RDO(UniqueTorteBexTestMessageIdentifier, CheckInboxInterval, KeepSentMail, KeepDeletedMail, WriteLogTo, MaxLogSize);

                //Initialize Server
                this.server = new SocketServer.SocketServer(Host);
                // Commands arrive on the socket server's threads, so this handler and the timers
                // it starts run off the UI thread.
                this.server.NewCommandReceived += new SocketServer.SocketServer.CommandHandler(server_NewCommandReceived);
            }
            catch (Exception e)
            {
                // Frame 1 is the caller of this method, not the method that threw. The logged name
                // and line point one level up.
                StackTrace err = new StackTrace(true);
                StackFrame frame = err.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n");
            }
        }

        #endregion

        #region Socket Server
        /// <summary>
        /// Method to handle new commands from the Server that were received on the HostCommandMgr objects.  After commands are received, try and execute.
        /// </summary>
        /// <param name="inCommand">The new command that was received.</param>
        private void server_NewCommandReceived(SocketServer.Command inCommand)
        {
            try
            {
                if (inCommand != null && inCommand.MetaData != null && inCommand.MetaData.Length > 0)
                {
                    // Test storage is created lazily on the first non-shutdown command. Incoming
                    // requests are merged into the active sets before ExecuteCommands walks those
                    // sets, so the new ones get timers in the same pass.
                    if (inCommand.MetaData != "shutdown")
                    {
                        //Make sure we have a place to put the results.
                        if (Results.Instance.CurrentTestResults == null)
                            Results.Instance.CurrentTestResults = new SerializableDictionary<string, TorteBex.Data.Response.EmailTestResponse>();

                        Results.BuildIncomingTestRequests(inCommand.MetaData);
                        Results.UpdateActiveTestRequests();
                        Results.UpdateActiveAttributeRequests();
                        ExecuteCommands(inCommand);
                    }
                    else
                    {
                        // Set the flag before ExecuteCommands exits the message loop, so
                        // SocketListener stops looping after its next accept.
                        server.ShutdownReceived = true;
                        ExecuteCommands(inCommand);
                    }
                }
                else
                {
                    log.WriteLine("server_NewCommandReceived: empty command received");
                }
            }
            catch (Exception e)
            {
                StackTrace err = new StackTrace(true);
                StackFrame frame = err.GetFrame(1);

                string newErr = "PARAMETER_ERROR: " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n"; 
                newErr = newErr + ")";
                log.WriteLine(newErr);
            }
        }
        #endregion

        /// <summary>
        /// Method to start a background (timer) thread to execute incoming commands from the Server.
        /// </summary>
        /// <param name="inCommand">The socket server command representing the stuff to be executed.</param>
        public void ExecuteCommands(SocketServer.Command inCommand)
        {
            // commandList only collects the error text locally; nothing is returned or sent from
            // it.
            ArrayList commandList = new ArrayList();

            try
            {
                if (inCommand.MetaData == "shutdown")
                {
                    Shutdown();
                }
                else
                {
                    //Start the delay timers for every active test and attribute request
                    foreach (Data.Request.EmailTestRequest thisTest in Results.Instance.ActiveTestRequests.Values)
                    {
                        // Called for every active test on every command. EmailRequest creates a
                        // timer only when none exists, so repeated calls do not stack timers.
                        this.EmailRequest(thisTest.EmailTest[0].testId);
                    }

                    foreach (EmailAttributeRequest thisCommand in Results.Instance.ActiveAttributeRequests.Values)
                    {
                        // Only these two attribute command names are dispatched; any other
                        // attribute command stays active but never gets a timer.
                        switch (thisCommand.Command)
                        {
                            case "email_custom_subject_filter":
                                EmailSubjectFilter(thisCommand.OriginalCommand);
                                break;
                            case "email_folder_message_count":
                                EmailMessageCount(thisCommand.OriginalCommand);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StackTrace err = new StackTrace(true);
                StackFrame frame = err.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n");

                String newErr = "PARAMETER_ERROR: " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n"; 
                commandList.Insert(0, newErr);
            }
        }

        #region Attribute Methods

        /// <summary>
        /// inKey is the full original command text; it is both the dictionary key and the input to
        /// the command parser.
        /// </summary>
        public void EmailMessageCount(string inKey)
        {
            int sleepDuration = this.AttributeTimeout;
            // The timer period, in seconds; AttributeTimeout when the request's Delay is 1 or less.
            int timeout = 30;
            double currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);

            if (Results.Instance.ActiveAttributeRequests.ContainsKey(inKey) && Results.Instance.ActiveAttributeRequests[inKey].ActiveFlag == true)
            {
                if (Results.Instance.ActiveAttributeRequests[inKey].State == TorteBex.Data.EmailAttributeRequest.STATE.NEW)
                {
                    //this is a new request, create the delay timer
                    if (Results.Instance.ActiveAttributeRequests[inKey].Delay <= 1) timeout = sleepDuration / 1000; //handle "non-value" delay

                    // LastRunTime is set here so the retry branch below and the tick handler
                    // measure elapsed time from timer creation.
                    Results.Instance.ActiveAttributeRequests[inKey].LastRunTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);

                    //extend timeout a bit to account for response processing time
                    if ((timeout * 1000) < sleepDuration) sleepDuration = sleepDuration + ((timeout * 1000) / 2);

                    // The delegate and the timer are created once per request and then reused.
                    // Later commands for the same key reach only the retry branch below.
                    if (Results.Instance.ActiveAttributeRequests[inKey].AttributeTimerDelegate == null)
                        Results.Instance.ActiveAttributeRequests[inKey].AttributeTimerDelegate = new TimerCallback(EmailMessageCountDelayTimerTick);

                    if (Results.Instance.ActiveAttributeRequests[inKey].DelayTimer == null)
                    {
                        ArrayList parsedCommand = CommandParser.ParseCommand_email_folder_message_count(inKey);
                        // parsedCommand[1] is the folder name. The first tick comes after 200 ms,
                        // then one every timeout × 1000 ms; with the default 30 that is every
                        // 30000 ms.
                        Results.Instance.ActiveAttributeRequests[inKey].DelayTimer = new Timer(Results.Instance.ActiveAttributeRequests[inKey].AttributeTimerDelegate
                        , new EmailAttributeState(inKey, parsedCommand[1].ToString(), "", currTime, timeout * 1000), 200, timeout * 1000);
                    }
                }
                else
                {
                    //this is a retry on this order, check elapsed time...
                    if ((currTime - Results.Instance.ActiveAttributeRequests[inKey].LastRunTime) >= Results.Instance.ActiveAttributeRequests[inKey].Delay)
                    {
                        //we have timed out processing this stuff, below handles the final case of error reporting and completing the request
                        if (Results.Instance.ActiveAttributeRequests[inKey].State == TorteBex.Data.EmailAttributeRequest.STATE.NEW || Results.Instance.ActiveAttributeRequests[inKey].State == TorteBex.Data.EmailAttributeRequest.STATE.IN_PROCESS)
                        {
                            // A timed-out count is recorded as "0" with the current time, so the
                            // server still gets one value for this cycle.
                            Results.UpdateEmailFolderMessageCount(Results.Instance.ActiveAttributeRequests[inKey].OriginalCommand, "0", Encoding.ConvertToUnixTimestamp(DateTime.UtcNow).ToString());
                            log.WriteLine("DelayReached: Step " + TorteBex.Data.Results.Instance.ActiveAttributeRequests[inKey].Command + " Timed out " + DateTime.UtcNow.ToString("h:mm:ss.fff"));
                        }
                        // Resetting to NEW makes the next timer tick run the count again
                        // immediately instead of waiting out the interval.
                        Results.Instance.ActiveAttributeRequests[inKey].State = TorteBex.Data.EmailAttributeRequest.STATE.NEW;
                    }
                }
            }
        }

        /// <summary>
            /// This is the method that will be called on a regular basis to handle checking for new test
            /// requests while the Delay is not yet exhausted.
            /// This method will be called based on the sleepDuration value.  It is a repeating timer,
            /// 
            /// </summary>
            /// <param name="stateInfo">State object passed by custom timer invoker</param>
        public void EmailMessageCountDelayTimerTick(object stateInfo)
        {
            // Runs on a thread-pool thread. Overlapping ticks for the same request can run at
            // once, since the timer does not wait for a previous callback to finish.
            double currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
            EmailAttributeState thisState = (EmailAttributeState)stateInfo;
            int sleepTime;

            try
            {
                //only run if this test has not completed previously
                if (Results.Instance.ActiveAttributeRequests.ContainsKey(thisState.CommandText) && Results.Instance.ActiveAttributeRequests[thisState.CommandText].ActiveFlag == true)
                {
                    //perform additional check to verify that time since last check is approximately equal to the sleep duration interval.
                    //   this is due to what happens in the UpdateTest request scenario,
                    //   when an additional test request comes in before the prvious one completes, it causes a small pause before the timer event is fired
                    //   (it is a reset of the timer)
                    if (Results.Instance.ActiveAttributeRequests[thisState.CommandText].State == TorteBex.Data.EmailAttributeRequest.STATE.NEW)
                    {
                        //Proceed with Execution
                        Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.IN_PROCESS;
                        // State moves to IN_PROCESS before the count runs, so a tick that overlaps
                        // this one takes the elapsed-time branch instead of starting a second
                        // count.
                        ExecuteStep_email_folder_message_count(new EmailAttributeState(thisState.CommandText, thisState.Folder, "", currTime, thisState.SleepDuration));
                    }
                    else if ((currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime) >= (thisState.SleepDuration / 1000))
                    {
                        //if current time is equal to or greater than last run time + sleep duration, proceed with execution
                        Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.IN_PROCESS;
                        currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                        ExecuteStep_email_folder_message_count(new EmailAttributeState(thisState.CommandText, thisState.Folder, "", currTime, thisState.SleepDuration));
                    }
                    else
                    {
                        // The cast to int happens before the multiply, so whole seconds are kept.
                        // For example, with 30 s and 12.4 s elapsed this gives (int)17.6 = 17,
                        // times 1000 = 17000 ms.
                        sleepTime = (int)((thisState.SleepDuration / 1000) - (currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime)) * 1000;
                        // With a non-negative elapsed time, sleepTime never exceeds SleepDuration;
                        // it equals it only if less than a second has passed, as (int)(30 - 0.5) =
                        // 29 shows.
                        if (sleepTime < thisState.SleepDuration)
                        {
                            Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.IN_PROCESS;
                            //If current time is not equal to or greater than (last run time + sleep duration), then there
                            //   has been an interruption...
                            //pause until the sleep time has passed
                            Thread.Sleep((int)((thisState.SleepDuration / 1000) - (currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime)) * 1000);

                            //execute a different handler for timeouts now...
                            this.HandleEmailStepTimeout(thisState.CommandText, -1, Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime, true, stateInfo);

                            log.WriteLine("EmailMessageCountDelayTimerTick Run due to additional call from agent: " + (currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime).ToString());

                            //track that the previous test has completed...
                            currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                            ExecuteStep_email_folder_message_count(new EmailAttributeState(thisState.CommandText, thisState.Folder, "",  currTime, thisState.SleepDuration));
                        }
                        else
                        {
                            log.WriteLine("EmailMessageCountDelayTimerTick sleepTime ignored: " + (currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime).ToString());
                        }
                    }
                }
                else
                {
                    log.WriteLine("EmailMessageCountDelayTimerTick has been deactivated: " + thisState.CommandText);
                }
            }
            catch (ThreadAbortException err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }
            catch (Exception err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }

        }

        /// <summary>
        /// The result key is "command:timestamp". When a result already exists for that key,
        /// nothing is recorded and the state stays IN_PROCESS, so the elapsed-time branch of the
        /// tick runs the next attempt.
        /// </summary>
        public void ExecuteStep_email_folder_message_count(object state)
        {
            EmailAttributeState thisState = (EmailAttributeState)state;

            try
            {
                // The count is a string from the Outlook tool and is stored as given.
                string count = ot.GetMessageCountForFolder(thisState.Folder);
                log.WriteLine("ExecuteStep_email_folder_message_count: Folder count: " + thisState.Folder + " = " + count);

                string timestamp = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow).ToString();
                if (!Results.Instance.CurrentAttributeResults.ContainsKey(thisState.CommandText + ":" + timestamp))
                {
                    Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.COMPLETE;
                    Results.UpdateEmailFolderMessageCount(thisState.CommandText, count, timestamp);
                }
                
            }
            catch (Exception e)
            {
                StackTrace err = new StackTrace(true);
                StackFrame frame = err.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n");
                // ERROR is not NEW, so later ticks go through the elapsed-time branch and retry
                // once the interval has passed.
                Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.ERROR;
            }
        }            

        /// <summary>
        /// Same timer setup as EmailMessageCount, but a timed-out filter records no result. The
        /// retry branch below only resets the state to NEW.
        /// </summary>
        public void EmailSubjectFilter(string inKey)
        {
            int sleepDuration = this.AttributeTimeout;
            int timeout = 30;
            double currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);

            if (Results.Instance.ActiveAttributeRequests.ContainsKey(inKey) && Results.Instance.ActiveAttributeRequests[inKey].ActiveFlag == true)
            {
                if (Results.Instance.ActiveAttributeRequests[inKey].State == TorteBex.Data.EmailAttributeRequest.STATE.NEW)
                {
                    //this is a new request, create the delay timer
                    if (Results.Instance.ActiveAttributeRequests[inKey].Delay <= 1) timeout = sleepDuration / 1000; //handle "non-value" delay

                    Results.Instance.ActiveAttributeRequests[inKey].LastRunTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);

                    //extend timeout a bit to account for response processing time
                    if ((timeout * 1000) < sleepDuration) sleepDuration = sleepDuration + ((timeout * 1000) / 2);

                    if (Results.Instance.ActiveAttributeRequests[inKey].AttributeTimerDelegate == null)
                        Results.Instance.ActiveAttributeRequests[inKey].AttributeTimerDelegate = new TimerCallback(EmailSubjectFilterDelayTimerTick);

                    if (Results.Instance.ActiveAttributeRequests[inKey].DelayTimer == null)
                    {
                        ArrayList parsedCommand = CommandParser.ParseCommand_email_custom_subject_filter(inKey);
                        // parsedCommand[1] is the folder and parsedCommand[2] the subject filter;
                        // the command must parse into at least three items.
                        Results.Instance.ActiveAttributeRequests[inKey].DelayTimer = new Timer(Results.Instance.ActiveAttributeRequests[inKey].AttributeTimerDelegate
                        , new EmailAttributeState(inKey, parsedCommand[1].ToString(), parsedCommand[2].ToString(), currTime, timeout * 1000), 200, timeout * 1000);
                    }
                }
                else
                {
                    //this is a retry on this order, check elapsed time...
                    if ((currTime - Results.Instance.ActiveAttributeRequests[inKey].LastRunTime) >= Results.Instance.ActiveAttributeRequests[inKey].Delay)
                    {
                        // Unlike the message count, no placeholder result is written on timeout.
                        Results.Instance.ActiveAttributeRequests[inKey].State = TorteBex.Data.EmailAttributeRequest.STATE.NEW;
                    }
                }
            }
        }

        /// <summary>
            /// This is the method that will be called on a regular basis to handle checking for new test
            /// requests while the Delay is not yet exhausted.
            /// This method will be called based on the sleepDuration value.  It is a repeating timer,
            /// 
            /// </summary>
            /// <param name="stateInfo">State object passed by custom timer invoker</param>
        public void EmailSubjectFilterDelayTimerTick(object stateInfo)
        {
            // Same scheduling rules as EmailMessageCountDelayTimerTick, with the filter carried
            // through in the state.
            double currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
            EmailAttributeState thisState = (EmailAttributeState)stateInfo;
            int sleepTime;

            try
            {
                //only run if this test has not completed previously
                if (Results.Instance.ActiveAttributeRequests.ContainsKey(thisState.CommandText) && Results.Instance.ActiveAttributeRequests[thisState.CommandText].ActiveFlag == true)
                {
                    //perform additional check to verify that time since last check is approximately equal to the sleep duration interval.
                    //   this is due to what happens in the UpdateTest request scenario,
                    //   when an additional test request comes in before the prvious one completes, it causes a small pause before the timer event is fired
                    //   (it is a reset of the timer)
                    if (Results.Instance.ActiveAttributeRequests[thisState.CommandText].State == TorteBex.Data.EmailAttributeRequest.STATE.NEW)
                    {
                        //Proceed with Execution
                        Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.IN_PROCESS;
                        // IN_PROCESS is set first so an overlapping tick does not start a second
                        // search.
                        ExecuteStep_email_custom_subject_filter(new EmailAttributeState(thisState.CommandText, thisState.Folder, thisState.Filter, currTime, thisState.SleepDuration));
                    }
                    else if ((currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime) >= (thisState.SleepDuration / 1000))
                    {
                        //if current time is equal to or greater than last run time + sleep duration, proceed with execution
                        Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.IN_PROCESS;
                        currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                        ExecuteStep_email_custom_subject_filter(new EmailAttributeState(thisState.CommandText, thisState.Folder, thisState.Filter, currTime, thisState.SleepDuration));
                    }
                    else
                    {
                        // Same whole-second arithmetic as the message count tick, e.g. (int)(30 -
                        // 12.4) × 1000 = 17000 ms.
                        sleepTime = (int)((thisState.SleepDuration / 1000) - (currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime)) * 1000;
                        if (sleepTime < thisState.SleepDuration)
                        {
                            Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.IN_PROCESS;
                            //If current time is not equal to or greater than (last run time + sleep duration), then there
                            //   has been an interruption...
                            //pause until the sleep time has passed
                            Thread.Sleep((int)((thisState.SleepDuration / 1000) - (currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime)) * 1000);

                            //execute a different handler for timeouts now...
                            this.HandleEmailStepTimeout(thisState.CommandText, -1, Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime, true, stateInfo);

                            log.WriteLine("EmailSubjectFilterDelayTimerTick Run due to additional call from agent: " + (currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime).ToString());

                            //track that the previous test has completed...
                            currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                            ExecuteStep_email_custom_subject_filter(new EmailAttributeState(thisState.CommandText, thisState.Folder, thisState.Filter, currTime, thisState.SleepDuration));
                        }
                        else
                        {
                            log.WriteLine("EmailSubjectFilterDelayTimerTick sleepTime ignored: " + (currTime - Results.Instance.ActiveAttributeRequests[thisState.CommandText].LastRunTime).ToString());
                        }
                    }
                }
                else
                {
                    log.WriteLine("EmailSubjectFilterDelayTimerTick has been deactivated: " + thisState.CommandText);
                }
            }
            catch (ThreadAbortException err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }
            catch (Exception err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }

        }

        /// <summary>
        /// A result is stored only when something matches. On "NO_MATCHES" the state stays
        /// IN_PROCESS, and the search repeats once the interval has passed since LastRunTime.
        /// </summary>
        public void ExecuteStep_email_custom_subject_filter(object state)
        {
            EmailAttributeState thisState = (EmailAttributeState)state;

            try
            {
                String test = ot.GetEmailSubjectFilter(thisState.Folder, thisState.Filter);
                string timestamp = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow).ToString();

                // This compares against the literal "NO_MATCHES" string returned by the Outlook
                // tool.
                if (test != "NO_MATCHES")
                {
                    Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.COMPLETE;
                    // The stored timestamp is taken again here, so it can differ slightly from the
                    // unused timestamp above.
                    Results.UpdateEmailCustomSubjectFilter(thisState.CommandText, test, Encoding.ConvertToUnixTimestamp(DateTime.UtcNow).ToString());
                }                

            }
            catch (Exception e)
            {
                StackTrace err = new StackTrace(true);
                StackFrame frame = err.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n");
                Results.Instance.ActiveAttributeRequests[thisState.CommandText].State = TorteBex.Data.EmailAttributeRequest.STATE.ERROR;
            }
        }            

        #endregion

        #region Round Trip Methods

        /// <summary>
        /// Handle the initial request
        /// </summary>
        /// <param name="inTestId"></param>
        public void EmailRequest(string inTestId)
        {
            // The delay is in seconds; a missing or non-numeric delay on EmailTest[0] means 30.
            int outerDelay = 30; //default delay of 30 seconds between test runs, replaced by the test's own delay when set

            if (Results.Instance.ActiveTestRequests.ContainsKey(inTestId) && Results.Instance.ActiveTestRequests[inTestId].ActiveFlag == true)
            {
                if (int.TryParse(Results.Instance.ActiveTestRequests[inTestId].EmailTest[0].delay, out outerDelay) == false)
                { outerDelay = 30; } //handle "non-value" delay

                if (Results.Instance.ActiveTestRequests[inTestId].emailTestTimerDelegate == null)
                    Results.Instance.ActiveTestRequests[inTestId].emailTestTimerDelegate = new TimerCallback(EmailTestDelayTimerTick);

                // Each test gets one repeating timer that is never replaced while it exists. With
                // a delay of 45, it fires after 200 ms and then every 45000 ms.
                if (Results.Instance.ActiveTestRequests[inTestId].EmailTest[0].DelayTimer == null)
                {
                    Results.Instance.ActiveTestRequests[inTestId].EmailTest[0].DelayTimer = new Timer(Results.Instance.ActiveTestRequests[inTestId].emailTestTimerDelegate
                    , new EmailTestItemState(inTestId, -1, outerDelay * 1000), 200, outerDelay * 1000);
                }
            }
        }

        /// <summary>
        /// This is the method that will be called on a regular basis to handle checking for new test
        /// requests while the Delay is not yet exhausted.
        /// This method will be called based on the sleepDuration value.  It is a repeating timer,
        /// 
        /// </summary>
        /// <param name="stateInfo">State object passed by custom timer invoker</param>
        public void EmailTestDelayTimerTick(object stateInfo)
        {
            // Each tick either starts a run (state NEW), closes the previous run and starts a new
            // one (delay elapsed), or waits out the remaining time.
            double currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
            EmailTestItemState thisState = (EmailTestItemState)stateInfo;
            int sleepTime;

            try
            {
                //only run if this test has not completed previously
                if (Results.Instance.ActiveTestRequests.ContainsKey(thisState.TestId) && Results.Instance.ActiveTestRequests[thisState.TestId].ActiveFlag == true)
                {

                    //perform additional check to verify that time since last check is approximately equal to the sleep duration interval.
                    //   this is due to what happens in the UpdateTest request scenario,
                    //   when an additional test request comes in before the prvious one completes, it causes a small pause before the timer event is fired
                    //   (it is a reset of the timer)
                    if (Results.Instance.ActiveTestRequests[thisState.TestId].EmailTest[0].State == TorteBex.Data.Request.STATE.NEW)
                    {
                        //Proceed with Execution
                        ExecuteTest(new EmailTestItemState(thisState.TestId, currTime, thisState.TestDelay));
                    }
                    else if ((currTime - Results.Instance.ActiveTestRequests[thisState.TestId].EmailTest[0].LastRunTime) >= (thisState.TestDelay/1000))
                    {
                        //the delay has passed since the last run: close out the previous run and start again
                        this.HandleEmailStepTimeout(thisState.TestId, -1, Results.Instance.ActiveTestRequests[thisState.TestId].EmailTest[0].LastRunTime, true, stateInfo);

                        //track that the previous test has completed...
                        currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                        ExecuteTest(new EmailTestItemState(thisState.TestId, currTime, thisState.TestDelay));
                    }
                    else
                    {
                        //something bad has happened with the timer, if sleepTime < thisState.SleepDuration (the sleep duration internal to "this" state)...
                        sleepTime = (int)((thisState.TestDelay / 1000) - (currTime - Results.Instance.ActiveTestRequests[thisState.TestId].EmailTest[0].LastRunTime))*1000;
                        if (sleepTime < thisState.TestDelay)
                        {
                            //pause for the necessary time
                            Thread.Sleep((int)((thisState.TestDelay / 1000) - (currTime - Results.Instance.ActiveTestRequests[thisState.TestId].EmailTest[0].LastRunTime)) * 1000);

                            //execute a different handler for timeouts now...
                            this.HandleEmailStepTimeout(thisState.TestId, -1, Results.Instance.ActiveTestRequests[thisState.TestId].EmailTest[0].LastRunTime, true, stateInfo);

                            log.WriteLine("EmailTestDelayTimerTick Run due to additional call from agent: " + (currTime - Results.Instance.ActiveTestRequests[thisState.TestId].EmailTest[0].LastRunTime).ToString());

                            //track that the previous test has completed...
                            currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                            ExecuteTest(new EmailTestItemState(thisState.TestId, currTime, thisState.TestDelay));
                        }
                        else
                        {
                            log.WriteLine("EmailTestDelayTimerTick sleepTime ignored: " + (currTime - Results.Instance.ActiveTestRequests[thisState.TestId].EmailTest[0].LastRunTime).ToString());
                        }
                    }
                }
                else
                {
                    log.WriteLine("Test has been deactivated: " + thisState.TestId);
                }
            }
            catch (ThreadAbortException err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }
            catch (Exception err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }
            
        }

        /// <summary>
        /// This COULD cause some massive case of multiple exectutions...
        /// </summary>
        /// <param name="stateInfo"></param>
        private void ExecuteTest(object stateInfo)
        {
            // Step timeouts are in seconds, default 60, and are re-read for every step because a
            // failed parse would otherwise leave the previous step's value.
            int stepTimeout = 60;
            EmailTestItemState state = (EmailTestItemState)stateInfo;
            try
            {
                Results.Instance.ActiveTestRequests[state.TestId].EmailTest[0].State = Data.Request.STATE.IN_PROCESS;
                Results.Instance.ActiveTestRequests[state.TestId].EmailTest[0].LastRunTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                for (int stepCounter = 0; stepCounter <= Results.Instance.ActiveTestRequests[state.TestId].EmailStep.GetUpperBound(0); stepCounter++)
                {
                    double stepStartTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                    if (int.TryParse(Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].timeout, out stepTimeout) == false)
                    { stepTimeout = 60; } //handle "non-value" timeout

                    if (Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].emailStepTimerDelegate == null)
                        Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].emailStepTimerDelegate = new TimerCallback(EmailStepDelayTimerTick);

                    // The previous cycle's step timer is disposed and dropped here, before a new
                    // one is created for this cycle.
                    Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].stepTimeout?.Dispose();
                    Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].stepTimeout = null;
                    
                    // Ticks always pass the current time, so this branch is the one taken from the
                    // delay tick. The else branch uses LastRunTime, which was set a moment
                    // earlier.
                    if (state.TestStartTime > 0) //New EmailTestRequest
                    { 
                        // Each step's timer fires after 200 ms and then every step timeout, e.g.
                        // 60 s gives 60000 ms. All steps of a test are scheduled together; their
                        // order of execution is not enforced.
                        Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].stepTimeout = new Timer(Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].emailStepTimerDelegate
                            , new EmailStepItemState(Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].Command, state.TestId, state.TestDelay
                            ,state.TestStartTime, stepCounter, stepStartTime, stepTimeout * 1000
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].stepId, Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].stepNum
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].EmailStepItem[0].stepItemId
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].EmailStepItem[1].stepItemId
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].EmailStepItem[2].stepItemId
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].EmailStepItem[3].stepItemId), 200, stepTimeout * 1000);
                    }
                    else
                    {
                        Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].stepTimeout = new Timer(Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].emailStepTimerDelegate
                            , new EmailStepItemState(Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].Command, state.TestId, state.TestDelay
                            ,Results.Instance.ActiveTestRequests[state.TestId].EmailTest[0].LastRunTime, stepCounter, stepStartTime, stepTimeout * 1000
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].stepId, Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].stepNum
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].EmailStepItem[0].stepItemId
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].EmailStepItem[1].stepItemId
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].EmailStepItem[2].stepItemId
                            , Results.Instance.ActiveTestRequests[state.TestId].EmailStep[stepCounter].EmailStepItem[3].stepItemId), 200, stepTimeout * 1000);
                    }
                }

            }
            catch (ThreadAbortException err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }
            catch (Exception err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }
        }

        /// <summary>
        /// A step sends only from state NEW and then moves to IN_PROCESS. Later ticks of the same
        /// timer do nothing until HandleEmailStepTimeout resets the step to NEW.
        /// </summary>
        public void EmailStepDelayTimerTick(object stateInfo)
        {
            double currTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
            EmailStepItemState thisState = (EmailStepItemState)stateInfo;

            try
            {
                // This throws KeyNotFoundException, which is caught and logged below, if the test
                // was removed while its step timers still run.
                if (Results.Instance.ActiveTestRequests[thisState.TestId].EmailStep[thisState.StepIndex].State == TorteBex.Data.Request.STATE.NEW)
                {
                    Results.Instance.ActiveTestRequests[thisState.TestId].EmailStep[thisState.StepIndex].LastRunTime = Encoding.ConvertToUnixTimestamp(DateTime.UtcNow);
                    Results.Instance.ActiveTestRequests[thisState.TestId].EmailStep[thisState.StepIndex].State = TorteBex.Data.Request.STATE.IN_PROCESS;

                    if ((currTime - Results.Instance.ActiveTestRequests[thisState.TestId].EmailStep[thisState.StepIndex].LastRunTime) <= (thisState.Timeout / 1000))
                    {
                        ExecuteStep_email_roundtrip(new EmailStepItemState(thisState.OriginalCommand, thisState.TestId, thisState.TestDelay, thisState.TestStartTime, thisState.StepIndex, currTime, thisState.Timeout
                           , thisState.StepId, thisState.StepNum, thisState.TimeKey, thisState.SizeKey, thisState.HopCountKey, thisState.StatusKey));
                    }
                }
            }
            catch (ThreadAbortException err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }
            catch (Exception err)
            {
                StackTrace stackTrace = new StackTrace(true);
                StackFrame frame = stackTrace.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + err.Message + "\r\n");
            }
        }

        /// <summary>
        /// Result keys must be "testId:responseTag"; a key without ':' makes Substring throw. All
        /// callers shown pass IsTestDelay true and inStepIndex -1, so the step-specific branch is
        /// not reached from this file. An inTestId that names no active test, such as an
        /// attribute command's text, changes nothing.
        /// </summary>
        private void HandleEmailStepTimeout(string inTestId, int inStepIndex, double inCompletedTime, bool IsTestDelay, object stateInfo)
        {
            // A held result of this test, open or closed and waiting to be collected, is handled
            // here; only when none is held do every step and the test go back to NEW, whatever
            // other tests' results are held.
            bool resultHandled = false;
            if (TorteBex.Data.Results.Instance.CurrentTestResults.Count > 0)
            {
                foreach (string thisResult in TorteBex.Data.Results.Instance.CurrentTestResults.Keys)
                {
                    string thisTestId = thisResult.Substring(0, thisResult.IndexOf(":"));
                    string thisResponseTag = thisResult.Substring(thisResult.IndexOf(":") + 1);

                    if (inTestId == thisTestId)
                    {
                        resultHandled = true;
                        if (IsTestDelay == true) //this is a "whole test" error timeout
                        {
                            // Only results not yet closed are processed; a non-null completedTime
                            // means the cycle was already finalized.
                            if (TorteBex.Data.Results.Instance.CurrentTestResults[thisResult].completedTime == null)
                            {
                                for (int stepCounter = 0; stepCounter <= TorteBex.Data.Results.Instance.CurrentTestResults[thisResult].EmailStep.GetUpperBound(0); stepCounter++)
                                {
                                    //only force a step timeout on steps not already executed during this test request / cycle
                                    //the timeout is assumed due to not only getting back a bogus response but also a very bogus response (size is still 0).
                                    if (TorteBex.Data.Results.Instance.CurrentTestResults[thisResult].EmailStep[stepCounter].EmailStepItem == null
                                        || TorteBex.Data.Results.Instance.CurrentTestResults[thisResult].EmailStep[stepCounter].EmailStepItem[(int)Results.ROUNDTRIPVALUE.STATUS].value == null
                                        || TorteBex.Data.Results.Instance.CurrentTestResults[thisResult].EmailStep[stepCounter].EmailStepItem[(int)Results.ROUNDTRIPVALUE.STATUS].value == ((int)Results.ROUNDTRIPSTATUS.IN_PROGRESS).ToString())
                                    {
                                        //record the timeout and move to next result
                                        TorteBex.Data.Results.UpdateEmailRoundTrip(thisTestId,
                                            TorteBex.Data.Results.Instance.ActiveTestRequests[thisTestId].EmailStep[stepCounter].stepId
                                            , TorteBex.Data.Results.Instance.ActiveTestRequests[thisTestId].EmailStep[stepCounter].stepNum
                                            , TorteBex.Data.Results.Instance.ActiveTestRequests[thisTestId].EmailStep[stepCounter].EmailStepItem[0].stepItemId
                                            , "0", TorteBex.Data.Results.Instance.ActiveTestRequests[thisTestId].EmailStep[stepCounter].EmailStepItem[1].stepItemId, "0"
                                            , TorteBex.Data.Results.Instance.ActiveTestRequests[thisTestId].EmailStep[stepCounter].EmailStepItem[2].stepItemId, "0"
                                            , TorteBex.Data.Results.Instance.ActiveTestRequests[thisTestId].EmailStep[stepCounter].EmailStepItem[3].stepItemId
                                            , "1", thisResponseTag, inCompletedTime);
                                        // Both branches reset the step to NEW so the next cycle
                                        // sends it again.
                                        TorteBex.Data.Results.Instance.ActiveTestRequests[inTestId].EmailStep[stepCounter].State = Data.Request.STATE.NEW;
                                    }
                                    else
                                    {
                                        //no timeout... move along and reset the state
                                        TorteBex.Data.Results.Instance.ActiveTestRequests[inTestId].EmailStep[stepCounter].State = Data.Request.STATE.NEW;
                                    }
                                }

                                //mark the test response and its completion time
                                TorteBex.Data.Results.Instance.CurrentTestResults[thisResult].EmailTest[0].EmailTestItem[(int)Results.ROUNDTRIPVALUE.STATUS].value = "0";
                                // Rounded up to whole seconds, e.g. 1000.2 becomes "1001".
                                TorteBex.Data.Results.Instance.CurrentTestResults[thisResult].completedTime = Math.Ceiling(inCompletedTime).ToString();
                                TorteBex.Data.Results.Instance.ActiveTestRequests[inTestId].EmailTest[0].State = Data.Request.STATE.NEW;
                            }
                        }
                        else //this is a "step specific" error timeout
                        {
                            TorteBex.Data.Results.Instance.ActiveTestRequests[inTestId].EmailStep[inStepIndex].State = Data.Request.STATE.ERROR;
                        }
                    }
                }
            }
            if (!resultHandled && TorteBex.Data.Results.Instance.ActiveTestRequests.ContainsKey(inTestId))
            {
                //CASE: Timeout and the Outlook Agent never did respond for the step...
                //Update the ActiveTestRequests to state = NEW so a rerun will occur...
                for (int stepCounter = 0; stepCounter <= TorteBex.Data.Results.Instance.ActiveTestRequests[inTestId].EmailStep.GetUpperBound(0); stepCounter++)
                {
                    TorteBex.Data.Results.Instance.ActiveTestRequests[inTestId].EmailStep[stepCounter].State = TorteBex.Data.Request.STATE.NEW;
                } 
                TorteBex.Data.Results.Instance.ActiveTestRequests[inTestId].EmailTest[0].State = Data.Request.STATE.NEW;
            }

        }

        /// <summary>
        /// This is the actual calling of the PLUGIN subroutine (dll class).... could be elevated to a "root timeout" that equates to some minimum time in between attempts via delay settings...
        /// </summary>
        /// <param name="state"></param>
        public void ExecuteStep_email_roundtrip(object state)
        {
            EmailStepItemState thisState = (EmailStepItemState)state;
            ArrayList parsedStepCommand = new ArrayList();

            try
            {
                // parsedStepCommand[1] to [3] are recipient, subject and size; fewer than four
                // items throws and is only logged.
                parsedStepCommand = CommandParser.ParseCommand_email_roundtrip(thisState.OriginalCommand);
                if (parsedStepCommand.Count > 0)
                {
                    // The tag is "TestID:" followed by the test id, step id, step number, the four
                    // item ids and the test start time, joined with ':'. It rides along with the
                    // sent message so replies can be matched to this cycle.
                    string responseTag = "TestID:" + thisState.TestId + ":" + thisState.StepId + ":" + thisState.StepNum + ":" + thisState.TimeKey + ":" + thisState.SizeKey + ":" + thisState.HopCountKey + ":" + thisState.StatusKey + ":" + thisState.TestStartTime.ToString();

                    //Send the messages and make this response conditional...
                    string to = parsedStepCommand[1].ToString();
                    string subject = parsedStepCommand[2].ToString();
                    int size = -1;
                    // On failure TryParse sets size to 0, so the -1 above never survives a failed
                    // parse.
                    int.TryParse(parsedStepCommand[3].ToString(), out size);
                    // AttachmentFile comes from configuration and may be null when that setting is
                    // missing.
                    ot.SendReceiveMessages(to, subject, responseTag, size, AttachmentFile);
                }
            }
            catch (Exception e)
            {
                StackTrace err = new StackTrace(true);
                StackFrame frame = err.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n");

                string newErr = "PARAMETER_ERROR: " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n";
                // The error is only added to this local list; it is not returned.
                parsedStepCommand.Insert(0, newErr);
            }
        }

        #endregion

        #region Mail Checking

        /// <summary>
        /// Get the required configuration settings.
        /// These are used for connecting to the server, setting debug status, and setting log button states.
        /// </summary>
        public void GetConfiguration()
        {
            // The settings are read in order, and the first missing or non-numeric value throws.
            // Everything after it stays at its default (0 or null) and the failure is only logged.
            try
            {
                CheckInboxInterval = (Int32.Parse(ConfigurationManager.AppSettings.Get("CheckInboxInterval")));
                // The config value is in seconds and is stored in milliseconds, e.g. 30 becomes
                // 30000.
                AttributeTimeout = (Int32.Parse(ConfigurationManager.AppSettings.Get("AttributeTimeout")) * 1000);
                AttachmentFile = ConfigurationManager.AppSettings.Get("AttachmentFile");
                KeepSentMail = Int32.Parse(ConfigurationManager.AppSettings.Get("KeepSentMail"));
                KeepDeletedMail = Int32.Parse(ConfigurationManager.AppSettings.Get("KeepDeletedMail"));
                WriteLogTo = WriteLogTo ?? ConfigurationManager.AppSettings.Get("WriteLogTo");
                // Read last, so a bad value in any earlier numeric setting leaves MaxLogSize at 0.
                MaxLogSize = long.Parse(ConfigurationManager.AppSettings.Get("MaxLogSize"));
            }
            catch (Exception e)
            {
                StackTrace err = new StackTrace(true);
                StackFrame frame = err.GetFrame(1);
                log.WriteLine("Error in " + frame.GetMethod().Name + "(" + frame.GetFileName() + " - Line#" + frame.GetFileLineNumber() + "): " + e.Message + "\r\n");
            }
        }

        public void ShutDown()
        {
            log.WriteLine("TorteBex EmailDelegate Stopped");
        }

        #endregion

    }
}
