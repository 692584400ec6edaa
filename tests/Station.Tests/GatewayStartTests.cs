/*
 * Checks how the gateway obtains its access key at start: a key left in the old per-app gateway
 * folder must be moved into the credentials key file and removed from there. A missing key must be
 * created as 64 hex characters. A malformed key file must stop start-up with an
 * InvalidOperationException.
 */
using Xunit;

namespace Station.Tests;

public class GatewayStartTests
{
    [Fact]
    public void GatewayMovesItsOldKeyOrCreatesOne()
    {
        using (var station = new Station())
        {
            var oldKey = Path.Combine(station.DataDir, "MELDANIXRemoteWeb", "Gateway", "gateway-access-key.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(oldKey)!);
            // The key is written with a trailing newline, so the comparison below trims what it
            // reads back before matching.
            File.WriteAllText(oldKey, new string('A', 64) + "\n");
            station.StartGateway();
            Assert.Equal(new string('A', 64), File.ReadAllText(station.KeyFile).Trim());
            Assert.False(File.Exists(oldKey));
        }
        using (var station = new Station())
        {
            station.StartGateway();
            var key = File.ReadAllText(station.KeyFile).Trim();
            Assert.Equal(64, key.Length);
            Assert.True(key.All(Uri.IsHexDigit));
        }
    }

    [Fact]
    public void GatewayRefusesAnInvalidKey()
    {
        using var station = new Station();
        Directory.CreateDirectory(station.CredentialsDir);
        File.WriteAllText(station.KeyFile, "not-a-key");
        var error = Assert.Throws<InvalidOperationException>(() => station.StartGateway());
        Assert.Contains("Gateway access key file is invalid", error.Message);
    }
}
