/*
 * Holds one call's phone number, activity Guid and start time.
 */
using System;

namespace BraraVik._code
{
    public class CallData
    {
        public string PhoneNumber { get; set; }
        public Guid PhoneCallActivityId { get; set; }
        public DateTime StartTime { get; set; }
    }
}
