#define TRACE

using System;
using System.Collections;
using System.Diagnostics;
using System.Configuration;
using System.Security.Permissions;
using System.IO;
using System.Reflection;

namespace TorteBex.Logging
{
    /// <summary>
    /// A message is written only when its level value is at least ConfiguredLevel. The values
    /// rise with severity, so with ConfiguredLevel = INFO (1), INFO, WARNING, ERROR and FATAL
    /// pass, while DEBUG (0) is skipped.
    /// </summary>
    public enum LOG_LEVEL { DEBUG = 0, INFO = 1, WARNING = 2, ERROR = 3, FATAL = 4 }
    public enum OUTPUT_TYPE { BOGUS = 0, CONSOLE = 1, DEBUG = 2, TRACE = 3, FILE = 4, EVENTLOG = 5 }

    /// <summary>
    /// This class instantaites a logger for a log file. Each time the logger
    /// instantiates, writes to a different file based on the current date and time.
    /// 
    /// Call the InitializeLogOutput function to configure the logger. At that point, you 
    /// may call the WriteLine function to write information to the file.
    /// </summary>
    public sealed class Logger
    {
        // class members
        private int                 FileCount = 1;
        private TextWriterTraceListener log;
        private EventLog            eventLog1;
        private ArrayList           PreviousFiles = new ArrayList();
        private bool                IsInitialized;
        private string              logPath;
         private OUTPUT_TYPE        writeLogTo;
        private long                maxLogSize;
        public  LOG_LEVEL           ConfiguredLevel;
        private int                 CurrentLogSize;

        // properties
        public string LogPath
        {
            get
            {
                return this.logPath;
            }
            set
            {
                this.logPath = value;
            }
        }

        public OUTPUT_TYPE WriteLogTo
        {
            get
            {
                return this.writeLogTo;
            }
            set
            {
                this.writeLogTo = value;
            }
        }

        public long MaxLogSize
        {
            get
            {
                return this.maxLogSize;
            }
            set
            {
                this.maxLogSize = value;
            }
        }

        /// <summary>
        /// Hide the constructor so that this class is not publicly instantiable.
        /// </summary>
        private Logger()
        {
        }

        /// <summary>
        /// This is a thread-safe way of implementing the singleton pattern
        /// </summary>
        public static Logger Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// Used to configure and initialize the logger.
        /// </summary>
        /// <param name="inOutputType">
        /// inOutputType instructs the logger how to handle the log output
        /// 
        ///     "CONSOLE" Sends the messages to the console; 
        ///             System.Console.WriteLine();
        /// 
        ///     "DEBUG" Sends the messages to System.Diagnostics.Debug.WriteLine();
        /// 
        ///     "TRACE" Sets the logger to issue the logging messages to 
        ///             System.Diagnostics.Trace.WriteLine(); 
        /// 
        ///     "EVENTLOG" Writes the log messages to the Windows event log
        /// 
        ///     "FILE" Writes the log messages to a log file. The path is taken from
        ///             the "LogPath" entry in the App.config, or defaults to the module's directory.
        /// </param>
        /// <param name="inMaxLogSize">Maximum size of a log file in MB.</param>
        public bool InitializeLogOutput(string inOutputType, long inMaxLogSize)
        {
            // Only EVENTLOG and FILE set this to true. CONSOLE, DEBUG and TRACE return false even
            // though they are set up.
            bool status = false;

            // Only the first call takes effect, because the instance is shared process-wide.
            if (this.IsInitialized == false)
            {
                this.MaxLogSize = inMaxLogSize;

                // Matching ignores case and surrounding spaces. An unrecognized value leaves
                // writeLogTo unchanged and returns false.
                switch (inOutputType.Trim().ToUpper())
                {
                    case "CONSOLE":
                    {
                        this.writeLogTo = OUTPUT_TYPE.CONSOLE;
                    }
                    break;

                    case "DEBUG":
                    {
                        this.writeLogTo = OUTPUT_TYPE.DEBUG;
                    }
                    break;
 
                    case "TRACE":
                    {
                        this.writeLogTo = OUTPUT_TYPE.TRACE;
                    }
                    break;

                    case "EVENTLOG":
                    {
                        try
                        {
                            // Checking or creating an event source can throw, for example without
                            // sufficient rights. Any failure switches output to BOGUS, so
                            // WriteLine(string) writes nothing.
                            if (!EventLog.SourceExists("TorteBexLogSource"))
                            {
                                EventLog.CreateEventSource("TorteBexLogSource", "TorteBexLog");
                            }
                            this.eventLog1 = new EventLog("TorteBexLog");
                            this.eventLog1.Source = "TorteBexLogSource";
                            this.eventLog1.Log = "TorteBexLog";
                            status = true;
                        }
                        catch
                        {
                            status = false;
                            // BOGUS matches no case in the WriteLine overloads, so nothing is
                            // written through it.
                            this.writeLogTo = OUTPUT_TYPE.BOGUS;
                        }
                    }
                    break;

                    case "FILE":
                    {
                        string  logFilePath;
                        bool    logFileIsValid;    // whether the logFilePath is valid or not

                        logFilePath = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
                        logFilePath = Path.GetDirectoryName(logFilePath);
                        logFileIsValid = false;
                        try
                        {
                            this.LogPath = ConfigurationManager.AppSettings.Get("LogPath");
                            // An empty setting is treated the same as a missing one.
                            if ((this.LogPath != null) && (this.LogPath.Length > 0))
                            {
                                FileInfo fi;
                                fi = new FileInfo(this.LogPath);
                                // Only the directory is checked here. If it does not exist, the
                                // module's directory stays in use.
                                if (fi.Directory.Exists == true)
                                {
                                    logFilePath = fi.DirectoryName;
                                    logFileIsValid = true;
                                }
                            }
                        }
                        catch 
                        {
                            logFileIsValid = false;
                        }

                        // Save current log files in the log directory
                        String[] currentLogFiles = Directory.GetFiles(logFilePath,"*EmailDelegate*.log");
                        // Existing log files in the directory are recorded so that roll-over can
                        // delete them in list order.
                        foreach(string file in currentLogFiles)
                        {
                            PreviousFiles.Add(file);
                        }

                        if (logFileIsValid == false)
                        {
                            // This fallback is used when LogPath is missing, empty, unreadable or
                            // points to a directory that does not exist. A valid LogPath is used
                            // as given.
                            this.LogPath = logFilePath + @"\" + DateTime.Now.ToString("yyyy-MM-dd_hh.mm.ss ") + "EmailDelegateTrace" + (FileCount++).ToString() + ".log";
                        }

                        if (PreviousFiles != null && PreviousFiles.Count > 0)
                        {
                            // Sort to find which log file is the latest.
                             PreviousFiles.Sort();
                            FileInfo lastLogFile = new FileInfo(PreviousFiles[PreviousFiles.Count -1].ToString());
                            if (lastLogFile.Exists)
                            {
                                logFilePath = lastLogFile.DirectoryName;
                                logFileIsValid = true;
                            }
                        }
                        else
                        {
                            // If no log files are currently stored in the log directory we save the current log file path, to use when smashing log.
                            PreviousFiles.Add(this.LogPath);
                        }
                        // The listener opens the file at LogPath for writing.
                        this.log = new TextWriterTraceListener(this.LogPath, "log");

                        status = true;
                        this.writeLogTo = OUTPUT_TYPE.FILE;
                    }
                    break;
                }

                // This is set even when setup failed, so every later call returns false and
                // changes nothing.
                this.IsInitialized = true;
            }

            return status;
        }

        public void WriteLine(LOG_LEVEL inLogLevel, string inMessage, string inOutputType)
        {
            switch (inOutputType.Trim().ToUpper())
            {
                case "CONSOLE":
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                        System.Console.WriteLine(inMessage);
                }
                break;

                case "DEBUG":
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                        System.Diagnostics.Debug.WriteLine(inMessage);
                }
                break;


                case "TRACE":
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                        System.Diagnostics.Trace.WriteLine(inMessage);
                }
                break;

                case "EVENTLOG":
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                    {
                        // eventLog1 is set only after a successful EVENTLOG initialization.
                        // Otherwise it is null here.
                        this.eventLog1.WriteEntry(inMessage);
                    }
                }
                break;

                case "FILE":
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                        this.log.WriteLine(inMessage);
                }
                break;
            }
        }

        public void WriteLine(LOG_LEVEL inLogLevel, string inMessage, OUTPUT_TYPE inOutputType)
        {
            switch (inOutputType)
            {
                case OUTPUT_TYPE.CONSOLE:
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                        System.Console.WriteLine(inMessage);
                }
                break;

                case OUTPUT_TYPE.DEBUG:
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                        System.Diagnostics.Debug.WriteLine(inMessage);
                }
                break;


                case OUTPUT_TYPE.TRACE:
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                        System.Diagnostics.Trace.WriteLine(inMessage);
                }
                break;

                case OUTPUT_TYPE.EVENTLOG:
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                    {
                        this.eventLog1.WriteEntry(inMessage);
                    }
                }
                break;

                case OUTPUT_TYPE.FILE:
                {
                    if (this.ConfiguredLevel <= inLogLevel)
                        this.log.WriteLine(inMessage);
                }
                break;
            }
        }


        /// <summary>
        /// This always writes to the file listener, whatever output type was configured. It needs a
        /// FILE initialization first, because otherwise log is null.
        /// </summary>
        public void WriteLine(LOG_LEVEL inLogLevel, string inMessage)
        {
            if (this.ConfiguredLevel <= inLogLevel)
                this.log.WriteLine(inMessage);
        }

        /// <summary>
        /// Output the inMessage to either the event log or a file. The log should already be 
        /// initialized.
        /// </summary>
        /// <param name="inMessage"></param>
        public void WriteLine(string inMessage)
        {
            // Only EVENTLOG and FILE produce output here, and no level filter is applied. CONSOLE,
            // DEBUG, TRACE and BOGUS write nothing.
            switch (this.writeLogTo)
            {
                case OUTPUT_TYPE.EVENTLOG:
                    {
                        this.eventLog1.WriteEntry(inMessage);
                    }
                    break;

                case OUTPUT_TYPE.FILE:
                    {
                        // Smash the log if it exceedes maximum size in MB
                        //  Write new file and add to the list of log file names 
                        //  Delete the oldest if list is longer than 3 
                        CurrentLogSize += inMessage.Length + 28;
                        // MaxLogSize is in MB, so 5 becomes 5 * 1048576 = 5,242,880.
                        // CurrentLogSize counts characters, not bytes, adding 28 per line for the
                        // timestamp prefix. A 100-character message therefore counts as 128.
                        if (CurrentLogSize > (this.MaxLogSize * 1048576))
                        {
                            // The new file's count starts with the message about to be written
                            // into it.
                            CurrentLogSize = inMessage.Length + 28;
                            log.Close();
                            // The new file goes into the directory chosen at initialization.
                            // FileCount keeps names distinct when two roll-overs fall in the same
                            // second.
                            this.logPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(this.logPath)), DateTime.Now.ToString("yyyy-MM-dd_hh.mm.ss ") + "EmailDelegateTrace" + (FileCount++).ToString() + ".log");
                            PreviousFiles.Add(LogPath);        
                            
                            // Only three file names are kept. The entry at index 0 is deleted
                            // first, so the oldest entry in the list goes first.
                            if (PreviousFiles.Count > 3)
                            {
                                File.Delete(PreviousFiles[0].ToString());
                                PreviousFiles.RemoveAt(0);
                            }
                            
                            // The old listener was closed above, so the new one must be created
                            // before the write below.
                            log = new TextWriterTraceListener(LogPath, "log");
                        }
                        // Each line is prefixed with local time and then UTC time.
                        this.log.WriteLine(DateTime.Now.ToLongTimeString() + " | " + DateTime.UtcNow.ToLongTimeString() + " | " + inMessage);
                        // Flushing after every line means entries reach disk even if the process
                        // ends without Dispose.
                        this.log.Flush();
                    }
                    break;
            }
        }

        /// <summary>
        /// The listener is closed here, but the event log handle is not released. Writing after
        /// this call on FILE output goes to a closed listener.
        /// </summary>
        public void Dispose()
        {
            if (this.log != null)
            {
                this.log.Close();
            }
        }

        private class Nested
        {
            static Nested() { }
            /// <summary>
            /// The static constructor in Nested delays creating the instance until Instance is
            /// first read. The CLR runs type initialization once, even across threads.
            /// </summary>
            internal static readonly Logger instance = new Logger();
        }
    }
}
