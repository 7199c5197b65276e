/*
 * Two update modes, with Always as the zero default.
 */
namespace PrilaLio.Launcher.Core
{
    public enum UpdateMode
    {
        Always = 0,
        IfMissing = 1,
    }
}
