/*
 * Starts the Host and the Gateway together. It checks that the Gateway, after its two-step
 * sign-in, serves the same panel page and PNG images the Host serves directly.
 */
using System.Net.Http;
using Xunit;

namespace Station.Tests;

public class PanelTests
{
    static readonly string[] Images = ["/ic7610-reference.png", "/scope-text-bright.png"];

    [Fact]
    public async Task HostAndGatewayServeThePanel()
    {
        using var station = new Station();
        station.WriteRadioSettings();
        station.StartHost();
        station.StartGateway();
        using var host = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:7610") };
        var page = await host.GetStringAsync("/");
        Assert.Contains("/api/frequency/set", page);
        // Nothing is fetched from elsewhere: the Gateway's CSP allows only its own origin.
        Assert.DoesNotMatch("(src|href)=\"?(https?:)?//", page);

        // Signed in as a user is: the radio password, then the final sign-in form; the redirects
        // end at /radio-panel.
        using var gateway = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8761") };
        Assert.Contains("AUTHENTICATE", await gateway.GetStringAsync("/login"));
        // The password is the one WriteRadioSettings stores by default. HttpClient keeps cookies
        // across requests, so this step carries over to the next post.
        var verified = await gateway.PostAsync("/authenticate",
            new FormUrlEncodedContent([new("password", "radio-pass")]));
        Assert.Contains("OPEN RADIO", await verified.Content.ReadAsStringAsync());
        var panel = await gateway.PostAsync("/login", new FormUrlEncodedContent([new("remember", "yes")]));
        // RequestMessage holds the last request after the redirects were followed, so its path is
        // where the sign-in ended.
        Assert.Equal("/radio-panel", panel.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Equal(page, await panel.Content.ReadAsStringAsync());
        var csp = string.Join(";", panel.Headers.GetValues("Content-Security-Policy"));
        Assert.Contains("script-src 'unsafe-inline'", csp);

        // Each image must arrive through the Gateway with the same media type and with bytes equal
        // to the Host's copy.
        foreach (var image in Images)
        {
            var original = await host.GetAsync(image);
            Assert.Equal("image/png", original.Content.Headers.ContentType!.MediaType);
            var relayed = await gateway.GetAsync(image);
            Assert.Equal("image/png", relayed.Content.Headers.ContentType!.MediaType);
            Assert.Equal(await original.Content.ReadAsByteArrayAsync(), await relayed.Content.ReadAsByteArrayAsync());
        }
    }
}
