/*
 * Event payloads for inactivity: the warning carries the time remaining, and the timeout carries
 * the inactivity duration.
 */
using System;

namespace ClinicManager.Core.Interfaces
{
    //Session Timeout Events
    public class SessionTimeoutWarningEventArgs : EventArgs
    {
        public TimeSpan TimeRemaining { get; set; }
    }

    public class SessionTimeoutEventArgs : EventArgs
    {
        public TimeSpan InactivityDuration { get; set; }
    }
}
