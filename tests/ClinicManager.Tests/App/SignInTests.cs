using System.Net;
using System.Text;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;
using ClinicManager.Data;
using ClinicManager.Services;
using ClinicManager.Services.Sync;
using Microsoft.EntityFrameworkCore;

namespace ClinicManager.Tests.App;

/// <summary>
/// Sign-in as LoginWindow drives it (AuthService.LoginAsync, then Logout), on a real SQLite
/// database made as the program's start makes it; the clinic's server is a local handler behind
/// ApiClient that is reachable or not.
/// </summary>
public sealed class SignInTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sign-in-").FullName;
    private readonly Server _server = new();
    private readonly Tokens _tokens = new();
    private readonly UserService _users;
    private readonly AuthService _auth;

    public SignInTests()
    {
        var path = Path.Combine(_dir, "clinic.db");
        ClinicDatabase.Prepare(path);
        var options = new DbContextOptionsBuilder<ClinicDbContext>();
        ClinicDatabase.Configure(options, path);
        var factory = new Factory(options.Options);
        var api = new ApiClient("http://clinic.test/api/v1", _tokens, transport: _server);
        var engine = new OfflineFirstSaveService(factory, api);
        _users = new UserService(factory, api, engine, new DbWriteGate());
        _auth = new AuthService(api, _tokens, _users, engine, dbFactory: factory);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Server_sign_in_then_offline_fallback_lockout_sign_out_and_other_clinic()
    {
        var mobile = "0912" + Random.Shared.Next(1000000, 9999999);
        await _users.CreateAsync(new User
        {
            Username = mobile, Mobile = mobile, Email = "", FirstName = "سارا", LastName = "احمدی",
            Role = "Admin", ClinicId = 1
        }, "Clinic#2026");

        // Server reachable and accepting: its tokens are stored and the user comes from the answer.
        _server.Up = true;
        _server.AccountClinicId = 1;
        var online = await _auth.LoginAsync(mobile, "Clinic#2026");
        Assert.True(online.Success);
        Assert.True(AuthTokens.IsRealOnlineToken(online.AccessToken));
        Assert.Equal(("a1", "Admin"), (_tokens.GetAccessToken(), _auth.GetCurrentUser()!.Role));
        _auth.Logout();
        Assert.False(_auth.IsLoggedIn);

        // Server unreachable: the local account signs in offline, a wrong password is refused.
        _server.Up = false;
        var offline = await _auth.LoginAsync(mobile, "Clinic#2026");
        Assert.True(offline.Success);
        Assert.False(AuthTokens.IsRealOnlineToken(offline.AccessToken));
        Assert.Equal("سارا", _auth.GetCurrentUser()!.FirstName);
        _auth.Logout();
        Assert.False((await _auth.LoginAsync(mobile, "wrong-password")).Success);

        // Repeated failures lock the account, even against the right password.
        for (var i = 1; i < LoginAttemptTracker.MaxAttempts; i++)
            await _auth.LoginAsync(mobile, "wrong-password");
        var locked = await _auth.LoginAsync(mobile, "Clinic#2026");
        Assert.False(locked.Success);
        Assert.Contains("قفل", locked.Message);
        LoginAttemptTracker.ClearAttempts(mobile);

        // An account the server files under another clinic gets the switch offer, and no tokens.
        _tokens.ClearAll();
        _server.Up = true;
        _server.AccountClinicId = 2;
        var elsewhere = await _auth.LoginAsync(mobile, "Clinic#2026");
        Assert.False(elsewhere.Success);
        Assert.Equal(2, elsewhere.SwitchToClinicId);
        Assert.Null(_tokens.GetAccessToken());
        Assert.False(_auth.IsLoggedIn);
    }

    private sealed class Factory(DbContextOptions<ClinicDbContext> options) : IDbContextFactory<ClinicDbContext>
    {
        public ClinicDbContext CreateDbContext() => new(options);
    }

    /// <summary>The clinic's server: accepts the desktop sign-in for an account of AccountClinicId.</summary>
    private sealed class Server : HttpMessageHandler
    {
        public bool Up;
        public int AccountClinicId;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (!Up) throw new HttpRequestException("connection refused");
            if (request.RequestUri!.AbsolutePath.EndsWith("/auth/login/desktop"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(
                        $$"""{"success":true,"access_token":"a1","refresh_token":"r1","user_id":7,"role":"admin","clinic_id":{{AccountClinicId}}}""",
                        Encoding.UTF8, "application/json")
                });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private sealed class Tokens : ICredentialStorage
    {
        private readonly Dictionary<string, string> _values = new();
        public void StoreAccessToken(string token) => _values["access"] = token;
        public string? GetAccessToken() => _values.GetValueOrDefault("access");
        public void StoreRefreshToken(string token) => _values["refresh"] = token;
        public string? GetRefreshToken() => _values.GetValueOrDefault("refresh");
        public void ClearAll() => _values.Clear();
        public bool HasAccessToken => _values.ContainsKey("access");
        public void StoreValue(string key, string value) => _values[key] = value;
        public string? GetValue(string key) => _values.GetValueOrDefault(key);
    }
}
