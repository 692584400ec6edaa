using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

// The Host and the Gateway listen on fixed ports, and one window runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaZo.Tests;

/// <summary>
/// The Startup's window on its own UI thread, under a temporary HOME and XDG_DATA_HOME (where
/// LocalApplicationData lies here) set before any class reads them. The test drives the window
/// through Invoke, reads the dialogs it opens and closes them. Dispose closes the window, which
/// ends what it started, and removes the folder.
/// </summary>
sealed class Startup : IDisposable
{
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "zallazo-" + Guid.NewGuid().ToString("N"));
    public static string Credentials => Path.Combine(Data, "MELDANIX Software Works", "MELDANIX RemoteWEB", "Credentials");
    readonly SetupWindow window;
    /// <summary>Leaves the folder for the next window to read.</summary>
    public bool KeepData;

    /// <summary>
    /// One UI thread for the whole run, as in the program: its synchronization context, which
    /// the blocks' awaits return to, stays bound to the thread that first made one.
    /// </summary>
    static readonly SynchronizationContext Ui;

    static Startup()
    {
        Environment.SetEnvironmentVariable("HOME", Data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Ui = StartUi();
    }

    static SynchronizationContext StartUi()
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }

    public Startup()
    {
        Directory.CreateDirectory(Data);
        using var shown = new ManualResetEventSlim();
        SetupWindow? created = null;
        Ui.Send(_ => { created = new SetupWindow(); created.Shown += (_, _) => shown.Set(); created.Show(); }, null);
        Assert.True(shown.Wait(30000), "the window did not open");
        window = created!;
    }

    public T On<T>(Func<T> read) => (T)window.Invoke(read);

    public string[] Labels => On(() => window.Controls.OfType<Label>().Select(l => l.Text).ToArray());

    /// <summary>Fills the address, user ID and password boxes, top to bottom.</summary>
    public string[] Type(params string[] texts) => On(() =>
    {
        var boxes = window.Controls.OfType<TextBox>().Reverse().ToArray();
        for (var i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
        return boxes.Select(b => b.Text).ToArray();
    });

    /// <summary>Clicks the button whose text starts so, without waiting for a dialog it opens.</summary>
    public void Click(string text) => Click(window, text);

    public void Click(Form form, string text)
    {
        var button = On(() => All(form).OfType<Button>().First(b => b.Text.StartsWith(text)));
        window.BeginInvoke(new Action(button.PerformClick));
    }

    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>Saves radio settings through the window and starts the station.</summary>
    public void StartStation()
    {
        Type("127.0.0.1", "operator", "radio-pass");
        Click("Save Radio Settings");
        Click("Start Station");
        WaitFor(() => Listening(7610) && Listening(8761));
    }

    public Form Dialog(string title)
    {
        Form? form = null;
        WaitFor(() => (form = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title))) != null);
        return form!;
    }

    /// <summary>The report text of an open dialog once it holds <paramref name="until"/>.</summary>
    public string Report(Form form, string until)
    {
        var text = "";
        WaitFor(() => (text = On(() => form.Controls.OfType<TextBox>().First(t => t.Multiline).Text)).Contains(until));
        return text;
    }

    /// <summary>Waits for the dialog, reads its report and closes it.</summary>
    public string Report(string title, string until)
    {
        var form = Dialog(title);
        var text = Report(form, until);
        Close(form);
        return text;
    }

    public void Close(Form form) => On(() => { form.Close(); return 0; });

    public void Dispose()
    {
        try { On(() => { foreach (var f in Application.OpenForms.Cast<Form>().Reverse().ToArray()) f.Close(); return 0; }); }
        catch (InvalidOperationException) { }
        WaitFor(() => !Listening(7610) && !Listening(8761));
        if (!KeepData) Directory.Delete(Data, true);
    }

    public static void WaitFor(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(100);
        }
    }

    public static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}

/// <summary>
/// For blocks that ask public hosts and a multicast group: runs only where no interface but
/// loopback is up (inside `unshare -n`), so that they never reach out; skipped elsewhere.
/// </summary>
sealed class LoopbackOnlyFactAttribute : FactAttribute
{
    public LoopbackOnlyFactAttribute()
    {
        if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus != OperationalStatus.Down))
            Skip = "needs a network namespace with loopback alone (unshare -n)";
    }
}
