/*
 * Builds a read-only inventory of active local IPv4 adapters and an externally observed public
 * IPv4, then shows the report in a modal dialog with a copy button. Adapter discovery and the
 * public lookup each catch their own exceptions, so one failing does not stop the other. The
 * closing lines are fixed text listing checks this report does not perform.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace ZallaZo;

internal static class NetworkDiscovery
{
    internal static async Task ShowAsync(IWin32Window owner)
    {
        var report=new StringBuilder();
        report.AppendLine("MELDANIX RemoteWEB — NETWORK DISCOVERY");
        report.AppendLine("Read-only assessment; NO router settings were changed.");
        report.AppendLine("Timestamp (local): "+DateTimeOffset.Now);
        report.AppendLine();

        try
        {
            // Skips adapters that are down, loopback, or tunnel, so only physical or virtual
            // LAN-style interfaces are listed.
            var interfaces=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up
                && n.NetworkInterfaceType!=NetworkInterfaceType.Loopback && n.NetworkInterfaceType!=NetworkInterfaceType.Tunnel);
            bool foundIp=false;
            foreach(var nic in interfaces)
            {
                var p=nic.GetIPProperties();
                var v4=p.UnicastAddresses.Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork).ToArray();
                // Adapters with no IPv4 unicast address are omitted entirely. foundIp records
                // whether any adapter was printed at all.
                if(v4.Length==0)continue;
                foundIp=true;
                report.AppendLine("Adapter: "+nic.Name);
                report.AppendLine("  IPv4: "+string.Join(", ",v4.Select(a=>a.Address.ToString())));
                // DefaultIfEmpty makes an adapter with no IPv4 gateway print "Not reported" rather
                // than an empty value.
                report.AppendLine("  Gateway: "+string.Join(", ",p.GatewayAddresses.Where(g=>g.Address.AddressFamily==AddressFamily.InterNetwork).Select(g=>g.Address.ToString()).DefaultIfEmpty("Not reported")));
                // The DNS line uses the same rule, listing only IPv4 DNS servers or "Not
                // reported".
                report.AppendLine("  DNS: "+string.Join(", ",p.DnsAddresses.Where(a=>a.AddressFamily==AddressFamily.InterNetwork).Select(a=>a.ToString()).DefaultIfEmpty("Not reported")));
            }
            if(!foundIp)report.AppendLine("No active IPv4 LAN adapter found.");
        }
        catch(Exception ex){report.AppendLine("Local adapter discovery: ERROR — "+ex.Message);}

        report.AppendLine();
        try
        {
            using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(8)};
            var ip=(await client.GetStringAsync("https://api.ipify.org")).Trim();
            // Only a reply that parses as IPv4 is shown. An IPv6 or malformed body produces the
            // unavailable line.
            report.AppendLine(System.Net.IPAddress.TryParse(ip,out var a)&&a.AddressFamily==AddressFamily.InterNetwork
                ? "Observed public IPv4: "+a+" (as seen by an external HTTPS service)"
                : "Public IPv4: unavailable or invalid response");
        }
        catch(Exception ex){report.AppendLine("Public IPv4 lookup: UNAVAILABLE — "+ex.Message);}

        report.AppendLine();
        report.AppendLine("Router UPnP/NAT-PMP/PCP: NOT TESTED in Block 1.");
        report.AppendLine("Carrier-grade NAT: NOT DETERMINED (requires router WAN address comparison).");
        report.AppendLine("Inbound internet reachability: NOT TESTED.");
        report.AppendLine("Permanent URL / HTTPS: NOT CONFIGURED.");
        report.AppendLine("No tunnel was started; no ports were opened.");
        report.AppendLine();
        report.AppendLine("BLOCK 1 RESULT: Local network inventory collected; external IPv4 lookup shown above.");
        report.AppendLine("This report does NOT establish that worldwide access is possible.");

        using var dialog=new Form{Text="Network Discovery",Width=820,Height=640,StartPosition=FormStartPosition.CenterParent,Font=new Font("Consolas",10f)};
        var output=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Text=report.ToString()};
        var copy=new Button{Text="Copy Report",Dock=DockStyle.Bottom,Height=42};
        copy.Click+=(_,_)=>{try{Clipboard.SetText(output.Text);}catch(Exception ex){MessageBox.Show(ex.Message);}};
        dialog.Controls.Add(output);dialog.Controls.Add(copy);dialog.ShowDialog(owner);
    }
}
