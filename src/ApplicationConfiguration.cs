namespace PeldaTec;

/// <summary>
/// The part of the .NET 6+ generated ApplicationConfiguration that .NET Framework 4.8 has.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
