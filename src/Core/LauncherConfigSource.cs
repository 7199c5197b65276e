/*
 * Three configuration sources, with None as the zero default.
 */
namespace PrilaLio.Launcher.Core
{
    public enum LauncherConfigSource
    {
        None = 0,
        Stamp = 1,
        IniFile = 2,
    }
}
