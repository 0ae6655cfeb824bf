using System.Threading;

namespace TorteBex.Data
{
    /// <summary>
    /// One attribute command (email_folder_message_count or email_custom_subject_filter) and the
    /// state of its repeating timer. The folder and filters are parsed again from OriginalCommand
    /// when the request runs, so only the name and the maximum age are kept here.
    /// </summary>
    public class EmailAttributeRequest
    {
        public enum STATE { NEW, IN_PROCESS, COMPLETE, ERROR }

        /// <summary>
        /// The command's name, such as "email_folder_message_count".
        /// </summary>
        public string Command;

        /// <summary>
        /// The whole command text, which is also its key in the request dictionaries.
        /// </summary>
        public string OriginalCommand;

        /// <summary>
        /// The maximum age of a result, in seconds.
        /// </summary>
        public int Delay;

        public STATE State;
        public bool ActiveFlag;
        public double LastRunTime;
        public TimerCallback AttributeTimerDelegate;
        public Timer DelayTimer;

        public EmailAttributeRequest(string inName, string inFolder, string inFilter, string inLabel, int inMaxAge)
        {
            Command = inName;
            Delay = inMaxAge;
        }
    }
}
