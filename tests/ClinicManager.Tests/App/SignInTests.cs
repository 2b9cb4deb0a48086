using System.Net;
using System.Text;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Security;

namespace ClinicManager.Tests.App;

/// <summary>
/// Sign-in as LoginWindow drives it (AuthService.LoginAsync, then Logout) on the app's services
/// and workspace database; the clinic's server is a local handler that is reachable or not.
/// </summary>
public sealed class SignInTests : IDisposable
{
    private readonly Server _server = new();
    private readonly ServiceHost _host;

    public SignInTests() => _host = new ServiceHost(_server);

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Server_sign_in_then_offline_fallback_lockout_sign_out_and_other_clinic()
    {
        var auth = _host.Get<IAuthService>();
        var tokens = _host.Get<ICredentialStorage>();
        var mobile = "0912" + Random.Shared.Next(1000000, 9999999);
        await _host.Get<IUserService>().CreateAsync(new User
        {
            Username = mobile, Mobile = mobile, Email = "", FirstName = "سارا", LastName = "احمدی",
            Role = "Admin", ClinicId = 1
        }, "Clinic#2026");

        // Server reachable and accepting: its tokens are stored and the user comes from the answer.
        _server.Up = true;
        _server.AccountClinicId = 1;
        var online = await auth.LoginAsync(mobile, "Clinic#2026");
        Assert.True(online.Success);
        Assert.True(AuthTokens.IsRealOnlineToken(online.AccessToken));
        Assert.Equal(("a1", "Admin"), (tokens.GetAccessToken(), auth.GetCurrentUser()!.Role));
        auth.Logout();
        Assert.False(auth.IsLoggedIn);

        // Server unreachable: the local account signs in offline, a wrong password is refused.
        _server.Up = false;
        var offline = await auth.LoginAsync(mobile, "Clinic#2026");
        Assert.True(offline.Success);
        Assert.False(AuthTokens.IsRealOnlineToken(offline.AccessToken));
        Assert.Equal("سارا", auth.GetCurrentUser()!.FirstName);
        auth.Logout();
        Assert.False((await auth.LoginAsync(mobile, "wrong-password")).Success);

        // Repeated failures lock the account, even against the right password.
        for (var i = 1; i < LoginAttemptTracker.MaxAttempts; i++)
            await auth.LoginAsync(mobile, "wrong-password");
        var locked = await auth.LoginAsync(mobile, "Clinic#2026");
        Assert.False(locked.Success);
        Assert.Contains("قفل", locked.Message);
        LoginAttemptTracker.ClearAttempts(mobile);

        // An account the server files under another clinic gets the switch offer, and no tokens.
        tokens.ClearAll();
        _server.Up = true;
        _server.AccountClinicId = 2;
        var elsewhere = await auth.LoginAsync(mobile, "Clinic#2026");
        Assert.False(elsewhere.Success);
        Assert.Equal(2, elsewhere.SwitchToClinicId);
        Assert.Null(tokens.GetAccessToken());
        Assert.False(auth.IsLoggedIn);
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
}
