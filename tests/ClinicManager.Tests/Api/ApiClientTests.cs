/*
 * Drives ApiClient against an in-process HttpMessageHandler that records every request with its
 * body and answers from a lambda, so the tests can check both what the client sent and how it read
 * the reply. Store is an in-memory ICredentialStorage that lets a test seed tokens beforehand and
 * inspect them afterwards. The tests cover three cases: sign-in, one token refresh and replay
 * during sync, and a refresh that fails.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ClinicManager.Api;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Sync;

namespace ClinicManager.Tests.Api;

/// <summary>
/// ApiClient over a local handler that answers by route; nothing leaves the process.
/// </summary>
public class ApiClientTests
{
    /// <summary>
    /// Route paths are appended to this base, so the handler sees AbsolutePath values such as
    /// "/api/v1/sync/".
    /// </summary>
    private const string BaseUrl = "http://clinic.test/api/v1";

    private sealed class Server : HttpMessageHandler
    {
        /// <summary>
        /// Appended in send order, so a test can index Seen to check the order of calls, for
        /// example sync, then refresh, then sync.
        /// </summary>
        public readonly List<(HttpRequestMessage Request, string Body)> Seen = new();
        private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _answer;
        public Server(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => _answer = answer;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read here, before the answer is built, so _answer can branch on it and
            // Seen keeps it after the request is gone.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            Seen.Add((request, body));
            return _answer(request, body);
        }
    }

    private sealed class Store : ICredentialStorage
    {
        private readonly Dictionary<string, string> _values = new();
        public string? Access, Refresh;
        public void StoreAccessToken(string token) => Access = token;
        public string? GetAccessToken() => Access;
        public void StoreRefreshToken(string token) => Refresh = token;
        public string? GetRefreshToken() => Refresh;
        public void ClearAll() { Access = Refresh = null; _values.Clear(); }
        public bool HasAccessToken => Access is not null;
        public void StoreValue(string key, string value) => _values[key] = value;
        public string? GetValue(string key) => _values.GetValueOrDefault(key);
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task Sign_in_posts_the_credentials_and_reads_tokens_or_a_definitive_rejection()
    {
        // Any body carrying the JSON string "good" succeeds; every other body gets 429 with a
        // Retry-After of 90 seconds and a "detail" message.
        var server = new Server((req, body) => body.Contains("\"good\"")
            ? Json(HttpStatusCode.OK, """{"success":true,"access_token":"a1","refresh_token":"r1","user_id":7,"clinic_id":3}""")
            : new HttpResponseMessage(HttpStatusCode.TooManyRequests)
            {
                Content = new StringContent("""{"detail":"تلاش بیش از حد"}""", Encoding.UTF8, "application/json"),
                Headers = { RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(90)) }
            });
        using var api = new ApiClient(BaseUrl, new Store(), transport: server);

        var ok = await api.LoginAsync("09120000000", "good", clinicId: 3);
        var (request, sent) = server.Seen[0];
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal($"{BaseUrl}/auth/login/desktop", request.RequestUri!.ToString());
        using (var doc = JsonDocument.Parse(sent))
        {
            Assert.Equal("09120000000", doc.RootElement.GetProperty("mobile").GetString());
            Assert.Equal(3, doc.RootElement.GetProperty("clinic_id").GetInt32());
        }
        Assert.True(ok.Success);
        Assert.Equal(("a1", "r1", 7, 3), (ok.AccessToken, ok.RefreshToken, ok.UserId, ok.ClinicId));

        var refused = await api.LoginAsync("09120000000", "bad");
        Assert.False(refused.Success);
        // A 429 is expected to count as a definitive rejection from the server but not as a
        // rejection of the credentials, so the caller can tell throttling from a wrong password.
        Assert.True(refused.IsDefinitiveServerRejection);
        Assert.False(refused.IsCredentialRejection);
        Assert.Equal("تلاش بیش از حد", refused.Message);
        // The seconds come from the Retry-After header (TimeSpan.FromSeconds(90)), not from the
        // JSON body.
        Assert.Equal(90, refused.RetryAfterSeconds);
    }

    [Fact]
    public async Task Sync_refreshes_an_expired_token_once_and_sends_the_batch_again()
    {
        var store = new Store { Access = "old", Refresh = "r1" };
        // Only requests still carrying the bearer "old" get 401. After a refresh the replayed sync
        // carries "new" and falls through to the success arm.
        var server = new Server((req, body) => req.RequestUri!.AbsolutePath switch
        {
            "/api/v1/auth/refresh/desktop" => Json(HttpStatusCode.OK, """{"success":true,"access_token":"new","refresh_token":"r2"}"""),
            _ when req.Headers.Authorization?.Parameter == "old" => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            _ => Json(HttpStatusCode.OK, """{"sync_id":"6f1c2a56-0000-4000-8000-000000000001","status":"completed"}""")
        });
        using var api = new ApiClient(BaseUrl, store, transport: server);
        var installation = Guid.NewGuid();
        // The callback returning 4 should surface as the X-Renmeren-Queue-Pending header on sync
        // requests.
        api.ConfigureSyncTelemetry(installation, () => 4);

        var result = await api.SyncAsync(new SyncRequest { ClinicId = 3 });

        Assert.Equal(["/api/v1/sync/", "/api/v1/auth/refresh/desktop", "/api/v1/sync/"],
            server.Seen.Select(s => s.Request.RequestUri!.AbsolutePath));
        // The refresh call must send the stored refresh token r1 in its JSON body.
        Assert.Contains("\"refresh_token\":\"r1\"", server.Seen[1].Body);
        var (resent, body) = server.Seen[2];
        Assert.Equal("Bearer new", resent.Headers.Authorization!.ToString());
        Assert.Equal(installation.ToString(), resent.Headers.GetValues("X-Renmeren-Installation").Single());
        Assert.Equal("4", resent.Headers.GetValues("X-Renmeren-Queue-Pending").Single());
        Assert.Equal(3, JsonDocument.Parse(body).RootElement.GetProperty("clinic_id").GetInt32());
        Assert.Equal(("new", "r2"), (store.Access, store.Refresh));
        Assert.Equal("completed", result!.Status);
        // A successful replay leaves no failure status behind.
        Assert.Null(api.LastSyncFailureStatus);
    }

    [Fact]
    public async Task Sync_whose_refresh_is_rejected_raises_OnSessionExpired_once_and_keeps_the_failure()
    {
        var store = new Store { Access = "old", Refresh = "r1" };
        // Every request, refresh included, answers 401, so the refresh cannot recover the session.
        var server = new Server((_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        using var api = new ApiClient(BaseUrl, store, transport: server);
        var expired = 0;
        api.OnSessionExpired += (_, _) => expired++;

        Assert.Null(await api.SyncAsync(new SyncRequest()));
        Assert.Null(await api.SyncAsync(new SyncRequest()));

        // Two failed syncs raise the event only once, so the session-expired signal is not
        // repeated on later attempts.
        Assert.Equal(1, expired);
        Assert.Equal(HttpStatusCode.Unauthorized, api.LastSyncFailureStatus);
        // A rejected refresh must leave the stored tokens exactly as they were.
        Assert.Equal(("old", "r1"), (store.Access, store.Refresh));
    }
}
