namespace DeskGroup.Installer;

/// <summary>What the .NET 6+ source generator writes; net48 has none.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
