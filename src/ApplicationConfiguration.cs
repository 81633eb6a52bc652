/*
 * Sets up visual styles and GDI+ text rendering for Windows Forms; system-aware DPI is set in
 * App.config, where .NET Framework reads it.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
