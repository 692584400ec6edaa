/*
 * Runs local security checks against the gateway and shows the results as a text report in a modal
 * dialog. The checks are: the gateway key file exists and holds a 64-digit hex token, an
 * unauthenticated request is refused with 401, and a request sent with that key to an unknown
 * route is refused with 403. A single pass flag starts true and any failed or unreachable check
 * clears it. The key variable stays null unless the token is valid, so the authenticated probe
 * runs only with a well-formed token.
 */
namespace ZallaZo;

using System.Net;
using System.Net.Http.Headers;

internal static class SecureAccess
{
    internal static async Task ShowAsync(IWin32Window owner)
    {
        var report = new System.Text.StringBuilder();
        report.AppendLine("MELDANIX RemoteWEB — SECURE ACCESS READINESS");
        report.AppendLine("Local-only security checks. No public endpoint, router change, or tunnel.");
        report.AppendLine("Timestamp: " + DateTimeOffset.Now);
        report.AppendLine();
        var pass = true;
        var keyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MELDANIX Software Works", "MELDANIX RemoteWEB", "Credentials", "gateway-access-key.txt");
        var gatewayInstalled = File.Exists(keyPath);
        report.AppendLine("Per-installation gateway key: " + (gatewayInstalled
            ? "PRESENT (contents hidden)" : "NOT YET CREATED (start Gateway first)"));
        if (!gatewayInstalled) pass = false;
        string? key = null;
        if (gatewayInstalled)
        {
            try
            {
                key = (await File.ReadAllTextAsync(keyPath)).Trim();
                // Trim strips a trailing newline before the length test. Sixty-four hex digits are
                // 32 bytes, or 256 bits, so a 63-character or non-hex value fails.
                var valid = key.Length == 64 && key.All(Uri.IsHexDigit);
                report.AppendLine("Gateway key format: " + (valid
                    ? "PASS — 256-bit random token format"
                    : "FAIL — invalid token"));
                if (!valid)
                {
                    pass = false;
                    // Clearing the key skips the authenticated request below, so a malformed token
                    // is never sent.
                    key = null;
                }
            }
            catch (Exception ex)
            {
                // Only the exception type is reported, which keeps any key-related detail out of
                // the copyable report.
                report.AppendLine("Gateway key read: FAIL — " + ex.GetType().Name);
                pass = false;
            }
        }
        // With redirects off, the status checked is the gateway's own reply, not that of a
        // redirect target. With cookies off, nothing from the first request carries into the
        // second. The 4-second timeout keeps the dialog from hanging on a stalled gateway.
        using var client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        })
        { Timeout = TimeSpan.FromSeconds(4) };
        try
        {
	            // Nothing listening on the port throws here, and control jumps to the catch below
	            // with the authenticated probe skipped.
	            using var unauth = await client.GetAsync("http://127.0.0.1:8761/upstream-status");
	            var accepted = unauth.StatusCode == HttpStatusCode.Unauthorized;
	            report.AppendLine("Unauthenticated gateway request: "
	                + (accepted ? "PASS — HTTP 401" : "FAIL — HTTP " + (int)unauth.StatusCode));
	            if (!accepted) pass = false;
	            if (key is not null)
	            {
	                using var request = new HttpRequestMessage(
	                    HttpMethod.Get, "http://127.0.0.1:8761/does-not-exist");
	                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
	                using var denied = await client.SendAsync(request);
	                // The token is correct but the route is not allowed, so 403 is expected. A 401
	                // would mean the key was rejected, and a 404 would mean the route was not
	                // blocked.
	                var denial = denied.StatusCode == HttpStatusCode.Forbidden;
	                report.AppendLine("Authenticated radio-route denial: "
	                    + (denial ? "PASS — HTTP 403" : "FAIL — HTTP " + (int)denied.StatusCode));
	                if (!denial) pass = false;
	            }
	        }
        catch (Exception ex)
        {
            // This also catches a failure of the second request, so that case is reported as the
            // gateway not being ready.
            report.AppendLine("Gateway local test: NOT READY — start Gateway first ("
                + ex.GetType().Name + ")");
            pass = false;
        }
        report.AppendLine();
        // These status lines are fixed text and are not checked.
        report.AppendLine("Public HTTPS certificate: NOT CONFIGURED");
        report.AppendLine("Browser login/session: NOT IMPLEMENTED");
        report.AppendLine("Radio request proxying: DISABLED");
        report.AppendLine("Worldwide access: NOT ENABLED");
        report.AppendLine();
        // PASS requires a present, valid key and both expected status codes.
        report.AppendLine("BLOCK 3 LOCAL SECURITY CHECKS: "
            + (pass ? "PASS" : "INCOMPLETE / FAIL"));
        report.AppendLine("NOT a worldwide secure-access PASS. Never expose HTTP 7610 or 8761 publicly.");
        using var dialog = new Form { Text = "Secure Access Readiness", Width = 790,
            Height = 580, StartPosition = FormStartPosition.CenterParent,
            Font = new System.Drawing.Font("Segoe UI", 10) };
	        var output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
	            WordWrap = false, Dock = DockStyle.Fill, Font = new System.Drawing.Font("Consolas", 9),
	            Text = report.ToString() };
	        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55,
	            FlowDirection = FlowDirection.RightToLeft };
	        var close = new Button { Text = "Close", Width = 110, Height = 35 };
	        close.Click += (_, _) => dialog.Close();
	        var copy = new Button { Text = "Copy Report", Width = 130, Height = 35 };
	        copy.Click += (_, _) => Clipboard.SetText(output.Text);
	        // With right-to-left flow, the Close button added first sits at the far right and Copy
	        // sits to its left.
	        panel.Controls.Add(close);
	        panel.Controls.Add(copy);
	        // The bottom panel is added last, so it is docked first and the filling text box takes
	        // only the space left above it.
	        dialog.Controls.Add(output);
	        dialog.Controls.Add(panel);
	        dialog.ShowDialog(owner);
    }
}
