using System.Net;
using ClinicManager.Core.Interfaces;

namespace ClinicManager.Tests.App;

/// <summary>
/// The licence gate of the app's start (App.PassLicenseGateAsync): LicenseKeyView activates the
/// chosen licence file through the app's LicenseService, and the gate opens only when the service
/// then holds a valid licence. The licence server here is a local stand-in that refuses.
/// </summary>
public class LicenseGateTests
{
    private sealed class RefusingLicenceServer : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
        }
    }

    [Fact]
    public async Task A_forged_licence_file_or_a_key_the_server_refuses_leaves_the_gate_closed()
    {
        var server = new RefusingLicenceServer();
        using var host = new ServiceHost(server);
        var licenses = host.Get<ILicenseService>();

        var file = Path.Combine(host.Root, "forged.lic");
        File.WriteAllText(file, """
            {"version":1,"license_key":"ABCD-EFGH-IJKL-MNOP","clinic_id":3,"owner_name":"کلینیک آزمون",
             "owner_phone":"09120000000","plan":"enterprise","expires_at":"2099-01-01","signature":"Zm9yZ2Vk"}
            """);

        var fromFile = await licenses.ActivateAsync(file);
        Assert.False(fromFile.Success);
        Assert.Equal(LicenseActivationError.InvalidSignature, fromFile.Error);

        var missing = await licenses.ActivateAsync(file + ".missing");
        Assert.Equal(LicenseActivationError.FileNotFound, missing.Error);

        // A well-formed key goes to the server; its refusal stands.
        var fromKey = await licenses.ActivateWithKeyAsync("ABCD-EFGH-IJKL-MNOP");
        Assert.False(fromKey.Success);
        Assert.True(server.Calls > 0);

        Assert.Null(licenses.CurrentLicense);
        Assert.False(licenses.IsLicenseValid);
    }
}
