/*
 * Builds a startup status report and shows it in a modal dialog. The caller's two running flags
 * are echoed as given. The gateway is probed only when the caller says it is running, and a 401
 * from the root path counts as a pass. Every other line is fixed text.
 */
namespace ZallaZo;

using System.Net;

internal static class StartupIntegration
{
    internal static async Task ShowAsync(IWin32Window owner, bool hostRunning, bool gatewayRunning)
    {
        var report = new System.Text.StringBuilder();
        report.AppendLine("MELDANIX RemoteWEB — STARTUP INTEGRATION");
        report.AppendLine("Local-only verification; no internet endpoint created.");
        report.AppendLine("Timestamp: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        report.AppendLine();
        report.AppendLine("Host launched by Startup GUI: " + (hostRunning ? "YES" : "NO"));
        report.AppendLine("Gateway launched by Startup GUI: " + (gatewayRunning ? "YES" : "NO"));
        // This text stays as is when the gateway is not running, and then no request is made.
        var gatewaySecurityState = "NOT TESTED — start Gateway first";
        if (gatewayRunning)
        {
            try
            {
                // The default handler follows redirects, so a redirecting gateway reports the
                // status of the redirect target.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                using var response = await client.GetAsync("http://127.0.0.1:8761/");
                // Any status other than 401, including a 200, is flagged for review with its
                // number. For example, a 404 reads "REVIEW — HTTP 404".
                gatewaySecurityState = response.StatusCode == HttpStatusCode.Unauthorized
                    ? "PASS — HTTP 401 (unauthenticated access rejected)"
                    : "REVIEW — HTTP " + (int)response.StatusCode;
            }
            catch (Exception ex)
            {
                // A refused connection, or no reply within 5 seconds, lands here.
                gatewaySecurityState = "NOT READY — " + ex.GetType().Name;
            }
        }
        report.AppendLine("Gateway local security check: " + gatewaySecurityState);
        report.AppendLine();
        // These availability lines are constant and not derived from any check.
        report.AppendLine("Block 1 — Network Discovery: AVAILABLE");
        report.AppendLine("Block 2 — Internet Connectivity: AVAILABLE");
        report.AppendLine("Block 3 — Secure Access Readiness: AVAILABLE");
        report.AppendLine("Block 4 — Address Management: AVAILABLE");
        report.AppendLine("Block 5 — Startup Integration: AVAILABLE");
        report.AppendLine();
        report.AppendLine("Permanent public URL: NOT PROVISIONED");
        report.AppendLine("Public HTTPS: NOT CONFIGURED");
        report.AppendLine("Browser login/session: NOT IMPLEMENTED");
        report.AppendLine("Radio request forwarding: DISABLED");
        report.AppendLine("Worldwide access: NOT ENABLED");
        report.AppendLine();
        report.AppendLine("BLOCK 5: Local startup status reported; NOT worldwide-access PASS.");
        report.AppendLine("Do not expose HTTP ports 7610 or 8761 publicly.");
        using var form = new Form { Text = "Startup Integration", Width = 800, Height = 620, StartPosition = FormStartPosition.CenterParent };
        var display = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            WordWrap = false, Dock = DockStyle.Fill, Text = report.ToString() };
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50 };
        var copy = new Button { Text = "Copy Report", Dock = DockStyle.Right, Width = 140 };
        copy.Click += (_, _) => Clipboard.SetText(display.Text);
        var close = new Button { Text = "Close", Dock = DockStyle.Right, Width = 100 };
        close.Click += (_, _) => form.Close();
        // Controls added later are docked first, so Copy takes the right edge and Close docks to
        // its left.
        footer.Controls.Add(close);
        footer.Controls.Add(copy);
        // Adding the filling text box before the footer lets the footer claim its bottom strip
        // first.
        form.Controls.Add(display);
        form.Controls.Add(footer);
        // ShowDialog blocks until the form closes, and the using declaration then disposes the
        // form and its controls.
        form.ShowDialog(owner);
    }
}
