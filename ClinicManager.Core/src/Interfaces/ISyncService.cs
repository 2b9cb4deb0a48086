namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for offline synchronization
/// </summary>
public interface ISyncService
{
    /// <summary>
    /// Starts the background sync service
    /// </summary>
    Task StartAsync();
    
    /// <summary>
    /// Stops the background sync service
    /// </summary>
    void Stop();
    
    /// <summary>
    /// Performs a manual sync
    /// </summary>
    Task SyncAsync();
    
    /// <summary>
    /// Checks if online
    /// </summary>
    bool IsOnline { get; }
    
    /// <summary>
    /// Gets the last sync time
    /// </summary>
    DateTime? LastSyncTime { get; }
    
    /// <summary>
    /// Gets the number of pending operations
    /// </summary>
    int PendingOperationsCount { get; }
    
    /// <summary>
    /// Event raised when connection status changes
    /// </summary>
    event EventHandler<bool>? OnConnectionStatusChanged;
    
    /// <summary>
    /// Event raised when sync completes
    /// </summary>
    event EventHandler<SyncCompletedEventArgs>? OnSyncCompleted;
}
