/*
 * A fixed-size WinForms dialog gathers the radio's IPv4 address, user ID and password, prefilled
 * from the JSON file at path, and Save validates them and writes them back. When HTTPS is ticked,
 * Save also checks a LAN IPv4 address that must belong to this PC, plus an operator login. It then
 * reuses or creates a password-protected self-signed PFX for that address, writes its public .cer
 * and a trust instructions file, optionally trusts the certificate for the current Windows user,
 * and stores the address in a text file that the constructor reads back. The HTTPS results go to
 * RadioSetupDialog's static properties and are cleared when HTTPS is off. DialogResult.OK is set
 * only after the settings JSON is written.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TelroRen;
/// <summary>
/// This dialog collects the radio address and login and writes them as JSON to the given path.
/// HTTPS choices are passed on through RadioSetupDialog's static members.
/// </summary>
sealed class RadioSetupForm : Form
{
    /// <summary>
    /// The settings JSON path, read once in the constructor and overwritten by Save.
    /// </summary>
    readonly string path;
    readonly TextBox ip = new() { Width = 540 };
    readonly TextBox user = new() { Width = 540 };
    readonly TextBox password = new() { Width = 540, UseSystemPasswordChar = true };
    /// <summary>
    /// Shows the first validation or save error; every failure path in Save leaves the form open
    /// with a message here.
    /// </summary>
    readonly Label status = new() { AutoSize = true, ForeColor = Color.Firebrick };
    /// <summary>
    /// A single-column layout whose rows appear in the order they are added, so the order of the
    /// constructor's Add and Field calls is the on-screen order.
    /// </summary>
    readonly TableLayoutPanel panel;
    
    /// <summary>
    /// Only this box decides whether the HTTPS fields are validated and used; when it is unchecked
    /// they are ignored.
    /// </summary>
    readonly CheckBox enableHttps = new() { Text = "Enable secure HTTPS for LAN clients (port 7611)", AutoSize = true };
    readonly TextBox hostIp = new() { Width = 540 };
    readonly TextBox operatorUser = new() { Width = 540 };
    /// <summary>
    /// Serves as both the operator password and the password of the PFX file.
    /// </summary>
    readonly TextBox operatorPassword = new() { Width = 540, UseSystemPasswordChar = true };
    public RadioSetupForm(string settingsPath)
    {
        // A fixed dialog size with AutoScroll on the panel lets the long text scroll instead of
        // stretching the window.
        path = settingsPath; Text = "MELDANIX RemoteWEB — IC-7610 Setup"; ClientSize = new Size(630, 720);
        Font = new Font("Segoe UI", 10f); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; MinimizeBox = false;
        panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, AutoScroll = true, AutoSize = false };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(panel);
        panel.Controls.Add(new Label { Text = "IC-7610 Radio Network Setup", Font = new Font(Font, FontStyle.Bold), AutoSize = true });
        panel.Controls.Add(new Label { Text = "Enter the network information from your IC-7610 radio. Do NOT enter your Windows PC address or the browser address (127.0.0.1).", AutoSize = true, MaximumSize = new Size(565, 0), ForeColor = Color.DarkSlateBlue });
        panel.Controls.Add(new Label { Text = "STEP 1  —  FIND YOUR RADIO IP ADDRESS", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Margin = new Padding(3, 16, 3, 4) });
        panel.Controls.Add(new Label { Text = "On the IC-7610: MENU → SET → Network. If DHCP is ON, use the IP address shown beside DHCP (for example, ON (10.0.0.210)). Do not use the separate manual IP Address field when DHCP is ON.", AutoSize = true, MaximumSize = new Size(565, 0) });
        Field("IC-7610 radio LAN IPv4 address", ip);
        panel.Controls.Add(new Label { Text = "STEP 2  —  CONFIGURE YOUR IC-7610 NETWORK LOGIN", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Margin = new Padding(3, 14, 3, 4) });
        panel.Controls.Add(new Label { Text = "On the IC-7610, open Network Settings. If this is your first remote connection, create a Network User ID and Password on the radio. Otherwise, use your existing radio credentials. Enter those same credentials below. These belong to the IC-7610, not Windows or MELDANIX RemoteWEB; entering them here does not create them on the radio.", AutoSize = true, MaximumSize = new Size(565, 0) });
        Field("IC-7610 network user ID", user);
        Field("IC-7610 network password", password);
        var reveal = new CheckBox { Text = "Show password", AutoSize = true };
        // Unchecking restores masking; the stored text is unaffected.
        reveal.CheckedChanged += (_, _) => password.UseSystemPasswordChar = !reveal.Checked;
        panel.Controls.Add(reveal);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        var save = new Button { Text = "Save and Start Server", AutoSize = true, Height = 38 };
        save.Click += (_, _) => Save();
        var cancel = new Button { Text = "Exit", AutoSize = true, Height = 38 };
        // Exit returns Cancel without writing anything.
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttons.Controls.Add(save); buttons.Controls.Add(cancel);
        panel.Controls.Add(new Label { Text = "STEP 3  —  START MELDANIX REMOTEWEB", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Margin = new Padding(3, 14, 3, 4) });
        panel.Controls.Add(new Label { Text = "Save your radio settings and start the local web server. The browser connects to MELDANIX RemoteWEB; the server connects to your IC-7610 at the radio IP above.", AutoSize = true, MaximumSize = new Size(565, 0) });
        panel.Controls.Add(new Label { Text = "STEP 4  —  OPTIONAL SECURE LAN HTTPS", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Margin = new Padding(3, 14, 3, 4) });
        panel.Controls.Add(new Label { Text = "For access from another computer on your private network, enable HTTPS and enter THIS WINDOWS PC's LAN IPv4 address (not the radio IP). Find it using ipconfig in Command Prompt; select the IPv4 address for your active Ethernet/Wi-Fi connection, not a VPN or virtual adapter. HTTPS uses port 7611, separate from the existing HTTP port 7610. A unique self-signed certificate will be generated for this PC/IP. Other devices must trust that certificate to avoid browser warnings. Never forward port 7610 on your router.", AutoSize = true, MaximumSize = new Size(565, 0) });
        panel.Controls.Add(enableHttps);
        Field("This Windows PC's LAN IPv4 address (HTTPS)", hostIp);
        Field("RemoteWEB operator login (separate from radio login)", operatorUser);
        Field("RemoteWEB operator password (8+ characters; enter each launch)", operatorPassword);
        // This restores the last HTTPS address. Any read failure is ignored so the form still
        // opens.
        try { var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELDANIX Software Works", "MELDANIX RemoteWEB", "https-lan-ip.txt"); if (File.Exists(saved)) hostIp.Text = File.ReadAllText(saved).Trim(); } catch { }
        // The buttons were created earlier but are added here, so they sit below the HTTPS fields
        // with the status label under them.
        panel.Controls.Add(buttons);
        panel.Controls.Add(status);
        // Enter runs Save and Esc acts as Exit.
        AcceptButton = save; CancelButton = cancel;
        // Missing properties leave their fields blank. An unreadable file only shows a message.
        try { if (File.Exists(path)) { using var doc = JsonDocument.Parse(File.ReadAllText(path)); var r = doc.RootElement; if (r.TryGetProperty("RadioIp", out var i)) ip.Text = i.GetString() ?? ""; if (r.TryGetProperty("UserId", out var u)) user.Text = u.GetString() ?? ""; if (r.TryGetProperty("Password", out var p)) password.Text = p.GetString() ?? ""; } } catch { status.Text = "Existing settings could not be read; enter them again."; }
    }
    /// <summary>
    /// Adds one row with the label above its control.
    /// </summary>
    void Field(string label, Control control)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        row.Controls.Add(new Label { Text = label, AutoSize = true }); row.Controls.Add(control); panel.Controls.Add(row);
    }
    /// <summary>
    /// Checks run in order and stop at the first failure. Files are written only after every check
    /// passed, and the settings JSON comes last.
    /// </summary>
    void Save()
    {
        // The radio fields are checked first so no certificate files are written when the radio
        // data is invalid.
        if (!IPAddress.TryParse(ip.Text.Trim(), out var radio) || radio.AddressFamily != AddressFamily.InterNetwork) { status.Text = "Enter a valid radio IPv4 address."; return; }
        // Whitespace-only input is rejected; the user ID is checked untrimmed but saved trimmed.
        if (string.IsNullOrWhiteSpace(user.Text)) { status.Text = "Enter the radio network user ID."; return; }
        if (string.IsNullOrWhiteSpace(password.Text)) { status.Text = "Enter the radio network password."; return; }
        if (enableHttps.Checked)
        {
            if (!IPAddress.TryParse(hostIp.Text.Trim(), out var lanIp) || lanIp.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(lanIp)) { status.Text = "Enter this Windows PC's LAN IPv4 address for HTTPS."; return; }
            // Collects the unicast addresses of every network interface; Contains below compares
            // them by IPAddress equality.
            var localAddresses = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address);
            // The certificate names this address, so it must be assigned to one of this PC's
            // interfaces.
            if (!localAddresses.Contains(lanIp)) { status.Text = "HTTPS address must belong to this Windows PC."; return; }
            // A colon in the operator user name is rejected, and the password needs at least 8
            // characters.
            if (string.IsNullOrWhiteSpace(operatorUser.Text) || operatorUser.Text.Contains(':') || operatorPassword.Text.Length < 8) { status.Text = "Enter a separate operator login and password (8+ characters)."; return; }
            try
            {
                // Certificates are kept per Windows user under LocalApplicationData.
                string certDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELDANIX Software Works", "MELDANIX RemoteWEB", "LanHttps");
                Directory.CreateDirectory(certDir);
                string pfx = Path.Combine(certDir, "lan_" + lanIp.ToString().Replace('.', '_') + ".pfx");
                // A certificate that has expired, or that this operator password cannot open, is made anew.
                if (File.Exists(pfx)) { try { using var existing = new System.Security.Cryptography.X509Certificates.X509Certificate2(pfx, operatorPassword.Text); if (existing.NotAfter <= DateTime.Now) File.Delete(pfx); } catch (System.Security.Cryptography.CryptographicException) { File.Delete(pfx); } }
                // Reached when no PFX existed or the check above deleted it.
                if (!File.Exists(pfx))
                {
                    // A 3072-bit RSA key signed with SHA-256 and PKCS#1 v1.5 padding.
                    using var key = System.Security.Cryptography.RSA.Create(3072);
                    var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=" + lanIp, key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                    // Marked critical and not a CA, so the certificate cannot sign other
                    // certificates.
                    request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(false, false, 0, true));
                    request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature | System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.KeyEncipherment, true));
                    request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension(new System.Security.Cryptography.OidCollection { new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1") }, false));
                    // Clients check an IP address against the subject alternative name, not the
                    // CN.
                    var san = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder(); san.AddIpAddress(lanIp); request.CertificateExtensions.Add(san.Build(false));
                    // Starting five minutes back tolerates small clock differences between
                    // machines. The certificate is valid for one year.
                    using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
                    // The PFX holds the private key and is encrypted with the operator password.
                    File.WriteAllBytes(pfx, cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, operatorPassword.Text));
                }
                // Reused and newly made certificates both pass through this load, which fails with
                // a CryptographicException if the password does not open the file.
                using var loadedCertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(pfx, operatorPassword.Text);
                if (!loadedCertificate.HasPrivateKey) throw new InvalidOperationException("Certificate has no private key.");
                string publicCertificate = Path.Combine(certDir, "MELDANIXRemoteWEB_" + lanIp.ToString().Replace('.', '_') + ".cer");
                // The .cer holds only the public certificate and is rewritten on every save.
                File.WriteAllBytes(publicCertificate, loadedCertificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
                string instructions = Path.Combine(certDir, "HOW_TO_TRUST_CERTIFICATE.txt");
                // Rewritten on every save. The fingerprint is upper-case hex from
                // Convert.ToHexString.
                File.WriteAllText(instructions, "MELDANIX RemoteWEB - HTTPS certificate trust\r\n\r\nHost PC HTTPS address: https://" + lanIp + ":7611/\r\nPublic certificate: " + Path.GetFileName(publicCertificate) + "\r\nSHA-256 fingerprint: " + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(loadedCertificate.RawData)) + "\r\n\r\nFor a SECOND Windows computer on your trusted LAN:\r\n1. Copy ONLY the .cer file to that computer. NEVER copy the .pfx file.\r\n2. Verify its SHA-256 fingerprint with the host PC operator.\r\n3. Double-click the .cer file, choose Install Certificate, Current User,\r\n   Place all certificates in the following store, Browse,\r\n   Trusted Root Certification Authorities, Next, Finish.\r\n4. Accept the Windows trust warning ONLY after checking the fingerprint.\r\n5. Restart your browser and open the HTTPS address above.\r\n\r\nTrust ONLY a certificate received directly from your own trusted host.\r\nIf the host IP or certificate changes, repeat the trust process.\r\nThis local certificate does not provide public internet access.\r\n");
                // Trust is installed only on Yes. The fingerprint is SHA-256 of the DER bytes, the
                // same value written to the instructions file.
                if (MessageBox.Show(this, "Trust this MELDANIX RemoteWEB certificate on THIS Windows account?\n\nOnly approve if this is your own MELDANIX RemoteWEB host.\n\nSHA-256: " + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(loadedCertificate.RawData)) + "\n\nThe public .cer file and second-PC instructions are saved in:\n" + certDir, "MELDANIX RemoteWEB - Install HTTPS Trust", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                { using var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser); store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite); using var trust = new System.Security.Cryptography.X509Certificates.X509Certificate2(loadedCertificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)); store.Add(trust); MessageBox.Show(this, "Certificate trusted for this Windows user.\nFor another PC, follow HOW_TO_TRUST_CERTIFICATE.txt in:\n" + certDir, "MELDANIX RemoteWEB HTTPS", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                // This is the same file read back when the form opens.
                string ipFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELDANIX Software Works", "MELDANIX RemoteWEB", "https-lan-ip.txt"); Directory.CreateDirectory(Path.GetDirectoryName(ipFile)!); File.WriteAllText(ipFile, lanIp.ToString());
                // The operator password is also the PFX password. These values are set only after
                // every HTTPS step succeeded, because any exception returns first.
                RadioSetupDialog.HttpsLanIp = lanIp.ToString(); RadioSetupDialog.HttpsPfx = pfx; RadioSetupDialog.HttpsPassword = operatorPassword.Text; RadioSetupDialog.OperatorUser = operatorUser.Text.Trim(); RadioSetupDialog.OperatorPassword = operatorPassword.Text;
            }
            catch (Exception ex) { status.Text = "HTTPS setup failed: " + ex.Message; return; }
        }
        else { RadioSetupDialog.HttpsLanIp = null; RadioSetupDialog.HttpsPfx = null; RadioSetupDialog.HttpsPassword = null; RadioSetupDialog.OperatorUser = null; RadioSetupDialog.OperatorPassword = null; }
        try
        {
            // The user ID is trimmed, but the password is stored exactly as typed.
            string json = JsonSerializer.Serialize(new { RadioIp = ip.Text.Trim(), UserId = user.Text.Trim(), Password = password.Text }, new JsonSerializerOptions { WriteIndented = true });
            // Creates the settings folder on first save; an existing file is replaced whole.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, json);
            // OK is returned only after the settings file was written; on failure the form stays
            // open.
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception ex) { status.Text = "Cannot save radio settings: " + ex.Message; }
    }
}
