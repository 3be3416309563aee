/*
 * Contract for a CTI provider. It exposes its lines and a settable active line, filter settings
 * for call ids, and a MakeCall method. It reports call records, trace text and call-state changes
 * through three events, and ShutDown releases it.
 */
namespace BraraVikCti
{
    using System;
    using System.Collections.Generic;

    public enum PhoneCallState
    {
        Connected = 0,
        Disconnected = 1,
        Other = 2,
    }

    public interface ICtiProvider
    {
        bool IsInitialized
        {
            get;
        }

        int IgnoreCallCallIdLength
        {
            get; set;
        }

        string IgnoreCallCallIdStartsWith
        {
            get; set;
        }

        Line ActiveLine
        {
            get; set;
        }

        List<Line> AvailableLines
        {
            get;
        }

        event EventHandler<NewCallLogEventArgs> NewCallLog;

        event EventHandler<NewCallTraceEventArgs> NewCallTrace;

        event EventHandler<NewCallStateChangedEventArgs> NewCallStateChanged;

        void MakeCall(string number);

        void ShutDown();
    }
}
