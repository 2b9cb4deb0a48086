using System;

namespace ClinicManager.Core.Interfaces;

/// <summary>Raised when an access token could not be refreshed.</summary>
public class TokenRefreshFailedEventArgs : EventArgs
{
    public string Reason { get; set; }

    /// <summary>
    /// When true, the failure cannot be recovered silently and the user must sign in again.
    /// </summary>
    public bool RequiresRelogin { get; set; }
}
