/*
 * Shows the radio setup form modally on a dedicated STA thread and reports whether the user
 * accepted it.
 */
namespace TelroRen;

internal static class RadioSetupDialog
{
    internal static string HttpsLanIp { get; set; }
    internal static string HttpsPfx { get; set; }
    internal static string HttpsPassword { get; set; }
    internal static string OperatorUser { get; set; }
    internal static string OperatorPassword { get; set; }
    public static bool Run(string settingsPath)
    {
        bool approved = false;
        Exception? error = null;
        Thread dialogThread = new(() =>
        {
            try
            {
                using RadioSetupForm form = new(settingsPath);
                approved = form.ShowDialog() == DialogResult.OK;
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        // Windows Forms dialogs need a single-threaded apartment, so this must be set before
        // Start.
        dialogThread.SetApartmentState(ApartmentState.STA);
        dialogThread.Start();
        // Join blocks the caller until the form closes, so approved and error are read only after
        // the thread finishes.
        dialogThread.Join();
        if (error is not null)
        {
            throw new InvalidOperationException("Unable to open radio setup GUI.", error);
        }
        return approved;
    }
}
