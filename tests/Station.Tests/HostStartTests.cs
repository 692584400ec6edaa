using System.Net.Http;
using Xunit;

namespace Station.Tests;

public class HostStartTests
{
    [Fact]
    public async Task ManagedHostAnswersHealth()
    {
        using var station = new Station();
        station.WriteRadioSettings();
        station.StartHost();
        using var http = new HttpClient();
        var body = await http.GetStringAsync("http://127.0.0.1:7610/health");
        Assert.Contains("\"radioConnected\":false", body);
    }
}
