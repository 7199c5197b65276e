/*
 * Names the UI's hit targets. None is zero, meaning nothing was hit, and each other target has a
 * fixed value from 1 to 20.
 */
namespace PrilaLio.Launcher.Ui
{
    internal enum Hit
    {
        None = 0,
        Site = 1,
        Discord = 2,
        Gear = 3,
        Minimize = 4,
        Close = 5,
        News = 6,
        Retry = 7,
        Errors = 8,
        Play = 9,
        SettingsClose = 10,
        WindowMode = 11,
        Sound = 12,
        Dep = 13,
        Verify = 14,
        SettingsRetry = 15,
        SettingsOk = 16,
        Folder = 17,
        Panel = 18,
        Lives = 19,
        Maximize = 20,
    }
}
