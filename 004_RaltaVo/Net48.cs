/*
 * Supplies the newer .NET members the installer calls that .NET Framework 4.8 and Polyfill lack:
 * the generated ApplicationConfiguration, Path.IsPathFullyQualified and
 * FolderBrowserDialog.UseDescriptionForTitle, which 4.8's dialog has no title to apply to.
 */
using System.Windows.Forms;

namespace RaltaVo;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class Net48
{
    extension(Path)
    {
        // A drive letter needs a separator after its colon, and a lone separator is relative to
        // the current drive on Windows.
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length > 2 && path[1] == ':' && path[2] is '\\' or '/';
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
