/*
 * Lets the user store an optional DNS hostname and produces a read-only report that compares that
 * hostname's IPv4 A records with the machine's observed outbound IPv4. ShowAsync builds a modal
 * dialog and pre-fills the box from the saved JSON preference. Each button click runs CheckAsync,
 * which validates and normalises the input, saves it to the same ConfigPath, queries
 * api.ipify.org, resolves the hostname, and returns the report text that the dialog displays.
 */
using System.Text;
using System.Text.Json;

namespace ZallaZo;

internal static class AddressManagement
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MELDANIXSoftwareWorks", "MELDANIXRemoteWeb", "address-preference.json");
    /// <summary>
    /// JSON shape of the saved preference. The "" default keeps Hostname non-null when the property
    /// is absent from the file.
    /// </summary>
    private sealed class Preferences { public string Hostname { get; set; } = ""; }

    internal static async Task ShowAsync(IWin32Window owner)
    {
        using var dialog = new Form { Text="Address Management", Width=880, Height=730, StartPosition=FormStartPosition.CenterParent, Font=new Font("Segoe UI",10f) };
        var heading=new Label{ Text="Optional hostname you already control (DNS only; no changes made):", Dock=DockStyle.Top, Height=30 };
        var hostname=new TextBox{ Dock=DockStyle.Top, Height=30 };
        // Any read or parse failure is swallowed and leaves the box empty. A file holding JSON
        // null deserializes to null, which the ?? turns into "".
        try { if(File.Exists(ConfigPath)) hostname.Text=JsonSerializer.Deserialize<Preferences>(await File.ReadAllTextAsync(ConfigPath))?.Hostname ?? ""; } catch {}
        var check=new Button{ Text="Save Hostname and Check DNS", Dock=DockStyle.Top, Height=40 };
        var output=new TextBox{ Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Both, WordWrap=false, Dock=DockStyle.Fill, Font=new Font("Consolas",10f) };
        var copy=new Button{ Text="Copy Report", Dock=DockStyle.Bottom, Height=40 };
        copy.Click+=(_,_)=>{ try{Clipboard.SetText(output.Text);}catch(Exception ex){MessageBox.Show(ex.Message);}};
        // The button is disabled while a check runs so clicks cannot start overlapping checks.
        // Exceptions that escape CheckAsync, such as a failed file write, become the report text.
        check.Click+=async(_,_)=>{ check.Enabled=false; try{output.Text=await CheckAsync(hostname.Text);}catch(Exception ex){output.Text="BLOCK 4: INCOMPLETE — "+ex.Message;}finally{check.Enabled=true;}};
        // Docking runs from the last-added control, so heading takes the top edge, then hostname,
        // then check below it, copy takes the bottom, and output, added first, fills what is left.
        dialog.Controls.Add(output);dialog.Controls.Add(copy);dialog.Controls.Add(check);dialog.Controls.Add(hostname);dialog.Controls.Add(heading);
        dialog.ShowDialog(owner);
    }

    private static async Task<string> CheckAsync(string supplied)
    {
        var sb=new StringBuilder();
        sb.AppendLine("MELDANIX RemoteWEB — ADDRESS MANAGEMENT");
        sb.AppendLine("Read-only DNS qualification. No public URL or DNS registration is created.");
        sb.AppendLine("Timestamp: "+DateTimeOffset.Now);
        sb.AppendLine();
        // Normalises the input, so " Station.Example.org. " becomes "station.example.org" before
        // validation and saving.
        var host=supplied.Trim().TrimEnd('.').ToLowerInvariant();
        if(host.Length>0&&!Uri.CheckHostName(host).Equals(UriHostNameType.Dns)){sb.AppendLine("Hostname: INVALID — enter a full DNS hostname, e.g. station.example.org");sb.AppendLine("BLOCK 4: FAIL — preference not saved.");return sb.ToString();}
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // The empty string is saved as well, which clears an earlier preference.
        await File.WriteAllTextAsync(ConfigPath,JsonSerializer.Serialize(new Preferences{Hostname=host}));sb.AppendLine("Hostname preference: "+(host.Length==0?"NOT SET":host));sb.AppendLine("Preference saved locally: YES (no DNS provider was contacted for changes)");sb.AppendLine();
        System.Net.IPAddress? observed=null;
        // Only an IPv4 reply is accepted. An IPv6 or unparsable reply leaves observed null, which
        // later makes the comparison UNKNOWN.
        try{using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(8)};var ip=(await http.GetStringAsync("https://api.ipify.org")).Trim();if(System.Net.IPAddress.TryParse(ip,out var a)&&a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork)observed=a;sb.AppendLine("Observed outbound IPv4: "+(observed?.ToString()??"UNAVAILABLE"));}
        catch(Exception ex){sb.AppendLine("Observed outbound IPv4: UNAVAILABLE — "+ex.Message);}        
        if(host.Length>0){
            // The result is UNKNOWN when either side is missing. Otherwise Contains compares
            // addresses by value, so a match means one resolved A record equals the observed
            // outbound address.
            try{var addrs=(await System.Net.Dns.GetHostAddressesAsync(host)).Where(a=>a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork).Distinct().ToArray();sb.AppendLine("Current DNS IPv4 A record(s): "+(addrs.Length==0?"NONE":string.Join(", ",addrs.Select(a=>a.ToString()))));sb.AppendLine("DNS vs observed outbound IPv4: "+(observed is null||addrs.Length==0?"UNKNOWN":addrs.Contains(observed)?"MATCH (not proof of inbound access)":"DIFFERENT (could be proxy, VPN, NAT, or outdated DNS)"));}
            catch(Exception ex){sb.AppendLine("DNS lookup: UNAVAILABLE — "+ex.Message);}        
        }
        sb.AppendLine();
        sb.AppendLine("IMPORTANT LIMITATIONS:");
        sb.AppendLine("- A permanent URL requires control of a domain/DNS name or an address provider.");
        sb.AppendLine("- This module does not purchase/register a domain or provide a free DNS service.");
        sb.AppendLine("- Matching DNS and outbound IP does not prove public reachability (CGNAT possible).");
        sb.AppendLine("- HTTPS certificates, browser sessions, radio proxying and inbound access are NOT enabled.");
        sb.AppendLine("- Never expose unauthenticated HTTP ports 7610 or 8761 to the internet.");
        sb.AppendLine();
        sb.AppendLine("BLOCK 4: Local preference/DNS diagnostics completed; PERMANENT REMOTE URL NOT PROVISIONED.");
        return sb.ToString();
    }
}
