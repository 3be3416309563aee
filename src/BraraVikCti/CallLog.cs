/*
 * Holds one call record: caller and called identifiers, a name, the direction and a time, all
 * freely settable.
 */
namespace BraraVikCti
{
    using System;

    public enum CallType
    {
        /// <summary>
        /// Numbering starts at 1, so a default CallType of 0 is neither Incoming nor Outgoing.
        /// </summary>
        Incoming = 1,
        Outgoing = 2,
    }

    public class CallLog
    {
        public string CallId
        {
            get; set;
        }

        public string CalledId
        {
            get; set;
        }

        public string CallName
        {
            get; set;
        }

        public CallType Type
        {
            get; set;
        }

        public DateTime TimeStamp
        {
            get; set;
        }
    }
}
