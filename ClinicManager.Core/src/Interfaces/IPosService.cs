using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

/// <summary>
/// Service for managing POS (point of sale) payments
/// </summary>
public interface IPosService
{
    /// <summary>
    /// Checks if POS is enabled in settings
    /// </summary>
    bool IsEnabled { get; }
    
    /// <summary>
    /// Checks if POS device is connected
    /// </summary>
    bool IsConnected { get; }
    
    /// <summary>
    /// True once the configured device has been confirmed present.
    /// </summary>
    bool IsDeviceVerified { get; }
    
    /// <summary>Read-only diagnosis of the POS setup.</summary>
    Task<PosDiagnosisResult> DiagnoseAsync();

    /// <summary>
    /// Starts POS service and connects to configured device
    /// </summary>
    Task StartAsync();
    
    /// <summary>
    /// Stops POS service and disconnects from device
    /// </summary>
    void Stop();
    
    /// <summary>
    /// Requests a payment for the given amount.
    /// </summary>
    Task<PosResult> RequestPaymentAsync(decimal amount, string description);

    /// <summary>
    /// Reserves an invoice number for the next transaction.
    /// </summary>
    string ReserveInvoiceNumber();

    /// <summary>
    /// Same as above, but with a caller-supplied (already-reserved) invoice number.
    /// </summary>
    Task<PosResult> RequestPaymentAsync(decimal amount, string description, string invoiceNumber);
    
    /// <summary>
    /// Queries a POS transaction by its trace number.
    /// </summary>
    Task<PosTransactionInfo> GetTransactionAsync(string traceNumber);
    
    /// <summary>
    /// Event raised when connection status changes
    /// </summary>
    event EventHandler<bool>? OnConnectionChanged;
    
    /// <summary>
    /// Event raised when transaction completes
    /// </summary>
    event EventHandler<PosResult>? OnTransactionCompleted;
    
    /// <summary>
    /// Gets list of available COM ports on the system
    /// </summary>
    List<string> GetAvailablePorts();
    
    /// <summary>
    /// Sets the COM port for device communication
    /// </summary>
    void SetPort(string portName);
    
    /// <summary>
    /// Tests connection to the configured POS device
    /// </summary>
    Task<bool> TestConnectionAsync();

    /// <summary>
    /// Cancels current POS transaction if any
    /// </summary>
    Task<bool> CancelCurrentTransactionAsync();
}
