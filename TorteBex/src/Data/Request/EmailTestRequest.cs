using System.Threading;
using System.Xml.Serialization;

namespace TorteBex.Data.Request
{
    /// <summary>
    /// A round-trip email test as the monitoring server sends it (base64 XML). Only the ids, the
    /// delay, the timeouts and the step commands come from the XML; the rest lives at run time.
    /// </summary>
    [XmlRoot("EmailTestRequest")]
    public class EmailTestRequest
    {
        [XmlElement("EmailTest")]
        public EmailTestRequestEmailTest[] EmailTest;

        [XmlElement("EmailStep")]
        public EmailTestRequestEmailStep[] EmailStep;

        [XmlIgnore]
        public string OriginalCommand;

        [XmlIgnore]
        public bool ActiveFlag;

        [XmlIgnore]
        public TimerCallback emailTestTimerDelegate;
    }

    public class EmailTestRequestEmailTest
    {
        [XmlAttribute]
        public string testId;

        /// <summary>
        /// Seconds between two runs of the test.
        /// </summary>
        [XmlAttribute]
        public string delay;

        [XmlElement("EmailTestItem")]
        public EmailTestRequestEmailTestEmailTestItem[] EmailTestItem;

        [XmlIgnore]
        public STATE State;

        [XmlIgnore]
        public double LastRunTime;

        [XmlIgnore]
        public Timer DelayTimer;
    }

    public class EmailTestRequestEmailTestEmailTestItem
    {
        [XmlAttribute]
        public string testItemId;
    }

    public class EmailTestRequestEmailStep
    {
        [XmlAttribute]
        public string stepId;

        [XmlAttribute]
        public string stepNum;

        /// <summary>
        /// Seconds to wait for the step.
        /// </summary>
        [XmlAttribute]
        public string timeout;

        /// <summary>
        /// The step's command, such as email_roundtrip("probe@example.com","Probe",1).
        /// </summary>
        public string Command;

        [XmlElement("EmailStepItem")]
        public EmailTestRequestEmailStepEmailStepItem[] EmailStepItem;

        [XmlIgnore]
        public STATE State;

        [XmlIgnore]
        public double LastRunTime;

        [XmlIgnore]
        public TimerCallback emailStepTimerDelegate;

        [XmlIgnore]
        public Timer stepTimeout;
    }

    public class EmailTestRequestEmailStepEmailStepItem
    {
        [XmlAttribute]
        public string stepItemId;
    }
}
