/*
 * Five policy states with fixed integer values, using -1 for Unknown.
 */
namespace PrilaLio.Launcher.Core
{
    public enum DepPolicy
    {
        AlwaysOff = 0,
        AlwaysOn = 1,
        OptIn = 2,
        OptOut = 3,
        Unknown = -1,
    }
}
