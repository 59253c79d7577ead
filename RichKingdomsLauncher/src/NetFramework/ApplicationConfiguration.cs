#if NETFRAMEWORK
using System.Windows.Forms;

namespace RichKingdoms.Launcher;

/// <summary>
/// net48 has no generated ApplicationConfiguration; this does what the generated one does for
/// the default project settings.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
#endif
