using ClinicManager.App.Services;
using ClinicManager.Core.Interfaces;
using ClinicManager.Data;
using Microsoft.Data.Sqlite;
using ClinicManager.Infrastructure.Security;

namespace ClinicManager.Tests.App;

/// <summary>
/// The start after a switch to a clinic never opened on this PC: ClinicDatabase.OpenWorkspace
/// applies the switch, then ClinicSwitchService.CompleteSwitch writes the new clinic's values to
/// the credential store.
/// </summary>
public class ClinicSwitchTests
{
    /// <summary>
    /// The app's CredentialStorage keeps values under DPAPI, which is Windows-only: each value
    /// passes the real store's own checks first and is then kept in memory.
    /// </summary>
    private sealed class Store(string root) : ICredentialStorage
    {
        private readonly CredentialStorage _real = new(root);
        private readonly ServiceHost.MemoryCredentials _values = new();

        public void StoreValue(string key, string value)
        {
            try { _real.StoreValue(key, value); }
            catch (PlatformNotSupportedException) { }
            _values.StoreValue(key, value);
        }

        public string? GetValue(string key) => _values.GetValue(key);
        public void StoreAccessToken(string token) => _values.StoreAccessToken(token);
        public string? GetAccessToken() => _values.GetAccessToken();
        public void StoreRefreshToken(string token) => _values.StoreRefreshToken(token);
        public string? GetRefreshToken() => _values.GetRefreshToken();
        public void ClearAll() => _values.ClearAll();
        public bool HasAccessToken => _values.HasAccessToken;
    }

    [Fact]
    public void A_clinic_never_opened_here_starts_with_no_sync_time_or_cursor()
    {
        using var host = new ServiceHost();
        // The start switches before anything opens the database: the host's pooled connection goes.
        SqliteConnection.ClearAllPools();
        ClinicWorkspace.MarkActive(1);
        ClinicWorkspace.RequestSwitch(2);
        var outcome = ClinicDatabase.OpenWorkspace()!;
        Assert.False(outcome.RestoredExisting);

        var store = new Store(host.Root);
        ClinicSwitchService.CompleteSwitch(store, outcome);

        Assert.Equal("2", store.GetValue("clinic_id"));
        Assert.Null(store.GetValue("last_sync_time_2"));
        Assert.Null(store.GetValue("seq_cursors_2"));
    }
}
