/*
 * The game client: Main.exe in the game folder. IsRunning looks for a process started from that
 * exact file, and Start runs it with the game folder as working directory.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace PrilaLio.Launcher
{
    internal static class GameProcess
    {
        public const string MainExe = "Main.exe";

        public static string MainPath(string root) { return Path.Combine(root, MainExe); }

        public static bool IsRunning(string mainPath)
        {
            string full = Path.GetFullPath(mainPath);
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(mainPath)))
            {
                using (p)
                {
                    // Processo de outro usuário ou já encerrado não tem módulo legível: não conta.
                    try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), full, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
                }
            }
            return false;
        }

        public static void Start(string root)
        {
            var psi = new ProcessStartInfo(MainPath(root)) { WorkingDirectory = root, UseShellExecute = false };
            using (Process.Start(psi)) { }
        }
    }
}
