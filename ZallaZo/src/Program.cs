/*
 * Starts the setup window on an STA thread, allowing only one running instance per session.
 */
namespace ZallaZo;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The Local\ prefix scopes the named mutex to the current session. The using keeps it held
        // until Main returns.
        using var mutex = new Mutex(true, @"Local\MELDANIXSoftwareWorks_ZallaZo", out var owns);
        if (!owns)
        {
            MessageBox.Show("MELDANIX RemoteWEB Startup is already running. Use its existing window.",
                "Station already managed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupWindow());
    }
}
