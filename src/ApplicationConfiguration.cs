namespace CydeRo.WinShell;

// Newer Windows Forms generates this class at build time; net48 does not.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
