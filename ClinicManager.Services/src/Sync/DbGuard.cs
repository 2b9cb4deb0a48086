using ClinicManager.Core.Exceptions;

namespace ClinicManager.Services.Sync;

/// <summary>Internal helper that serializes SQLite writes behind a <see cref="SemaphoreSlim"/> so concurrent sync/page work cannot trip SQLITE_BUSY.</summary>
internal static class DbGuard
{
    /// <summary>Runs <paramref name="action"/> while holding <paramref name="gate"/>, retrying the wait up to <paramref name="maxAttempts"/> times before <see cref="DbBusyException"/>.</summary>
    public static async Task<T> RunAsync<T>(
        SemaphoreSlim gate, Func<Task<T>> action, TimeSpan attemptTimeout, int maxAttempts, TimeSpan backoff)
    {
        await AcquireAsync(gate, attemptTimeout, maxAttempts, backoff);
        // The release runs only after a successful acquire, since AcquireAsync throws otherwise,
        // so the count cannot be over-released.
        try { return await action(); }
        finally { gate.Release(); }
    }

    /// <summary>Acquires <paramref name="gate"/>, retrying up to <paramref name="maxAttempts"/> times then throwing <see cref="DbBusyException"/>. Unlike <see cref="RunAsync{T}"/> the caller keeps holding the gate, so it must have a matching <see cref="SemaphoreSlim.Release()"/>.</summary>
    public static async Task AcquireAsync(
        SemaphoreSlim gate, TimeSpan attemptTimeout, int maxAttempts, TimeSpan backoff)
    {
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var acquired = false;
            // A throwing wait is treated like a timeout, so it uses up one attempt rather than
            // escaping.
            try { acquired = await gate.WaitAsync(attemptTimeout); }
            catch { acquired = false; }

            if (acquired) return;

            // There is no delay after the last attempt. With DbWriteGate's values the worst case
            // is 3×4 s waits plus 2×200 ms, about 12.4 s, before the throw.
            if (attempt < maxAttempts && backoff > TimeSpan.Zero)
                await Task.Delay(backoff);
        }
        // This is also reached at once when maxAttempts is zero or negative, because the loop
        // never runs.
        throw new DbBusyException();
    }
}
