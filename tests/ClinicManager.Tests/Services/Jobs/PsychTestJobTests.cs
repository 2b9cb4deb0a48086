/*
 * Runs the psychological-test flow against an HttpMessageHandler that plays the clinic's server.
 * The single test checks that assignment is refused while signed out. It then signs in and syncs
 * so the locally created client gets a server id, and assigns a test under that id. Finally it
 * records an in-clinic test whose charge comes back as a synced change and lands in the client's
 * debt. The handler answers by URL path suffix and keeps what was pushed, so each delta pull
 * echoes it with server ids plus any charges queued by in-clinic requests.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Api;
using ClinicManager.Core.Sync;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Psychological tests, server-backed, through PsychTestService and
/// PsychTestBillingService as PsychTestAssignDialog and RecordInClinicTestDialog call them; the
/// charge comes back with the sync and is billed into the client's debt.</summary>
public sealed class PsychTestJobTests
{
    /// <summary>
    /// The sync runs before AssignAsync so the client already has a server id. The AssignedClientId
    /// check confirms that this id, not the local one, is what reaches the server.
    /// </summary>
    [Fact]
    public async Task Signed_in_admin_assigns_a_test_to_a_synced_client_and_one_recorded_in_clinic_is_billed_to_its_debt()
    {
        var server = new Server();
        using var host = new ServiceHost(server);
        var tests = host.Get<IPsychTestService>();
        var client = await JobSeed.ClientAsync(host);

        // Not signed in: refused before the server is asked.
        Assert.Equal(PsychTestOperationStatus.NotPermitted, (await tests.AssignAsync(client, 3, false)).Status);

        await JobSeed.SignInAdminAsync(host);
        await host.Get<ISyncService>().SyncAsync();
        // The pushed client comes back with a server id numbered from FirstServerId upward, and
        // reading it by LocalId yields that id.
        var serverId = (await host.Get<IClientService>().GetByLocalIdAsync(client.LocalId))!.Id;
        var assigned = await tests.AssignAsync(client, 3, sendSms: false);

        Assert.True(assigned.IsSuccess, assigned.Message);
        Assert.Equal(serverId, server.AssignedClientId);

        // Recorded in the clinic: the server bills it, and the sync that follows brings the charge.
        await host.Get<PsychTestBillingService>().RecordInClinicAsync(new InClinicTestRequestDto
        {
            ClientLocalId = client.LocalId, DefinitionKey = "mmpi", TestDate = "1405-09-22", Amount = 300_000, PaymentMethod = "pos"
        });
        // The charge carries the request's 300,000 and is read back as debt under the client's
        // server id.
        Assert.Equal(300_000m, await host.Get<IPaymentService>().GetClientDebtAsync(serverId));
    }

    /// <summary>The clinic's server: sign-in, health, sync push and pull, test assignment and in-clinic billing.</summary>
    private sealed class Server : HttpMessageHandler
    {
        /// <summary>
        /// The i-th pushed change is echoed with ServerId FirstServerId + i, for example 900 for
        /// the first and 902 for the third.
        /// </summary>
        public const int FirstServerId = 900;
        /// <summary>
        /// Stays null until a test assignment arrives, then holds the client_id from that request's
        /// body.
        /// </summary>
        public int? AssignedClientId;
        /// <summary>
        /// Every change pushed to /sync/ accumulates here and is never cleared, so each delta pull
        /// echoes all of them again.
        /// </summary>
        private readonly List<EntityChange> _pushed = new();
        /// <summary>
        /// Holds charge changes queued by in-clinic requests, each with ServerId 41, returned on
        /// every later delta pull.
        /// </summary>
        private readonly List<EntityChange> _charges = new();

        /// <summary>
        /// Routes on the end of the request path, and anything unmatched gets 404. Request bodies
        /// are read only by the routes that use them.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path.EndsWith("/auth/login/desktop"))
                return Json("""{"success":true,"access_token":"a1","refresh_token":"r1","user_id":7,"role":"admin","clinic_id":1}""");
            if (path.EndsWith("/health")) return Json("{\"status\":\"ok\"}");
            // The trailing slash matters: only a path ending in /psych-tests/ matches this route.
            if (path.EndsWith("/psych-tests/"))
            {
                using var doc = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
                AssignedClientId = doc.RootElement.GetProperty("client_id").GetInt32();
                return Json("""{"instance_id":55,"definition_key":"mmpi","status":"pending","sms_sent":false}""");
            }
            if (path.EndsWith("/in-clinic-tests"))
            {
                using var doc = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
                var clientId = doc.RootElement.GetProperty("client_id").GetInt32();
                _charges.Add(new EntityChange
                {
                    EntityType = "psych_test_charge", LocalId = Guid.NewGuid(), ServerId = 41, Version = 1, Operation = "create",
                    Data = new()
                    {
                        ["client_id"] = JsonSerializer.SerializeToElement(clientId),
                        ["amount"] = JsonSerializer.SerializeToElement(doc.RootElement.GetProperty("amount").GetDecimal()),
                        ["title"] = JsonSerializer.SerializeToElement("MMPI"), ["instance_id"] = JsonSerializer.SerializeToElement(56)
                    }
                });
                // With a $$ raw string, {{ }} marks the interpolation, so single braces stay
                // literal JSON.
                return Json($$"""{"instance_id":56,"charge_id":41,"client_id":{{clientId}},"definition_key":"mmpi","amount":300000}""");
            }
            if (path.EndsWith("/sync/delta"))
            {
                // Pushed changes get their index-based server ids, the queued charges are
                // appended, and everything is grouped by EntityType into the response dictionary.
                var echo = _pushed.Select((c, i) => new EntityChange
                {
                    EntityType = c.EntityType, LocalId = c.LocalId, ServerId = FirstServerId + i,
                    Operation = c.Operation, Version = c.Version, Data = c.Data
                }).Concat(_charges).GroupBy(c => c.EntityType).ToDictionary(g => g.Key, g => g.ToList());
                return Json(JsonSerializer.Serialize(new DeltaSyncResponse { Changes = echo }));
            }
            if (path.EndsWith("/sync/"))
            {
                // Nothing is applied here. The changes are only stored for the next delta echo,
                // and an empty SyncResponse is returned.
                _pushed.AddRange(JsonSerializer.Deserialize<SyncRequest>(await request.Content!.ReadAsStringAsync(ct))!.Changes);
                return Json(JsonSerializer.Serialize(new SyncResponse()));
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        private static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}
