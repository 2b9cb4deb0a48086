using ClinicManager.Core.Interfaces;
using ClinicManager.Data;

namespace ClinicManager.Services.Sync;

/// <summary>Process-wide <see cref="SemaphoreSlim"/>(1,1) gate that serializes every DB transaction so page-triggered writes cannot collide with background sync (SQLITE_BUSY). Waits up to 4 s per attempt for up to 3 attempts before throwing <see cref="ClinicManager.Core.Exceptions.DbBusyException"/>.</summary>
#pragma warning disable CS0618, CS0612
public sealed class DbWriteGate : IDbWriteGate
{
    /// <summary>
    /// This must stay at least 1, or every gated write throws DbBusyException without waiting.
    /// </summary>
    private const int MaxAttempts = 3;

    /// <summary>Internal so other code in this assembly can share the same gate.</summary>
    internal static readonly SemaphoreSlim Gate = new(1, 1);

    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan Backoff = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// The scope check is what makes nested writes possible. The gate allows one holder, so if an
    /// action run inside a scope took it again, it would wait on itself and end in DbBusyException.
    /// </summary>
    public Task<T> RunAsync<T>(Func<Task<T>> action) =>
        // Inside an explicit LocalTransactionScope the action runs directly, without taking the
        // non-reentrant gate; with no scope the action is gated.
        LocalTransactionScope.Current is null ? DbGuard.RunAsync(Gate, action, AttemptTimeout, MaxAttempts, Backoff) : action();

    /// <summary>
    /// The non-generic overload wraps the action as Task&lt;bool&gt; only so that it can reuse the
    /// single generic DbGuard path.
    /// </summary>
    public Task RunAsync(Func<Task> action) =>
        LocalTransactionScope.Current is null
            ? DbGuard.RunAsync(Gate, async () => { await action(); return true; }, AttemptTimeout, MaxAttempts, Backoff)
            : action();
}
