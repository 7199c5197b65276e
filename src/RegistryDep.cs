/*
 * Reads and edits the DEP exclusion that is stored, in the current user's AppCompat layers key, as
 * a value named by the executable's full path. DepRule does the token editing. The system-wide DEP
 * policy comes from the Win32 GetSystemDEPPolicy call.
 */
using System;
using System.Runtime.InteropServices;
using PrilaLio.Launcher.Core;
using Microsoft.Win32;

namespace PrilaLio.Launcher
{
    internal static class RegistryDep
    {
        [DllImport("kernel32.dll")]
        private static extern int GetSystemDEPPolicy();

        public static bool IsExcluded(string mainExePath)
        {
            // Opened read-only; a missing key and a missing or non-string value all count as not
            // excluded.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DepRule.LayersKey, false))
                return DepRule.IsExcluded(key == null ? null : key.GetValue(mainExePath) as string);
        }

        public static void Set(string mainExePath, bool excluded)
        {
            // CreateSubKey opens the key writable and creates it when absent.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DepRule.LayersKey))
            {
                var current = key.GetValue(mainExePath) as string;
                if (excluded)
                {
                    // Add keeps the other layer tokens, so "~ A" is stored as "~ A
                    // DisableNXShowUI".
                    key.SetValue(mainExePath, DepRule.Add(current) ?? DepRule.Flag,
                        RegistryValueKind.String);
                    return;
                }
                // When the flag is absent there is nothing to undo, and an unrelated value is left
                // untouched.
                if (!DepRule.IsExcluded(current)) return;
                string rest = DepRule.Remove(current);
                // A null result means nothing but modifiers remained, so the whole value is
                // deleted instead of leaving "~" behind.
                if (rest == null) key.DeleteValue(mainExePath, false);
                else key.SetValue(mainExePath, rest, RegistryValueKind.String);
            }
        }

        public static DepPolicy Policy()
        {
            try
            {
                int p = GetSystemDEPPolicy();
                // Any result outside 0..3 maps to Unknown, and so does a system without the export
                // or the DLL.
                return p >= 0 && p <= 3 ? (DepPolicy)p : DepPolicy.Unknown;
            }
            catch (EntryPointNotFoundException) { return DepPolicy.Unknown; }
            catch (DllNotFoundException) { return DepPolicy.Unknown; }
        }
    }
}
