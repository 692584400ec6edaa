using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ZallaZo;

/// <summary>
/// The Startup's window: the radio settings that the Host and the Gateway read, Start station,
/// one button per block and the device sign-in link.
/// </summary>
internal sealed class SetupWindow : Form
{
    /// <summary>The same file as radioSettingsPath in the Host's Program.Main.</summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MELDANIX Software Works", "MELDANIX RemoteWEB", "Credentials", "radio-settings.json");
    private readonly TextBox ip = new() { Dock = DockStyle.Top };
    private readonly TextBox user = new() { Dock = DockStyle.Top };
    private readonly TextBox password = new() { Dock = DockStyle.Top, UseSystemPasswordChar = true };
    private readonly Label status = new() { Dock = DockStyle.Top, Height = 30, ForeColor = Color.Firebrick };
    // Only processes started here. A Host or Gateway started some other way counts as not running.
    private Process? host;
    private Process? gateway;

    internal SetupWindow()
    {
        Text = "MELDANIX RemoteWEB Startup"; ClientSize = new Size(520, 480); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f); Padding = new Padding(12);
        // Missing properties leave their fields blank. An unreadable file only shows a message.
        try { if (File.Exists(SettingsPath)) { using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath)); var r = doc.RootElement; if (r.TryGetProperty("RadioIp", out var i)) ip.Text = i.GetString() ?? ""; if (r.TryGetProperty("UserId", out var u)) user.Text = u.GetString() ?? ""; if (r.TryGetProperty("Password", out var p)) password.Text = p.GetString() ?? ""; } } catch { status.Text = "Existing settings could not be read; enter them again."; }
        Control[] rows =
        {
            Caption("IC-7610 radio LAN IPv4 address"), ip, Caption("IC-7610 network user ID"), user, Caption("IC-7610 network password"), password,
            Command("Save Radio Settings", Save), status,
            Command("Start Station", StartStation),
            Command("1 — Network Discovery", async () => await NetworkDiscovery.ShowAsync(this)),
            Command("2 — Internet Connectivity", async () => await InternetConnectivity.ShowAsync(this)),
            Command("3 — Secure Access Readiness", async () => await SecureAccess.ShowAsync(this)),
            Command("4 — Address Management", async () => await AddressManagement.ShowAsync(this)),
            Command("5 — Startup Integration", async () => await StartupIntegration.ShowAsync(this, Running(host), Running(gateway))),
            Command("Copy Device Sign-in Link", DeviceLink.CopyToClipboard),
        };
        // Docking follows reverse add order, so the last row is added first; Tab keeps the rows' order.
        for (var i = 0; i < rows.Length; i++) rows[i].TabIndex = i;
        Array.Reverse(rows);
        foreach (var row in rows) Controls.Add(row);
    }

    private static Label Caption(string text) => new() { Text = text, Dock = DockStyle.Top, Height = 24 };

    private static Button Command(string text, Action click)
    {
        var button = new Button { Text = text, Dock = DockStyle.Top, Height = 36 };
        button.Click += (_, _) => click();
        return button;
    }

    private static bool Running(Process? process) => process is { HasExited: false };

    private void Save()
    {
        if (!IPAddress.TryParse(ip.Text.Trim(), out var radio) || radio.AddressFamily != AddressFamily.InterNetwork) { status.Text = "Enter a valid radio IPv4 address."; return; }
        if (string.IsNullOrWhiteSpace(user.Text)) { status.Text = "Enter the radio network user ID."; return; }
        if (string.IsNullOrWhiteSpace(password.Text)) { status.Text = "Enter the radio network password."; return; }
        try
        {
            // The user ID is trimmed, but the password is stored exactly as typed.
            string json = JsonSerializer.Serialize(new { RadioIp = ip.Text.Trim(), UserId = user.Text.Trim(), Password = password.Text }, new JsonSerializerOptions { WriteIndented = true });
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, json);
            status.Text = "Radio settings saved.";
        }
        catch (Exception ex) { status.Text = "Cannot save radio settings: " + ex.Message; }
    }

    /// <summary>
    /// Starts the Host (managed: it skips its own setup dialog and needs the settings saved here)
    /// and the Gateway from this program's folder. One still running from an earlier click is kept.
    /// </summary>
    private void StartStation()
    {
        var folder = AppContext.BaseDirectory;
        var exe = Environment.OSVersion.Platform == PlatformID.Win32NT ? ".exe" : "";
        try
        {
            if (!Running(host)) host = Start(Path.Combine(folder, "TelroRen" + exe), folder, true);
            if (!Running(gateway)) gateway = Start(Path.Combine(folder, "Gateway" + exe), folder, false);
            status.Text = "Host and Gateway started.";
        }
        catch (Exception ex) { status.Text = "Cannot start the station: " + ex.Message; }
    }

    private static Process Start(string file, string folder, bool managed)
    {
        var info = new ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = folder };
        if (managed) info.EnvironmentVariables["MELDANIX_REMOTE_STARTUP_MANAGED"] = "1";
        return Process.Start(info)!;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Ends only what Start Station started, and only while it still runs.
        foreach (var process in new[] { host, gateway })
            try { if (Running(process)) process!.Kill(); } catch (InvalidOperationException) { }
        base.OnFormClosed(e);
    }
}
