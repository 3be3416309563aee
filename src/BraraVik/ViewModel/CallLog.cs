using System;

namespace BraraVik.ViewModel
{
    /// <summary>
    /// One entry of the call log list, made from the provider's BraraVikCti.CallLog.
    /// </summary>
    public class CallLog
    {
        public string CallId { get; set; }
        public string CalledID { get; set; }
        public string CallName { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Type { get; set; }

        public string TimeStampText
        {
            get { return TimeStamp.ToString("yyyy.MM.dd HH:mm:ss"); }
        }
    }
}
