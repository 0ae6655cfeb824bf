/*
 * Keeps one shared store of email test and attribute requests and their results, and moves data
 * through it in a cycle. BuildIncomingTestRequests parses a command string into the incoming
 * dictionaries, and UpdateActiveTestRequests and UpdateActiveAttributeRequests merge those into
 * the active ones, dropping requests that no longer arrive. UpdateEmailRoundTrip records one
 * step's measurements, creating a zeroed result for the run from its active request on first use,
 * and CompleteTest totals the steps once none is in progress; the two attribute Update methods add
 * plain string results. SerializeResults then writes finished results out and removes them. Every
 * public static method catches and logs its own exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;


using System.Diagnostics;

using System.Xml.Serialization;
using System.Xml;
using System.IO;
using TorteBex.Data;
using TorteBex.Data.Request;
using TorteBex.Data.Response;
using TorteBex.Text;
using TorteBex.Logging;

namespace TorteBex.Data
{
    public sealed class Results
    {
        /// <summary>
        /// Values are used as indexes into the four-item arrays of test and step items: TIME 0,
        /// SIZE 1, HOPCOUNT 2, STATUS 3, the order in which BuildEmptyResulsForTest fills them.
        /// </summary>
        public enum ROUNDTRIPVALUE { TIME, SIZE, HOPCOUNT, STATUS };
        /// <summary>
        /// Stored as text in the STATUS item, so IN_PROGRESS appears as "-1" and COMPLETE as "0";
        /// CompleteTest compares these strings.
        /// </summary>
        public enum ROUNDTRIPSTATUS { IN_PROGRESS = -1, COMPLETE = 0, ERROR = 1 };

        /// <summary>
        /// ASCII record separator control character; it ends each command in the input and each
        /// record in the output of SerializeResults.
        /// </summary>
        public const char RECORD_SEPARATOR = '\x001E';
        /// <summary>
        /// ASCII unit separator control character, placed between the fields of one record.
        /// </summary>
        public const char UNIT_SEPARATOR = '\x001F';

        public Logger log;
        
        /// <summary>
        /// Results keyed by test id, a colon and the test start time, as built in
        /// UpdateEmailRoundTrip; a result leaves this dictionary once SerializeResults has written
        /// it.
        /// </summary>
        public SerializableDictionary<string, EmailTestResponse> CurrentTestResults;
       
        /// <summary>
        /// Rebuilt on each BuildIncomingTestRequests call and keyed by the testId of the request's
        /// first EmailTest.
        /// </summary>
        public SerializableDictionary<string, EmailTestRequest> IncomingTestRequests;
        /// <summary>
        /// Requests that round-trip updates are checked against; keyed like IncomingTestRequests
        /// and kept across calls by UpdateActiveTestRequests, so an existing entry keeps its state.
        /// </summary>
        public SerializableDictionary<string, EmailTestRequest> ActiveTestRequests;

        /// <summary>
        /// Attribute results keyed by command, a colon and the completion time, with the result
        /// string as value; emptied by SerializeResults.
        /// </summary>
        public Dictionary<string, string> CurrentAttributeResults;
        /// <summary>
        /// Keyed by the full command text, which is also each request's OriginalCommand.
        /// </summary>
        public Dictionary<string, EmailAttributeRequest> IncomingAttributeRequests;
        /// <summary>
        /// Merged from the incoming requests by UpdateActiveAttributeRequests; entries keep
        /// LastRunTime and State across merges.
        /// </summary>
        public Dictionary<string, EmailAttributeRequest> ActiveAttributeRequests;

        /// <summary>
        /// Private so that Instance is the only way in. The request dictionaries are not made here;
        /// the Build and Update methods create them on first use, so they are null until then.
        /// </summary>
        private Results()
        {
            log = Logger.Instance;
            CurrentTestResults = new SerializableDictionary<string, EmailTestResponse>();
            CurrentAttributeResults = new SerializableDictionary<string, string>();
        }

        #region Singleton fetch
        /// <summary>
        /// Holds the single instance. The empty static constructor stops the runtime from running
        /// the field initializer early, so the Results object is made on the first read of
        /// Instance, and the type initializer runs it once even across threads.
        /// </summary>
        private class Nested
        {
            static Nested() { }
            internal static readonly Results instance = new Results();
        }

        /// <summary>
        /// Every static method reaches the shared dictionaries through this property.
        /// </summary>
        public static Results Instance
        {
            get
            {
                return Nested.instance;
            }
        }
        #endregion

        /// <summary>
        /// Returns the position of the step in the results for inTestId whose stepId and stepNum
        /// match, or -1. When the run has no results yet, they are built from the active request
        /// first.
        /// </summary>
        private static int GetStepResultsIndex(string inTestId, string inStepId, string inStepNum)
        {
            int cntr = 0;

            int ndx = -1;
            // inTestId is the test id, a colon and the start time, so "T1:500" gives "T1". This
            // line is outside the try, so an id without a colon throws an
            // ArgumentOutOfRangeException to the caller.
            string activeTest = inTestId.Substring(0, inTestId.IndexOf(":"));

            try
            {
                // Recreated if null, so the lookups below never see a null dictionary.
                if (Instance.CurrentTestResults == null)
                {
                    Instance.CurrentTestResults = new SerializableDictionary<string, EmailTestResponse>();
                }
                if (Instance.CurrentTestResults.ContainsKey(inTestId))
                {
                    // GetUpperBound(0) is -1 for an empty step array, so this branch needs at
                    // least one step.
                    if (Instance.CurrentTestResults[inTestId].EmailStep.GetUpperBound(0) >= 0)
                    {
                        foreach (EmailTestResponseEmailStep s in Instance.CurrentTestResults[inTestId].EmailStep)
                        {
                            // The match needs both stepId and stepNum, as in
                            // BuildEmptyResulsForTest, and is against the active request's step at
                            // the same position. This relies on the results holding steps in the
                            // same order as the request.
                            if (Instance.ActiveTestRequests[activeTest].EmailStep[cntr].stepId == inStepId
                               && Instance.ActiveTestRequests[activeTest].EmailStep[cntr].stepNum == inStepNum)
                            {
                                ndx = cntr;
                                break;
                            }
                            cntr++;
                        }
                    }
                    else
                    {
                        Instance.log.WriteLine("Error in GetStepResultsIndex - You are probably debugging the code, this line is normally not hit unless you are.");
                    }

                }
                else
                {
                    // ndx is -1 if no request step has this stepId and stepNum; the empty results
                    // are stored anyway.
                    ndx = BuildEmptyResulsForTest(inTestId, inStepId, inStepNum, activeTest);  // create them based on the active request

                    // Only a log line; the index is still returned and the caller still updates
                    // the step.
                    if (Instance.ActiveTestRequests[activeTest].EmailStep[ndx].State == STATE.COMPLETE)
                    {
                        Instance.log.WriteLine("Error in GetStepResultsIndex - Repeating the same test you are probably debugging the code, this line is normally not hit unless you are.");
                    }
                }
            }
            catch (Exception e)
            {
                // Frame 1 is the method that called this one, so the log names the caller; the
                // file name and line number are only filled when debug symbols are available.
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                           + "): " + e.Message + "\r\n");
                cntr = -1;
            }

            return ndx;
        }

        /// <summary>
        /// Makes a result for inTestId shaped like the active request: one EmailTest with as many
        /// items as the request's, and one step per request step with the same stepId, stepNum and
        /// item count. Returns the index of the step matching inStepId and inStepNum, or -1.
        /// </summary>
        private static int BuildEmptyResulsForTest(string inTestId, string inStepId, string inStepNum, string ActiveTestId)
        {
            int ndx = -1;

            EmailTestResponse d = new EmailTestResponse();
            d.EmailTest = new EmailTestResponseEmailTest[1];
            d.EmailTest[0] = new EmailTestResponseEmailTest();
            d.EmailTest[0].testId = ActiveTestId;
            // Upper bound plus one is the array length.
            int testItemCount = Instance.ActiveTestRequests[ActiveTestId].EmailTest[0].EmailTestItem.GetUpperBound(0) + 1;
            d.EmailTest[0].EmailTestItem = new EmailTestResponseEmailTestEmailTestItem[testItemCount];
            for (int i = 0; i < testItemCount; i++)
            {
                d.EmailTest[0].EmailTestItem[i] = new EmailTestResponseEmailTestEmailTestItem();
            }
            // Only the first four items are filled, in ROUNDTRIPVALUE order, so the request needs
            // at least four test items or an IndexOutOfRangeException ends the build before
            // anything is stored.
            d.EmailTest[0].EmailTestItem[0].testItemId = Instance.ActiveTestRequests[ActiveTestId].EmailTest[0].EmailTestItem[0].testItemId;
            d.EmailTest[0].EmailTestItem[0].value = "0";
            d.EmailTest[0].EmailTestItem[1].testItemId = Instance.ActiveTestRequests[ActiveTestId].EmailTest[0].EmailTestItem[1].testItemId;
            d.EmailTest[0].EmailTestItem[1].value = "0";
            d.EmailTest[0].EmailTestItem[2].testItemId = Instance.ActiveTestRequests[ActiveTestId].EmailTest[0].EmailTestItem[2].testItemId;
            d.EmailTest[0].EmailTestItem[2].value = "0";
            d.EmailTest[0].EmailTestItem[3].testItemId = Instance.ActiveTestRequests[ActiveTestId].EmailTest[0].EmailTestItem[3].testItemId;
            // TIME, SIZE and HOPCOUNT start at "0" and STATUS at "-1", which CompleteTest treats
            // as still running.
            d.EmailTest[0].EmailTestItem[3].value = ((int)ROUNDTRIPSTATUS.IN_PROGRESS).ToString();

            int stepCount = Instance.ActiveTestRequests[ActiveTestId].EmailStep.GetUpperBound(0) + 1;
            d.EmailStep = new EmailTestResponseEmailStep[stepCount];
            int stepItemCount;
            for (int k = 0; k < stepCount; k++)
            {
                d.EmailStep[k] = new EmailTestResponseEmailStep();
                d.EmailStep[k].stepId = Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].stepId;
                d.EmailStep[k].stepNum = Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].stepNum;
                // There is no break, so if several steps match, the last one's index is kept.
                if (inStepId == Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].stepId
                   && inStepNum == Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].stepNum)
                {
                    ndx = k;
                }
                // Each step's item array is sized from that step's item count.
                stepItemCount = Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].EmailStepItem.GetUpperBound(0) + 1;
                d.EmailStep[k].EmailStepItem = new EmailTestResponseEmailStepEmailStepItem[stepItemCount];
                for (int j = 0; j < stepItemCount; j++)
                {
                    d.EmailStep[k].EmailStepItem[j] = new EmailTestResponseEmailStepEmailStepItem();
                }
                // The same four-item rule as the test items applies: each request step needs at
                // least four step items.
                d.EmailStep[k].EmailStepItem[0].stepItemId = Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].EmailStepItem[0].stepItemId;
                d.EmailStep[k].EmailStepItem[0].value = "0";
                d.EmailStep[k].EmailStepItem[1].stepItemId = Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].EmailStepItem[1].stepItemId;
                d.EmailStep[k].EmailStepItem[1].value = "0";
                d.EmailStep[k].EmailStepItem[2].stepItemId = Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].EmailStepItem[2].stepItemId;
                d.EmailStep[k].EmailStepItem[2].value = "0";
                d.EmailStep[k].EmailStepItem[3].stepItemId = Instance.ActiveTestRequests[ActiveTestId].EmailStep[k].EmailStepItem[3].stepItemId;
                d.EmailStep[k].EmailStepItem[3].value = ((int)ROUNDTRIPSTATUS.IN_PROGRESS).ToString();
            }
            // Only called when inTestId has no results yet; Add throws on a key already present.
            Instance.CurrentTestResults.Add(inTestId, d);

            return ndx;
        }


        /// <summary>
        /// Stores one attribute result keyed by command, a colon and inCompletedTime, such as
        /// "cmd:120". A second result with the same command and time makes Add throw; that is
        /// logged and the first value stays.
        /// </summary>
        public static void UpdateEmailCustomSubjectFilter(string inCommand, string inResult, string inCompletedTime)
        {
            try
            {
                // This is the lock SerializeResults takes while it reads and clears these results.
                lock (Instance.CurrentAttributeResults)
                {
                    Instance.CurrentAttributeResults.Add(inCommand + ":" + inCompletedTime, inResult);
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                        + "): " + e.Message + "\r\n");
            }
        }

        /// <summary>
        /// Does the same as UpdateEmailCustomSubjectFilter with the same key format, so results of
        /// both commands share one dictionary and one key space.
        /// </summary>
        public static void UpdateEmailFolderMessageCount(string inCommand, string inResult, string inCompletedTime)
        {
            try
            {
                lock (Instance.CurrentAttributeResults)
                {
                    Instance.CurrentAttributeResults.Add(inCommand + ":" + inCompletedTime, inResult);
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                        + "): " + e.Message + "\r\n");
            }
        }

        /// <summary>
        /// Records one step's measured values into the current result for the test run, then lets
        /// CompleteTest total the run. Each value goes into the step item slot named by
        /// ROUNDTRIPVALUE.
        /// </summary>
        public static void UpdateEmailRoundTrip(string inTestId, string inStepId, string inStepNum,
                                                string inTimeKey, string inTimeValue, string inSizeKey, string inSizeValue,
                                                string inHopCountKey, string inHopCountValue, string inStatusKey, string inStatusValue,
                                                string inTestStartTime, double inStepCompletedTime)
        {
            // A run is keyed by test id and start time, so each start of the same test gets its
            // own result. GetStepResultsIndex takes back the text before the first colon as the
            // active request key, which equals act only while inTestId itself has no colon.
            string t = inTestId + ":" + inTestStartTime;
            string act = inTestId;
            int ndx;

            try
            {
                // The step is looked up, and its test's results made, under the locks that
                // SerializeResults and UpdateActiveTestRequests take.
                lock (Instance.CurrentTestResults)
                lock (Instance.ActiveTestRequests)
                {
                    ndx = GetStepResultsIndex(t, inStepId, inStepNum);

                    // -1 means the step was not found or the lookup failed and was logged; nothing
                    // is recorded then.
                    if (ndx >= 0)
                    {
                        // Only the first report for a step is kept: once a positive completed time
                        // is set, later reports for that step are ignored.
                        if (Instance.CurrentTestResults[t].EmailStep[ndx].completedStepTimeField <= 0.0d)
                        {
                            // Carried over so that SerializeResults can send it with the result.
                            Instance.CurrentTestResults[t].OriginalCommand = Instance.ActiveTestRequests[act].OriginalCommand;
                            Instance.CurrentTestResults[t].EmailStep[ndx].EmailStepItem[(int)ROUNDTRIPVALUE.TIME].value = inTimeValue;
                            Instance.CurrentTestResults[t].EmailStep[ndx].EmailStepItem[(int)ROUNDTRIPVALUE.SIZE].value = inSizeValue;
                            Instance.CurrentTestResults[t].EmailStep[ndx].EmailStepItem[(int)ROUNDTRIPVALUE.HOPCOUNT].value = inHopCountValue;
                            Instance.CurrentTestResults[t].EmailStep[ndx].EmailStepItem[(int)ROUNDTRIPVALUE.STATUS].value = inStatusValue;
                            Instance.CurrentTestResults[t].EmailStep[ndx].completedStepTimeField = inStepCompletedTime;
                         
                            // Called after every recorded step; the test is only marked complete
                            // when no step is still in progress.
                            CompleteTest(t, act);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                        + "): " + e.Message + "\r\n");
            }
        }

        /// <summary>
        /// Totals the run's steps into the test items and sets completedTime, which
        /// SerializeResults waits for. Example: two finished steps with times "1.5" and "2", sizes
        /// 300 and 200, completed at 12.2 and 15.7, give time 3.5, size 500 and completedTime "16".
        /// </summary>
        private static void CompleteTest(string TestId, string ActiveTestId)
        {
            bool test_complete = true;
            double time = 0.0d;
            int size = 0;
            int hop_count = 0;
            double test_step_end_time = 0.0d;

            try
            {
                for (int i = 0; i <= Instance.CurrentTestResults[TestId].EmailStep.GetUpperBound(0); i++)
                {
                    // A step whose STATUS is still "-1" stops the scan; the steps after it are not
                    // looked at and the partial totals are discarded.
                    if (Instance.CurrentTestResults[TestId].EmailStep[i].EmailStepItem[(int)ROUNDTRIPVALUE.STATUS].value == ((int)ROUNDTRIPSTATUS.IN_PROGRESS).ToString())
                    {
                        if (Instance.CurrentTestResults[TestId].EmailStep[i].completedStepTimeField > test_step_end_time)
                        {
                            test_step_end_time = Instance.CurrentTestResults[TestId].EmailStep[i].completedStepTimeField;
                        }
                        test_complete = false;
                        break;
                    }
                    else
                    {
                        if (Instance.CurrentTestResults[TestId].EmailStep[i].completedStepTimeField > test_step_end_time)
                        {
                            test_step_end_time = Instance.CurrentTestResults[TestId].EmailStep[i].completedStepTimeField;
                        }
                        // Values are parsed from the stored strings; a value that does not parse
                        // throws, is logged below, and leaves the test incomplete.
                        time += double.Parse(Instance.CurrentTestResults[TestId].EmailStep[i].EmailStepItem[(int)ROUNDTRIPVALUE.TIME].value);
                        size += int.Parse(Instance.CurrentTestResults[TestId].EmailStep[i].EmailStepItem[(int)ROUNDTRIPVALUE.SIZE].value);
                        hop_count += int.Parse(Instance.CurrentTestResults[TestId].EmailStep[i].EmailStepItem[(int)ROUNDTRIPVALUE.HOPCOUNT].value);
                    }
                }
                if (test_complete)
                {
                    // Results built by BuildEmptyResulsForTest already have this array; otherwise
                    // it is created with as many empty items as the active request has.
                    if (Instance.CurrentTestResults[TestId].EmailTest[0].EmailTestItem == null)
                    {
                        int max = Instance.ActiveTestRequests[ActiveTestId].EmailTest[0].EmailTestItem.GetUpperBound(0);
                        Instance.CurrentTestResults[TestId].EmailTest[0].EmailTestItem = new EmailTestResponseEmailTestEmailTestItem[max+1];
                        for(int i = 0;i<=max;i++)
                        {
                            Instance.CurrentTestResults[TestId].EmailTest[0].EmailTestItem[i] = new EmailTestResponseEmailTestEmailTestItem();
                        }
                    }

                    // The latest completed step time, rounded up to a whole number.
                    Instance.CurrentTestResults[TestId].completedTime = (Math.Ceiling(test_step_end_time).ToString());
                    
                    Instance.CurrentTestResults[TestId].EmailTest[0].EmailTestItem[(int)ROUNDTRIPVALUE.TIME].value = time.ToString();
                    Instance.CurrentTestResults[TestId].EmailTest[0].EmailTestItem[(int)ROUNDTRIPVALUE.SIZE].value = size.ToString();
                    Instance.CurrentTestResults[TestId].EmailTest[0].EmailTestItem[(int)ROUNDTRIPVALUE.HOPCOUNT].value = hop_count.ToString();
                    // Set after completedTime; this is the only place in this class where a test
                    // STATUS becomes COMPLETE.
                    Instance.CurrentTestResults[TestId].EmailTest[0].EmailTestItem[(int)ROUNDTRIPVALUE.STATUS].value = ((int)ROUNDTRIPSTATUS.COMPLETE).ToString();
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                        + "): " + e.Message + "\r\n");
            }
        }

        /// <summary>
        /// Parses inXML, a list of commands each ended by RECORD_SEPARATOR, into fresh incoming
        /// attribute and test requests. Both incoming dictionaries are emptied first, so each call
        /// replaces the whole incoming set.
        /// </summary>
        public static void BuildIncomingTestRequests(string inXML)
        {
            char[] rec_sep = { RECORD_SEPARATOR };
            // Commas and parentheses split fields as well as the unit separator, so a plain field
            // value cannot contain them.
            char[] unit_sep = { UNIT_SEPARATOR, ',', '(', ')' };
            
            try
            {
                string[] CMD_LIST = inXML.Split(rec_sep);
                
                if (Instance.IncomingAttributeRequests == null)
                {
                    Instance.IncomingAttributeRequests = new SerializableDictionary<string, EmailAttributeRequest>();
                }
                else
                {
                    Instance.IncomingAttributeRequests.Clear();
                }
                
                if (Instance.IncomingTestRequests == null)
                {
                    Instance.IncomingTestRequests = new SerializableDictionary<string, EmailTestRequest>();
                }
                else
                {
                    Instance.IncomingTestRequests.Clear();
                }

                foreach (string command in CMD_LIST)
                {
                    // The command type is chosen by its first 15 characters. A command shorter
                    // than that, including an empty record after a trailing separator, throws; the
                    // catch then ends the whole loop, keeping the requests built before it.
                    switch (command.Substring(0, 15))
                    {
                        // Fields are name and folder, then label and maximum age as the last two,
                        // with quotes stripped; for example parts name, "Inbox", "Lbl", 30 give
                        // folder Inbox, label Lbl, max_age 30 and an empty filter.
                        case "email_folder_me":

                            {
                                string[] items = command.Split(unit_sep);
                                string commandName = items[0];
                                string folder = items[1].Replace("\"", "");
                                // The label is the next-to-last item and the maximum age is the
                                // last item, whatever the number of items before them.
                                string label = items[items.GetUpperBound(0) - 1].Replace("\"", "");
                                int max_age = int.Parse(items[items.GetUpperBound(0)]);

                                EmailAttributeRequest er = new EmailAttributeRequest(commandName, folder, "", label, max_age);

                                er.OriginalCommand = command;

                                // Keyed by the whole command text, so only an exact repeat counts
                                // as a duplicate.
                                if (!Instance.IncomingAttributeRequests.ContainsKey(command))
                                {
                                    Instance.IncomingAttributeRequests.Add(command, er);
                                }
                                else
                                {
                                    Instance.log.WriteLine("Command Already Exists" + commandName);
                                }
                            }

                            break;

                        // Fields are name, folder and filter, then label and maximum age as the
                        // last two.
                        case "email_custom_su":
                            {
                                string[] items = command.Split(unit_sep);
                                string commandName = items[0];
                                string folder = items[1].Replace("\"", "");
                                string filter = items[2].Replace("\"", "");
                                string label = "";
                                int max_age = 30;

                                // A REGEX filter is taken again from the raw command, so commas
                                // and parentheses inside the pattern, which the split above broke
                                // apart, are kept.
                                if (filter.Contains("REGEX"))
                                {
                                    // From "REGEX[" through the last "]", inclusive.
                                    filter = command.Substring(command.IndexOf("REGEX["), command.LastIndexOf("]") - command.IndexOf("REGEX[") + 1);
                                }

                                // This overwrites the default label and maximum age, so the
                                // last two items are always required.
                                label = items[items.GetUpperBound(0) - 1].Replace("\"", "");
                                max_age = int.Parse(items[items.GetUpperBound(0)]);

                                EmailAttributeRequest es = new EmailAttributeRequest(commandName, folder, filter, label, max_age);
                                es.OriginalCommand = command;

                                if (!Instance.IncomingAttributeRequests.ContainsKey(command))
                                {
                                    Instance.IncomingAttributeRequests.Add(command, es);
                                }
                                else
                                {
                                    Instance.log.WriteLine("Command Already Exists" + commandName);
                                }
                            }
                            break;
                
                        // Any other record is a test: the base64 text of an EmailTestRequest XML
                        // document, then at least two more fields; fewer than three fields throws.
                        default:
                            {
                                string[] items = command.Split(unit_sep);
                                string b64 = items[0];
                                string timeout = items[1];
                                string name = items[2];

                                string xml = TorteBex.Text.Encoding.base64Decode(b64);

                                XmlDocument d = new XmlDocument();
                                // LoadXml throws on malformed XML; the document's OuterXml is what
                                // gets deserialized.
                                d.LoadXml(xml);

                                XmlSerializer ser = new XmlSerializer(typeof(EmailTestRequest));
                                EmailTestRequest t = (EmailTestRequest)ser.Deserialize(new StringReader(d.OuterXml));

                                // The test and all its steps start as NEW;
                                // UpdateActiveTestRequests keeps this only for requests that are
                                // not already active.
                                t.EmailTest[0].State = STATE.NEW;
                                // OriginalCommand holds the decoded XML, not the raw record;
                                // SerializeResults base64-encodes it again.
                                t.OriginalCommand = TorteBex.Text.Encoding.base64Decode(b64);

                                if (t.EmailStep != null)
                                {
                                    foreach (EmailTestRequestEmailStep s in t.EmailStep)
                                    {
                                        s.State = STATE.NEW;
                                    }

                                    // A second test with the same testId makes Add throw, which
                                    // ends the loop.
                                    Instance.IncomingTestRequests.Add(t.EmailTest[0].testId, t);
                                }
                                else
                                {
                                    Instance.log.WriteLine("BuildIncomingTestRequests error:  There were no steps in the test.");
                                }

                            }


                            break;
                    }
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                        + "): " + e.Message + "\r\n");
            }
        }

        /// <summary>
        /// Merges IncomingTestRequests into ActiveTestRequests by mark and sweep: all flags are
        /// cleared, each incoming id is flagged, and unflagged entries are removed. An id already
        /// active keeps its existing request object and state, and the incoming copy is not used.
        /// </summary>
        public static void UpdateActiveTestRequests()
        {
            try
            {
                if (Instance.ActiveTestRequests == null)
                {
                    Instance.ActiveTestRequests = new SerializableDictionary<string, EmailTestRequest>();
                }
                

                lock (Instance.ActiveTestRequests)
                {
                    foreach (String id in Instance.ActiveTestRequests.Keys)
                    {
                        Instance.ActiveTestRequests[id].ActiveFlag = false;
                    }
                    if (Instance.IncomingTestRequests != null)
                    {
                        foreach (string id in Instance.IncomingTestRequests.Keys)
                        {
                            if (Instance.ActiveTestRequests.ContainsKey(id))
                            {
                                Instance.ActiveTestRequests[id].ActiveFlag = true;
                            }
                            else
                            {
                                Instance.IncomingTestRequests[id].ActiveFlag = true;
                                Instance.ActiveTestRequests.Add(id, Instance.IncomingTestRequests[id]);
                            }
                        }
               
                        // A copy of the values is iterated because removing from a dictionary
                        // while enumerating it throws.
                        foreach (EmailTestRequest e in new List<EmailTestRequest>(Instance.ActiveTestRequests.Values))
                        {
                            if (e.ActiveFlag == false)
                            {
                                // Removed by the first EmailTest's testId, the same key
                                // BuildIncomingTestRequests adds under.
                                Instance.ActiveTestRequests.Remove(e.EmailTest[0].testId);
                            }
                        }
                    }
                    else
                    {
                        // With no incoming list, no flag is set again and nothing is removed, so
                        // every entry stays with ActiveFlag false.
                        Instance.log.WriteLine("Empty Incoming Request List");
                    }
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                        + "): " + e.Message + "\r\n");
            }
            return;

        }

        /// <summary>
        /// Merges the incoming attribute requests like UpdateActiveTestRequests, except that a
        /// request already active is replaced by the incoming one after its LastRunTime and State
        /// are copied across, so a changed definition takes effect without losing those values.
        /// </summary>
        public static void UpdateActiveAttributeRequests()
        {
            try
            {
                if (Instance.ActiveAttributeRequests == null)
                {
                    Instance.ActiveAttributeRequests = new Dictionary<string, EmailAttributeRequest>();
                }
                

                lock (Instance.ActiveAttributeRequests)
                {
                    foreach (string k in Instance.ActiveAttributeRequests.Keys)
                    {
                        Instance.ActiveAttributeRequests[k].ActiveFlag = false;
                    }
                    // If BuildIncomingTestRequests has not yet run, this dictionary is null; the
                    // loop throws after all flags were cleared, and the catch logs it with nothing
                    // removed.
                    foreach (string k in Instance.IncomingAttributeRequests.Keys)
                    {
                        if (Instance.ActiveAttributeRequests.ContainsKey(k))
                        {
                            Instance.IncomingAttributeRequests[k].LastRunTime = Instance.ActiveAttributeRequests[k].LastRunTime;
                            Instance.IncomingAttributeRequests[k].State = Instance.ActiveAttributeRequests[k].State;
                            Instance.IncomingAttributeRequests[k].ActiveFlag = true;
                            Instance.ActiveAttributeRequests[k] = Instance.IncomingAttributeRequests[k];
                        }
                        else
                        {
                            Instance.ActiveAttributeRequests.Add(k, Instance.IncomingAttributeRequests[k]);
                            Instance.ActiveAttributeRequests[k].ActiveFlag = true;
                        }
                    }

                    foreach (EmailAttributeRequest e in new List<EmailAttributeRequest>(Instance.ActiveAttributeRequests.Values))
                    {
                        if (e.ActiveFlag == false)
                        {
                            // OriginalCommand equals the key, since BuildIncomingTestRequests sets
                            // both to the command text.
                            Instance.ActiveAttributeRequests.Remove(e.OriginalCommand);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                        + "): " + e.Message + "\r\n");
            }
            return;

        }




        /// <summary>
        /// Builds the text for the monitoring server. Each finished test becomes base64(original
        /// command), US, testId, US, response XML, RS. Each attribute result then follows as key
        /// part, US, key part, US, value, RS. What the text carries is removed, so no result is sent
        /// twice. Returns "ERROR" if anything throws.
        /// </summary>
        public static string SerializeResults()
        {
            string resultstr = "";
            XmlSerializer xmlSerializer;
            StringBuilder sb;
            StringWriter sr;
            XmlWriterSettings settings;
            XmlWriter writer;
            XmlSerializerNamespaces ns;

            try
            {
                lock (Instance.CurrentTestResults)
                {
                    // With more than one result held, all of them are dropped and logged, so this
                    // call sends no test result.
                    if (Instance.CurrentTestResults.Count > 1)
                    {
                        Instance.CurrentTestResults.Clear();
                        Instance.log.WriteLine("Multiple Results Found, Results dropped\r\n");
                    }
                    foreach (EmailTestResponse d in Instance.CurrentTestResults.Values)
                    {
                        // Only finished tests, those with completedTime set by CompleteTest, are
                        // written; runs still in progress stay for a later call.
                        if (d.completedTime != null && d.completedTime.Length > 0)
                        {
                            sb = new StringBuilder();
                            sr = new StringWriter(sb);
                            settings = new XmlWriterSettings();
                            // No XML declaration and, with the empty namespace mapping below, no
                            // xmlns attributes, so the record holds only the response element.
                            settings.OmitXmlDeclaration = true;
                            writer = XmlWriter.Create(sb, settings);

                            xmlSerializer = new XmlSerializer(d.GetType());
                            ns = new XmlSerializerNamespaces();
                            ns.Add("", "");
                            xmlSerializer.Serialize(writer, d, ns);

                            resultstr += TorteBex.Text.Encoding.base64Encode(d.OriginalCommand)      // Added here to keep the test result values matched to the test names
                                                + UNIT_SEPARATOR
                                                + d.EmailTest[0].testId
                                                + UNIT_SEPARATOR
                                                + sr.ToString()
                                                + RECORD_SEPARATOR;

                        }

                    }

                    // A result that this answer carries is not carried again. That also lets
                    // HandleEmailStepTimeout start the test's next run.
                    foreach (string k in new List<string>(Instance.CurrentTestResults.Keys))
                    {
                        if (Instance.CurrentTestResults[k].completedTime != null && Instance.CurrentTestResults[k].completedTime.Length > 0)
                        {
                            Instance.CurrentTestResults.Remove(k);
                        }
                    }
                }

                lock (Instance.CurrentAttributeResults)
                {
                    char[] splitter = { UNIT_SEPARATOR };

                    foreach (string k in Instance.CurrentAttributeResults.Keys)
                    {
                        string[] key_components = k.Split(splitter);
                        resultstr += key_components[0]                    // Added here to keep the test result values matched to the test names                       
                                              + UNIT_SEPARATOR;

                        resultstr += key_components[1]
                                              + UNIT_SEPARATOR;
                        
                        resultstr += Instance.CurrentAttributeResults[k]
                                              + RECORD_SEPARATOR;
                    }
                    // Cleared inside the same lock, so results added by the Update methods after
                    // this point wait for the next call.
                    Instance.CurrentAttributeResults.Clear();
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);

                Instance.log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber()
                                        + "): " + e.Message + "\r\n");
                // The caller gets "ERROR" instead of a partial string; test results already
                // removed above are not restored.
                resultstr = "ERROR";
            }
            return resultstr;
        }


    }
}
