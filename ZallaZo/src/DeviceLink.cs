/*
 * Builds a short-lived device sign-in link signed with the gateway key file and copies it to the
 * clipboard, or shows a message and stops if that key file is missing or malformed.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZallaZo;

internal static class DeviceLink
{
    private const string PublicAddress = "https://radio-gateway.example";

    /// <summary>
    /// The copied link is /pair?t=&lt;expiry&gt;.&lt;hex HMAC-SHA256 over
    /// "MELDANIX-PAIR:"+expiry&gt;, keyed with the gateway key. Whatever checks it must rebuild the
    /// same message text.
    /// </summary>
    internal static void CopyToClipboard()
    {
        var keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELDANIX Software Works", "MELDANIX RemoteWEB", "Credentials", "gateway-access-key.txt");
        if (!File.Exists(keyPath))
        {
            MessageBox.Show("Start the station once first so the gateway can create its access key.", "Device sign-in link",
                MessageBoxButtons.OK, MessageBoxIcon.Information); return;
        }
        var key = File.ReadAllText(keyPath).Trim();
        // The key must be exactly 64 hex characters, which is 32 bytes once decoded by
        // Convert.FromHexString.
        if (key.Length != 64 || !key.All(Uri.IsHexDigit))
        {
            MessageBox.Show("The gateway access key file is invalid.", "Device sign-in link", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        // The expiry is Unix seconds 15 minutes from now, so a current time of 1000000 gives
        // "1000900".
        var expires = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds().ToString();
        using var hmac = new HMACSHA256(Convert.FromHexString(key));
        // Convert.ToHexString emits uppercase hex, so a verifier comparing signatures as text must
        // use the same case.
        var signature = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes("MELDANIX-PAIR:" + expires)));
        Clipboard.SetText($"{PublicAddress}/pair?t={expires}.{signature}");
        MessageBox.Show("Device sign-in link copied.\r\n\r\nOpen it once in the new device's browser. It works one time and expires in 15 minutes. After that, that device only needs https://radio-gateway.example\r\n\r\nSend it only to yourself. To sign out every remembered device, delete gateway-access-key.txt (in " + Path.GetDirectoryName(keyPath) + ") and restart the Gateway.",
            "Device sign-in link", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
