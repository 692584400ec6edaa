/*
 * Drives the Startup window through a test wrapper that types into its boxes, clicks buttons by
 * their text and reads labels, dialogs and reports. The tests check radio settings validation and
 * the saved JSON. They check that starting the station runs the Host and Gateway only while the
 * window lives, and that a copied device link works once at the local Gateway. They also check
 * what the numbered readiness blocks report on a machine with loopback only.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace ZallaZo.Tests;

public class StartupTests
{
    /// <summary>
    /// The same radio-settings.json under the Startup's credentials folder that the Host reads.
    /// </summary>
    static readonly string SettingsFile = Path.Combine(Startup.Credentials, "radio-settings.json");

    [Fact]
    public void RadioSettingsSaveAsTheHostReadsThemAndBadInputIsRefused()
    {
        using (var startup = new Startup())
        {
            // Each bad entry shows its own message: an octet above 255, a user ID of only spaces,
            // an IPv6 address and an empty password. None of them creates the file.
            startup.Type("10.0.0.300", "operator", "pass");
            startup.Click("Save Radio Settings");
            Assert.Contains("Enter a valid radio IPv4 address.", startup.Labels);
            startup.Type("127.0.0.1", " ", "pass");
            startup.Click("Save Radio Settings");
            Assert.Contains("Enter the radio network user ID.", startup.Labels);
            startup.Type("::1", "operator", "pass");
            startup.Click("Save Radio Settings");
            Assert.Contains("Enter a valid radio IPv4 address.", startup.Labels);
            startup.Type("127.0.0.1", "operator", "");
            startup.Click("Save Radio Settings");
            Assert.Contains("Enter the radio network password.", startup.Labels);
            Assert.False(File.Exists(SettingsFile));

            // The IP and user ID are trimmed before saving, but the password keeps its spaces, as
            // the JSON below shows.
            startup.Type(" 127.0.0.1 ", " operator ", " radio pass ");
            startup.Click("Save Radio Settings");
            Assert.Contains("Radio settings saved.", startup.Labels);
            // Line endings are normalized, so the indented JSON compares equal whichever line
            // endings were written.
            Assert.Equal("{\n  \"RadioIp\": \"127.0.0.1\",\n  \"UserId\": \"operator\",\n  \"Password\": \" radio pass \"\n}",
                File.ReadAllText(SettingsFile).Replace("\r\n", "\n"));
            // KeepData keeps the saved file past this window's Dispose, so the next Startup loads
            // it back into its three boxes.
            startup.KeepData = true;
        }
        using var again = new Startup();
        Assert.Equal(["127.0.0.1", "operator", " radio pass "], again.Type());
    }

    [Fact]
    public void StartStationRunsHostManagedAndGatewayWhileTheWindowIsOpen()
    {
        using (var startup = new Startup())
        {
            // The Host answers only when started managed (otherwise it opens its own setup dialog).
            startup.StartStation();
            startup.Click("5 ");
            var report = startup.Report("Startup Integration", "BLOCK 5");
            Assert.Contains("Host launched by Startup GUI: YES", report);
            Assert.Contains("Gateway launched by Startup GUI: YES", report);
        }
        // Once the window is disposed, neither the Host's port nor the Gateway's accepts
        // connections.
        Assert.False(Startup.Listening(7610) || Startup.Listening(8761));
    }

    [Fact]
    public async Task CopiedDeviceLinkSignsInAtTheRunningGatewayOnce()
    {
        using var startup = new Startup();
        startup.StartStation();
        startup.Click("Copy Device Sign-in Link");
        startup.Close(startup.Dialog("Device sign-in link"));
        var link = new Uri(startup.On(() => Clipboard.GetText()));
        // GetLeftPart drops the query, so only the fixed part of the link is compared. The path
        // and query are then replayed at the local Gateway.
        Assert.Equal("https://radio-gateway.example/pair", link.GetLeftPart(UriPartial.Path));
        // Redirects are not followed, so the first answer's 302 is seen directly.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var local = "http://127.0.0.1:8761" + link.PathAndQuery;
        Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync(local)).StatusCode);
        // The same link used a second time is refused with 401, so it signs in once only.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(local)).StatusCode);
    }

    [Fact]
    public void SecureAccessPassesAgainstTheRunningGatewayAndCopiesItsReport()
    {
        using var startup = new Startup();
        startup.StartStation();
        startup.Click("3 ");
        var dialog = startup.Dialog("Secure Access Readiness");
        var report = startup.Report(dialog, "BLOCK 3");
        Assert.Contains("BLOCK 3 LOCAL SECURITY CHECKS: PASS", report);
        startup.Click(dialog, "Copy Report");
        // The clipboard is polled until it holds exactly the report shown in the dialog.
        Startup.WaitFor(() => startup.On(() => Clipboard.GetText()) == report);
        startup.Close(dialog);
    }

    [LoopbackOnlyFact]
    public void AddressManagementSavesANormalizedHostnameAndRefusesAnIpLiteral()
    {
        using var startup = new Startup();
        startup.Click("4 ");
        var dialog = startup.Dialog("Address Management");
        var preference = Path.Combine(Startup.Data, "MELDANIXSoftwareWorks", "MELDANIXRemoteWeb", "address-preference.json");
        string Check(string hostname)
        {
            // The last box is the hostname, the first the report.
            startup.On(() => { dialog.Controls.OfType<TextBox>().Last().Text = hostname; dialog.Controls.OfType<TextBox>().First().Text = ""; return 0; });
            startup.Click(dialog, "Save Hostname");
            return startup.Report(dialog, "BLOCK 4");
        }
        // Example: " Station.Example.ORG. " is trimmed, lower-cased and loses its trailing dot,
        // which gives station.example.org.
        Assert.Contains("Hostname preference: station.example.org", Check(" Station.Example.ORG. "));
        Assert.Equal("{\"Hostname\":\"station.example.org\"}", File.ReadAllText(preference));
        // An IP literal fails block 4 and leaves the saved preference unchanged.
        Assert.Contains("BLOCK 4: FAIL", Check("192.0.2.1"));
        Assert.Equal("{\"Hostname\":\"station.example.org\"}", File.ReadAllText(preference));
        startup.Close(dialog);
    }

    [LoopbackOnlyFact]
    public void NetworkDiscoveryAndInternetConnectivityReport()
    {
        using var startup = new Startup();
        startup.Click("1 ");
        Assert.Contains("Public IPv4 lookup: UNAVAILABLE", startup.Report("Network Discovery", "BLOCK 1 RESULT"));
        startup.Click("2 ");
        var report = startup.Report("Internet Connectivity", "BLOCK 2");
        Assert.Contains("Outbound HTTPS (TCP 443): UNAVAILABLE", report);
        // Only the text from SSDP onward is searched, so UNAVAILABLE must appear after it. If SSDP
        // is missing, IndexOf gives -1 and Substring throws.
        Assert.Contains("UNAVAILABLE", report.Substring(report.IndexOf("SSDP")));
    }
}
