/*
 * Keeps an external email delegate process running as a Windows service, and restarts it when its
 * agent configuration file is rewritten. A thread-pool timer, created in the constructor, checks
 * every IsAliveTimerDelay milliseconds for a process of that name. When none is found, it rereads
 * the agent XML and launches the configured command. A file watcher on the agent configuration
 * kills the running instances when the file's write time moves forward, so the next tick starts
 * the delegate again with the new settings. App settings are read once, at construction. Most
 * errors go to the event log only when EventLogFlag is true, and OnStop halts the timer before
 * killing the delegate.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Xml.XPath;
using TorteBex.Logging;
using System.Management;
using System.Xml;

namespace DelegateController
{
    public class DelegateController : ServiceBase
    {
        /// <summary>
        /// Process.GetProcessesByName matches this against the process name without its .exe
        /// extension.
        /// </summary>
        private const string ProcessName = "EmailDelegate";
        private System.ComponentModel.IContainer components;
        private FileSystemWatcher fswAgentConfigWatcher;
        private WMI.Win32.ProcessWatcher procWatcher;
        private string AgentConfiguration;
        /// <summary>
        /// Set a day back so that the first change event after start, whose write time is recent,
        /// is accepted and stops the delegate.
        /// </summary>
        private DateTime fileLastModified = DateTime.Now.AddDays(-1);
        private bool EventLogFlag;
        private bool IsStopping;
        /// <summary>
        /// Watchdog period in milliseconds; a value of 0 makes the timer tick only once, 200 ms
        /// after construction.
        /// </summary>
        private int IsAliveTimerDelay;
        public Logger log;
        /// <summary>
        /// Filled by GetProcess and read by StopEmailDelegate, which calls GetProcess just before
        /// looping over it.
        /// </summary>
        private Process[] process;
        private Timer IsAliveTimer;
        /// <summary>
        /// The EmailDelegate fields are filled from the agent XML by GetAgentConfiguration and keep
        /// their last values between reads.
        /// </summary>
        private string EmailDelegateHostName;
        private string EmailDelegateHostNamePrefix;
        private string EmailDelegatePort;
        private string EmailDelegatePortPrefix;
        private string EmailDelegateCommand;
        private string EmailDelegateParameters;
        private bool EmailDelegateEnabled;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.fswAgentConfigWatcher = new FileSystemWatcher();
            ((System.ComponentModel.ISupportInitialize)(this.fswAgentConfigWatcher)).BeginInit();
            this.fswAgentConfigWatcher.EnableRaisingEvents = true;
            // 
            // ServiceName
            // 
            this.ServiceName = "DelegateController";
            ((System.ComponentModel.ISupportInitialize)(this.fswAgentConfigWatcher)).EndInit();
        }

        #endregion

        public DelegateController()
        {
            try
            {
                log = TorteBex.Logging.Logger.Instance;
                log.WriteLine("Before 1");

                InitializeComponent();

                log.WriteLine("Before 2");

                GetConfiguration();

                log.WriteLine("Before 3");

                IsStopping = false;

                log.WriteLine("Before 4");

                // A missing AgentConfiguration setting makes this throw, which lands in the catch
                // below and skips creating the timer.
                var objAgentConfig = new FileInfo(AgentConfiguration);
                if (objAgentConfig.Exists)
                {
                    log.WriteLine("Before 5");

                    fswAgentConfigWatcher.Path = objAgentConfig.DirectoryName;
                    fswAgentConfigWatcher.Filter = objAgentConfig.Name;
                    fswAgentConfigWatcher.NotifyFilter = NotifyFilters.LastWrite;
                    // All three events go to one handler, which acts only when the file's write
                    // time has advanced.
                    fswAgentConfigWatcher.Changed += new FileSystemEventHandler(fswAgentConfigWatcher_Changed);
                    fswAgentConfigWatcher.Created += new FileSystemEventHandler(fswAgentConfigWatcher_Changed);
                    fswAgentConfigWatcher.Deleted += new FileSystemEventHandler(fswAgentConfigWatcher_Changed);
                }
                else
                {
                    log.WriteLine("Before 6");
                }

                log.WriteLine("Before 7");

                // create your callback here
                TimerCallback timerDelegate = new TimerCallback(WatchdogTimerTick);

                log.WriteLine("Before 8");

                // create a new timer
                IsAliveTimer = new Timer(timerDelegate, null, 200, IsAliveTimerDelay);
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                // Frame 1 is the method that called this one, so the entry names that caller; its
                // file and line are filled only when debug symbols are present.
                var sf = st.GetFrame(1);
                log.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + ")\r\n: " + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// After the config watcher kills the delegate, the next tick finds no process and starts
        /// it again.
        /// </summary>
        public void WatchdogTimerTick(object stateInfo)
        {
            if (!GetProcess(ProcessName))
            {
                StartEmailDelegate();
            }
        }

        private void fswAgentConfigWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            var objAgentConfig = new FileInfo(AgentConfiguration);
            // One save can raise several events; only a write time later than the last one seen
            // passes, so the delegate is killed once per change. A deleted file reports the
            // earliest file time, which never passes.
            if (objAgentConfig.LastWriteTime > fileLastModified)
            {
                IsStopping = true;
                fileLastModified = objAgentConfig.LastWriteTime;
                StopEmailDelegate();
            }
        }

        private void GetAgentConfiguration()
        {
            try
            {
                var agentConfigXmlDoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                agentConfigXmlDoc.XmlResolver = null;
                agentConfigXmlDoc.Load(AgentConfiguration);
                XmlNodeList nodes = agentConfigXmlDoc.SelectNodes("tortebex_agentd_config/GeneralProperties/prop");
                foreach (XmlNode node in nodes)
                {
                    XmlNode keyNode = node.SelectSingleNode("key");
                    XmlNode valueNode = node.SelectSingleNode("value");

                    // Only keys present overwrite fields, so a key removed from the file keeps its
                    // earlier value. A prop with a key but no value throws on the null value node,
                    // and the props after it are not read.
                    if (keyNode != null && keyNode.InnerXml != null)
                    {
                        switch (keyNode.InnerXml)
                        {
                            case "EmailDelegateHostName":
                                // InnerXml keeps markup, so an escaped value such as a&amp;b
                                // arrives with the entity, not as a&b.
                                EmailDelegateHostName = valueNode.InnerXml;
                                break;
                            case "EmailDelegateHostNamePrefix":
                                EmailDelegateHostNamePrefix = valueNode.InnerXml;
                                break;
                            case "EmailDelegatePort":
                                EmailDelegatePort = valueNode.InnerXml;
                                break;
                            case "EmailDelegatePortPrefix":
                                EmailDelegatePortPrefix = valueNode.InnerXml;
                                break;
                            case "EmailDelegateCommand":
                                EmailDelegateCommand = valueNode.InnerXml;
                                break;
                            case "EmailDelegateParameters":
                                EmailDelegateParameters = valueNode.InnerXml;
                                break;
                            case "EmailDelegateEnabled":
                                // TryParse accepts true or false in any letter case; a value such
                                // as yes or 1 leaves the delegate disabled.
                                if (!bool.TryParse(valueNode.InnerXml, out EmailDelegateEnabled))
                                {
                                    EmailDelegateEnabled = false;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                var sf = st.GetFrame(1);

                if (EventLogFlag) EventLog.WriteEntry("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + ")\r\n: " + ex.Message + "\r\n");
            }
        }

        public void GetConfiguration()
        {
            try
            {
                // A missing or unparsable value throws and leaves the later settings at their
                // defaults; for example, a bad IsAliveTimerDelay leaves the delay at 0 and
                // EventLogFlag false.
                AgentConfiguration = System.Configuration.ConfigurationManager.AppSettings.Get("AgentConfiguration");
                IsAliveTimerDelay = int.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("IsAliveTimerDelay"));
                EventLogFlag = bool.Parse(System.Configuration.ConfigurationManager.AppSettings.Get("EventLogFlag"));
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                var sf = st.GetFrame(1);

                if (EventLogFlag) EventLog.WriteEntry("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + ")\r\n: " + ex.Message + "\r\n");
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                var thisProc = Process.GetCurrentProcess();
                // Moves the current directory to the executable's folder, for example C:\svc from
                // C:\svc\DelegateController.exe, so relative paths resolved later use that folder.
                Directory.SetCurrentDirectory(thisProc.MainModule.FileName.Substring(0, thisProc.MainModule.FileName.LastIndexOf(@"\")));

                fswAgentConfigWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                var sf = st.GetFrame(1);

                if (EventLogFlag) EventLog.WriteEntry("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + ")\r\n: " + ex.Message + "\r\n");
            }
        }

        private void StartEmailDelegate()
        {
            try
            {
                GetAgentConfiguration();

                // A delegate that the agent configuration disables is not started.
                if (!EmailDelegateEnabled) return;

                // FileInfo resolves a relative command against the current directory and does not
                // search PATH, so a bare name outside that folder counts as missing.
                var objCommand = new FileInfo(EmailDelegateCommand);
                if (objCommand.Exists)
                {
                    // Each prefix is joined to its value with no space. For example, "-h " +
                    // "mail01" and "-p " + "25" with parameters "-v" give "-h mail01 -p 25 -v".
                    // Null fields add nothing.
                    // The delegate runs on by itself; only the handle to it is released.
                    Process.Start(EmailDelegateCommand, EmailDelegateHostNamePrefix + EmailDelegateHostName + " " + EmailDelegatePortPrefix + EmailDelegatePort + " " + EmailDelegateParameters)?.Dispose();
                }
                else if (EventLogFlag)
                {
                    EventLog.WriteEntry("StartEmailDelegate: " + objCommand.FullName + " Does not exist.");
                }
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                var sf = st.GetFrame(1);

                if (EventLogFlag) EventLog.WriteEntry("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + ")\r\n: " + ex.Message + "\r\n");
            }
        }

        private void StopEmailDelegate()
        {
            try
            {
                // Every process with that name is killed, including ones this service did not
                // start; a Kill that throws ends the loop and leaves the rest running.
                if (GetProcess(ProcessName))
                {
                    foreach (Process t in process)
                    {
                        t.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                var sf = st.GetFrame(1);

                if (EventLogFlag) EventLog.WriteEntry("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + ")\r\n: " + ex.Message + "\r\n");
            }
        }

        private bool GetProcess(string inProcessName)
        {
            bool bRC = false;

            try
            {
                // Refreshes the shared process array on each call, whether it comes from the
                // watchdog tick or from StopEmailDelegate.
                process = Process.GetProcessesByName(inProcessName);
                if (process != null)
                {
                    // An upper bound of 0 or more means at least one match; on any exception the
                    // result stays false, so the watchdog attempts a start.
                    if (process.GetUpperBound(0) >= 0) bRC = true;
                }

            }
            catch (Exception ex)
            {
                var st = new StackTrace(true);
                var sf = st.GetFrame(1);

                if (EventLogFlag) EventLog.WriteEntry("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + ")\r\n: " + ex.Message + "\r\n");
            }

            return bRC;
        }

        protected override void OnStop()
        {
            // The watchdog stops first, and a tick that is running is waited for, so no tick
            // starts the delegate again after it is killed.
            using (var watchdogStopped = new ManualResetEvent(false))
            {
                // Dispose returns false when the timer was already disposed, and then there is
                // nothing to wait for.
                if (IsAliveTimer != null && IsAliveTimer.Dispose(watchdogStopped)) watchdogStopped.WaitOne();
            }
            StopEmailDelegate();
            fswAgentConfigWatcher.EnableRaisingEvents = false;
        }
    }
}
