using System.Data.Common;

namespace ClinicManager.Data;

/// <summary>
/// Shares an ADO.NET transaction with EF Core connections under the same asynchronous context.
/// Only one scope may be active at a time.
/// </summary>
public sealed class LocalTransactionScope : IDisposable
{
    private static readonly AsyncLocal<LocalTransactionScope?> Slot = new();
    private bool _disposed;

    /// <summary>
    /// A disposed scope reports no transaction even when it is still the value seen by this flow.
    /// </summary>
    public static DbTransaction? Current { get { var scope = Slot.Value; return scope is { _disposed: false } ? scope.Transaction : null; } }

    public DbTransaction Transaction { get; }
    /// <summary>
    /// AsyncLocal values flow into child tasks, so a scope set here is also seen by work started
    /// after it. A second scope in the same flow throws until the first is disposed.
    /// </summary>
    public LocalTransactionScope(DbTransaction transaction) { if (Current is not null) throw new InvalidOperationException("A local transaction is already active."); Transaction = transaction; Slot.Value = this; }
    public void Dispose() { _disposed = true; Slot.Value = null; }
}
