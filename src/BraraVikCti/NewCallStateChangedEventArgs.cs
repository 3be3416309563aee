/*
 * Immutable event data for a call-state change: the constructor takes the call id, state,
 * direction flag and time, and only getters expose them. Direction is a bool here, not the
 * CallType enum that CallLog uses.
 */
namespace BraraVikCti
{
    using System;

    public class NewCallStateChangedEventArgs : EventArgs
    {
        private string _callId;
        private PhoneCallState _callState;
        private bool _isIncomingCallDirection;
        private DateTime _timeStamp;

        public string CallId
        {
            get { return this._callId; }
        }

        public PhoneCallState CallState
        {
            get { return this._callState; }
        }

        public bool IsIncomingCallDirection
        {
            get { return this._isIncomingCallDirection; }
        }

        public DateTime TimeStamp
        {
            get { return this._timeStamp; }
        }

        /// <summary>
        /// Stores all four values as given, with no checks.
        /// </summary>
        public NewCallStateChangedEventArgs(string callId, PhoneCallState callState, bool isIncomingCallDirection, DateTime timeStamp)
        {
            this._callId = callId;
            this._callState = callState;
            this._isIncomingCallDirection = isIncomingCallDirection;
            this._timeStamp = timeStamp;
        }
    }
}
