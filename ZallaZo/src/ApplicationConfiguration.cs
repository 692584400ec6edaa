namespace ZallaZo;

/// <summary>
/// The .NET 6+ Windows build generates this class; this net48 build has to hold it itself.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
