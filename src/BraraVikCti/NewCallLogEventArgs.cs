/*
 * Event data carrying one CallLog, set in the constructor and read-only afterwards.
 */
namespace BraraVikCti
{
    using System;

    public class NewCallLogEventArgs : EventArgs
    {
        private CallLog _callLog;

        public NewCallLogEventArgs(CallLog callLog)
        {
            this._callLog = callLog;
        }

        public CallLog CallLog
        {
            get { return this._callLog; }
        }
    }
}
