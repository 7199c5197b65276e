/*
 * Four server display states, with Hidden as the zero default.
 */
namespace PrilaLio.Launcher.Ui
{
    internal enum ServerState
    {
        Hidden = 0,
        Checking = 1,
        Online = 2,
        Offline = 3,
    }
}
