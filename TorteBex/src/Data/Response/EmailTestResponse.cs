using System.Xml.Serialization;

namespace TorteBex.Data.Response
{
    /// <summary>
    /// The results of one run of a test, written back to the monitoring server as XML. Each item
    /// carries the id of the request item it answers and its value as text.
    /// </summary>
    [XmlRoot("EmailTestResponse")]
    public class EmailTestResponse
    {
        [XmlElement("EmailTest")]
        public EmailTestResponseEmailTest[] EmailTest;

        [XmlElement("EmailStep")]
        public EmailTestResponseEmailStep[] EmailStep;

        /// <summary>
        /// Unix time, in whole seconds, at which the run completed; empty while it runs.
        /// </summary>
        [XmlAttribute]
        public string completedTime;

        /// <summary>
        /// The request's XML; SerializeResults sends it apart, before the response.
        /// </summary>
        [XmlIgnore]
        public string OriginalCommand;
    }

    public class EmailTestResponseEmailTest
    {
        [XmlAttribute]
        public string testId;

        [XmlElement("EmailTestItem")]
        public EmailTestResponseEmailTestEmailTestItem[] EmailTestItem;
    }

    public class EmailTestResponseEmailTestEmailTestItem
    {
        [XmlAttribute]
        public string testItemId;

        [XmlText]
        public string value;
    }

    public class EmailTestResponseEmailStep
    {
        [XmlAttribute]
        public string stepId;

        [XmlAttribute]
        public string stepNum;

        /// <summary>
        /// Unix time at which the step's reply was received.
        /// </summary>
        [XmlAttribute("completedStepTime")]
        public double completedStepTimeField;

        [XmlElement("EmailStepItem")]
        public EmailTestResponseEmailStepEmailStepItem[] EmailStepItem;
    }

    public class EmailTestResponseEmailStepEmailStepItem
    {
        [XmlAttribute]
        public string stepItemId;

        [XmlText]
        public string value;
    }
}
