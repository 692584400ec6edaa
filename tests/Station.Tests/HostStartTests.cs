/*
 * Starts the Host as a managed process through Station and checks its startup. The Host stops when
 * radio settings are missing. It moves an older settings file into the credentials folder and
 * serves /health on loopback only. Given a LAN address and certificate through environment
 * variables, it adds an HTTPS listener on 7611 that demands the operator's Basic credentials. The
 * LAN test builds its own veth interface with the ip tool and deletes it afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Station.Tests;

public class HostStartTests
{
    [Fact]
    public void ManagedStartRefusesWithoutRadioSettings()
    {
        using var station = new Station();
        // StartHost throws from Station.WaitFor when the Host exits before port 7610 opens. The
        // message carries the Host's own output, where this complaint appears.
        var error = Assert.Throws<InvalidOperationException>(() => station.StartHost());
        Assert.Contains("Radio settings are missing", error.Message);
    }

    [Fact]
    public async Task ManagedStartMovesOlderSettingsAndAnswersHealth()
    {
        using var station = new Station();
        // The older location is the parent of CredentialsDir, one level above where the Host now
        // expects the file.
        var legacy = Path.Combine(station.CredentialsDir, "..", "radio-settings.json");
        Directory.CreateDirectory(station.CredentialsDir);
        File.WriteAllText(legacy, """{"RadioIp":"127.0.0.1","UserId":"operator","Password":"radio-pass"}""");
        station.StartHost();
        using var http = new HttpClient();
        var body = await http.GetStringAsync("http://127.0.0.1:7610/health");
        Assert.Contains("\"radioConnected\":false", body);
        Assert.False(Station.Listening(7610, "127.0.0.2"));
        // The password in the new file and the absence of the old one show that the settings were
        // moved, not copied.
        Assert.Contains("radio-pass", File.ReadAllText(station.RadioSettingsFile));
        Assert.False(File.Exists(legacy));
    }

    /// <summary>
    /// Needs a private LAN address: it makes one on an interface of its own, so it runs only
    /// inside a network namespace with loopback alone (the README's test command).
    /// </summary>
    [Fact]
    public async Task LanHttpsAsksForTheOperatorLogin()
    {
        // Any interface other than loopback means the test is outside a namespace of its own,
        // where adding and deleting lan0 would change the machine's real network.
        Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback),
            "Run inside a network namespace of its own (see README).");
        foreach (var command in new[] { "link add lan0 type veth peer name lan1", "addr add 10.76.10.1/24 dev lan0", "link set lan0 up", "link set lan1 up" })
            Process.Start("ip", command).WaitForExit();
        try { await HttpsAsksForTheOperatorLogin(); }
        finally { Process.Start("ip", "link del lan0").WaitForExit(); }
    }

    static async Task HttpsAsksForTheOperatorLogin()
    {
        using var station = new Station();
        station.WriteRadioSettings();
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=10.76.10.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Backdating the start by five minutes keeps the certificate valid at once despite small
        // clock differences.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.Combine(station.Home, "lan.pfx");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "pfx-pass"));
        station.StartHost(("MELDANIX_REMOTE_LAN_IP", "10.76.10.1"), ("MELDANIX_REMOTE_HTTPS_PFX", pfx), ("MELDANIX_REMOTE_HTTPS_PASSWORD", "pfx-pass"),
            ("MELDANIX_REMOTE_OPERATOR_USER", "op"), ("MELDANIX_REMOTE_OPERATOR_PASSWORD", "operator-pass"));
        // StartHost waits only for 7610, so the HTTPS port on the LAN address is polled separately
        // for up to ten seconds.
        Assert.True(SpinWait.SpinUntil(() => Station.Listening(7611, "10.76.10.1"), 10000));
        // The certificate is self-signed, so this client accepts any server certificate.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("https://10.76.10.1:7611/health")).StatusCode);
        var wrong = new HttpRequestMessage(HttpMethod.Get, "https://10.76.10.1:7611/health");
        wrong.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("op:wrong-pass")));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(wrong)).StatusCode);
        var signedIn = new HttpRequestMessage(HttpMethod.Get, "https://10.76.10.1:7611/health");
        signedIn.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("op:operator-pass")));
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(signedIn)).StatusCode);
        // The loopback HTTP port still answers without credentials, while the LAN port demands
        // them.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("http://127.0.0.1:7610/health")).StatusCode);
    }
}
