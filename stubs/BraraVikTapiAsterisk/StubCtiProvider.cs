/*
 * Stand-in for the phone system providers that CtiProviderCreator loads: built as assembly
 * BraraVikTapiAsterisk (type TapiAsteriskProvider, in place of the TAPI line to an Asterisk PBX)
 * and, with LYNC defined, as assembly LyncProvider (type LyncProvider, in place of the Skype for
 * Business client). It drives no device: its lines are fixed, MakeCall only reports the call,
 * and Ring and HangUp let a test or a person play an incoming call.
 */
using BraraVikCti;
using System;
using System.Collections.Generic;

#if LYNC
namespace LyncProvider
#else
namespace BraraVikTapiAsterisk
#endif
{
    public class StubCtiProvider : ICtiProvider
    {
        private readonly List<Line> _availableLines = new List<Line>
        {
            new Line { Id = 1, Name = "Line 1" },
            new Line { Id = 2, Name = "Line 2" },
        };

        public StubCtiProvider()
        {
            IsInitialized = true;
            Latest = this;
        }

        /// <summary>
        /// The provider created last, which is the one the running program holds.
        /// </summary>
        public static StubCtiProvider Latest { get; private set; }

        public bool IsInitialized { get; private set; }

        public int IgnoreCallCallIdLength { get; set; }

        public string IgnoreCallCallIdStartsWith { get; set; }

        public Line ActiveLine { get; set; }

        public List<Line> AvailableLines
        {
            get { return _availableLines; }
        }

        public event EventHandler<NewCallLogEventArgs> NewCallLog;

        public event EventHandler<NewCallTraceEventArgs> NewCallTrace;

        public event EventHandler<NewCallStateChangedEventArgs> NewCallStateChanged;

        public void MakeCall(string number)
        {
            if (ActiveLine == null)
            {
                throw new InvalidOperationException("No line is selected.");
            }
            Trace(String.Format("Dialing {0} on {1}", number, ActiveLine.Name));
            NewCallLog?.Invoke(this, new NewCallLogEventArgs(new CallLog { CallId = number, CalledId = ActiveLine.Name, Type = CallType.Outgoing, TimeStamp = DateTime.Now }));
            NewCallStateChanged?.Invoke(this, new NewCallStateChangedEventArgs(number, PhoneCallState.Connected, false, DateTime.Now));
        }

        /// <summary>
        /// An incoming call from callerId to calledId that is answered at once; calls that the
        /// ignore settings name are only traced.
        /// </summary>
        public void Ring(string callerId, string calledId)
        {
            if (callerId.Length < IgnoreCallCallIdLength || (!String.IsNullOrEmpty(IgnoreCallCallIdStartsWith) && callerId.StartsWith(IgnoreCallCallIdStartsWith)))
            {
                Trace("Ignored call from " + callerId);
                return;
            }
            Trace(String.Format("Incoming call from {0} to {1}", callerId, calledId));
            NewCallStateChanged?.Invoke(this, new NewCallStateChangedEventArgs(callerId, PhoneCallState.Connected, true, DateTime.Now));
            NewCallLog?.Invoke(this, new NewCallLogEventArgs(new CallLog { CallId = callerId, CalledId = calledId, Type = CallType.Incoming, TimeStamp = DateTime.Now }));
        }

        public void HangUp(string callerId)
        {
            Trace("Call ended: " + callerId);
            NewCallStateChanged?.Invoke(this, new NewCallStateChangedEventArgs(callerId, PhoneCallState.Disconnected, true, DateTime.Now));
        }

        public void ShutDown()
        {
            IsInitialized = false;
            Trace("Provider shut down");
        }

        private void Trace(string text)
        {
            NewCallTrace?.Invoke(this, new NewCallTraceEventArgs(text + Environment.NewLine));
        }
    }

#if LYNC
    public class LyncProvider : StubCtiProvider
#else
    public class TapiAsteriskProvider : StubCtiProvider
#endif
    {
    }
}
