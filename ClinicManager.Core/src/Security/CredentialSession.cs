using System;
using System.Runtime.CompilerServices;
using System.Threading;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.Core.Security;

/// <summary>
/// Lock-serialised current-session fence over one credential store. Every
/// writer and every post-await read callback enters this same store-scoped
/// section; unrelated stores are never serialised against each other.
/// </summary>
public static class CredentialSession
{
    /// <summary>
    /// Keyed weakly by store identity: state disappears together with the store and never keeps it
    /// alive, and two store instances never share a fence.
    /// </summary>
    private static readonly ConditionalWeakTable<ICredentialStorage, State> Sessions = new();

    private sealed class State
    {
        public long Generation;
    }

    public static long Generation(ICredentialStorage store)
    {
        // Locks on the per-store State object, so readers wait while Change is running and never
        // see the new generation before write() has finished.
        var state = Sessions.GetOrCreateValue(store);
        lock (state)
        {
            return state.Generation;
        }
    }

    /// <summary>
    /// Invalidate user-owned state/continuations and persist its replacement in
    /// one serialised transaction.
    /// </summary>
    public static long Change(ICredentialStorage store, Action write)
    {
        var state = Sessions.GetOrCreateValue(store);
        lock (state)
        {
            // The bump happens before write(), so a callback holding the old generation fails
            // IfCurrent even if write() throws partway through.
            state.Generation++;
            write();
            return state.Generation;
        }
    }

    public static bool IfCurrent(ICredentialStorage store, long generation, Action action)
    {
        var state = Sessions.GetOrCreateValue(store);
        lock (state)
        {
            // A generation taken before an await no longer matches once any Change has run; the
            // action is then skipped and false is returned.
            if (generation != state.Generation)
            {
                return false;
            }
            // Runs while the lock is held, so action must not wait on another thread that needs
            // this store's lock, or the two deadlock.
            action();
            return true;
        }
    }

    /// <summary>
    /// Store the refreshed tokens only if the session generation is still current
    /// and the stored refresh token is still the one used for the exchange. The
    /// check runs under the same credential lock as the writes.
    /// </summary>
    public static bool CommitRefresh(ICredentialStorage store, long generation,
        string? refreshUsed, string accessToken, string? refreshToken,
        CancellationToken ct = default)
    {
        // The result is captured outside the lambda because IfCurrent returning true only means
        // the generation matched, not that the tokens were written.
        var committed = false;
        IfCurrent(store, generation, () =>
        {
            // Checked inside the lock, so a cancellation that arrives there throws before any
            // write; it does not return false.
            ct.ThrowIfCancellationRequested();
            // If another refresh has already rotated the stored refresh token, nothing is written,
            // so a stale exchange cannot overwrite newer credentials.
            if (store.GetRefreshToken() != refreshUsed)
            {
                return;
            }
            // A null or empty new refresh token keeps the stored one in place, while the access
            // token is always replaced.
            if (!string.IsNullOrEmpty(refreshToken))
            {
                store.StoreRefreshToken(refreshToken);
            }
            store.StoreAccessToken(accessToken);
            committed = true;
        });
        return committed;
    }
}

/// <summary>
/// Payload raised for a session already rejected by the server. A handler should
/// evaluate IsCurrent under CredentialSession's lock and not cache the result.
/// </summary>
public sealed class CredentialSessionExpiredEventArgs : EventArgs
{
    /// <summary>
    /// The token from the rejected response is kept so that IsCurrent can tell a later re-login or
    /// refresh apart from the expired session.
    /// </summary>
    private readonly string expiredAccessToken;

    public CredentialSessionExpiredEventArgs(long generation, string accessToken)
    {
        Generation = generation;
        expiredAccessToken = accessToken;
    }

    /// <summary>Generation of the ApiClient that observed the expired response.</summary>
    public long Generation { get; }

    public bool IsCurrent(ICredentialStorage store)
    {
        var current = false;
        // Current only while the generation is unchanged and the store still holds the exact token
        // that was rejected; a refreshed token returns false.
        CredentialSession.IfCurrent(store, Generation,
            () => current = store.GetAccessToken() == expiredAccessToken);
        return current;
    }
}
