/*
 * Collects read-only internet diagnostics into a text report and then shows it in a modal dialog
 * with a copy button. In order, it lists the IPv4 default gateways of active adapters, tests an
 * outbound HTTPS request, asks api.ipify.org for the internet-facing IPv4, and sends one SSDP
 * multicast search for a UPnP Internet Gateway Device. Each probe catches its own exceptions, so a
 * failure writes an UNAVAILABLE line and the remaining probes still run.
 */
using System.Text;

namespace ZallaZo;

internal static class InternetConnectivity
{
    internal static async Task ShowAsync(IWin32Window owner)
    {
        var report=new StringBuilder();
        report.AppendLine("MELDANIX RemoteWEB — INTERNET CONNECTIVITY");
        report.AppendLine("Read-only. No router settings, firewall rules, or ports are changed.");
        report.AppendLine("Timestamp: "+DateTimeOffset.Now);
        report.AppendLine();
        var gateways=System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n=>n.OperationalStatus==System.Net.NetworkInformation.OperationalStatus.Up&&n.NetworkInterfaceType!=System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(n=>n.GetIPProperties().GatewayAddresses)
            .Select(g=>g.Address)
            .Where(a=>a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!a.Equals(System.Net.IPAddress.Any))
            .Distinct().ToArray();
        report.AppendLine("IPv4 default gateway(s): "+(gateways.Length==0?"NOT FOUND":string.Join(", ",gateways.Select(x=>x.ToString()))));
        report.AppendLine();

        // One client serves both HTTPS probes, and each request is bounded by the 8-second
        // timeout.
        using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(8)};
        try
        {
            // ResponseHeadersRead lets the call finish once headers arrive, without downloading
            // the page body. GetAsync does not throw on error status codes, so any HTTP reply
            // counts as PASS and only its code is reported.
            using var response=await client.GetAsync("https://www.microsoft.com", HttpCompletionOption.ResponseHeadersRead);
            report.AppendLine("Outbound HTTPS (TCP 443): PASS — HTTP "+(int)response.StatusCode);
        }
        catch(Exception ex){report.AppendLine("Outbound HTTPS (TCP 443): UNAVAILABLE — "+ex.Message);}

        try
        {
            var observed=(await client.GetStringAsync("https://api.ipify.org")).Trim();
            // Only an IPv4 reply is reported as the address. An IPv6 or non-address body is
            // reported as INVALID RESPONSE.
            report.AppendLine(System.Net.IPAddress.TryParse(observed,out var a)&&a.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork
                ? "Observed internet-facing IPv4: "+a+" (may be shared through NAT/CGNAT)"
                : "Observed internet-facing IPv4: INVALID RESPONSE");
        }
        catch(Exception ex){report.AppendLine("Observed internet-facing IPv4: UNAVAILABLE — "+ex.Message);}        

        report.AppendLine();
        report.AppendLine("Router UPnP Internet Gateway Device discovery (SSDP, read-only):");
        try
        {
            using var udp=new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            udp.Client.ReceiveTimeout=1500;
            var search=System.Text.Encoding.ASCII.GetBytes(
                "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
            await udp.SendAsync(search,search.Length,new System.Net.IPEndPoint(System.Net.IPAddress.Parse("239.255.255.250"),1900));
            bool found=false;
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Listens for at most three seconds overall. Replies that do not mention
            // InternetGatewayDevice are skipped, and the first one that does ends the loop.
            while(!timeout.IsCancellationRequested)
            {
                try
                {
                    // When the token expires, ReceiveAsync throws OperationCanceledException,
                    // which is caught below and ends the loop with found still false.
                    var r=await udp.ReceiveAsync(timeout.Token);
                    var text=System.Text.Encoding.ASCII.GetString(r.Buffer);
                    if(!text.Contains("InternetGatewayDevice",StringComparison.OrdinalIgnoreCase)) continue;
                    found=true;report.AppendLine("  FOUND response from "+r.RemoteEndPoint.Address);
                    // Splits the reply into header lines, accepting both CRLF and bare LF endings,
                    // and keeps only the LOCATION header, which points to the device description.
                    var location=text.Split(new[]{"\r\n","\n"},StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault(x=>x.StartsWith("LOCATION:",StringComparison.OrdinalIgnoreCase));
                    if(location!=null)report.AppendLine("  "+location.Trim());
                    break;
                }catch(OperationCanceledException){break;}
            }
            if(!found)report.AppendLine("  NOT DETECTED (UPnP may be disabled, filtered, or unsupported)");
        }
        catch(Exception ex){report.AppendLine("  UNAVAILABLE — "+ex.Message);}

        report.AppendLine();
        report.AppendLine("IMPORTANT LIMITATIONS:");
        report.AppendLine("- UPnP discovery does not prove port mapping will work.");
        report.AppendLine("- CGNAT cannot be confirmed without the router's WAN-side address.");
        report.AppendLine("- Inbound access requires an independent external probe after a secure endpoint exists.");
        report.AppendLine("- No remote URL, router mapping, firewall exception, or tunnel was created.");
        report.AppendLine("- Do NOT forward unprotected HTTP port 7610 to the public internet.");
        report.AppendLine();
        report.AppendLine("BLOCK 2: Diagnostic results above; NOT a worldwide-access PASS.");

        // The dialog is shown only after every probe has finished, so it displays a fixed report
        // that does not refresh.
        using var dialog=new Form{Text="Internet Connectivity",Width=860,Height=660,StartPosition=FormStartPosition.CenterParent,Font=new Font("Consolas",10f)};
        var output=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Text=report.ToString()};
        var copy=new Button{Text="Copy Report",Dock=DockStyle.Bottom,Height=42};
        copy.Click+=(_,_)=>{try{Clipboard.SetText(output.Text);}catch(Exception ex){MessageBox.Show(ex.Message);}};
        dialog.Controls.Add(output);dialog.Controls.Add(copy);dialog.ShowDialog(owner);
    }
}
