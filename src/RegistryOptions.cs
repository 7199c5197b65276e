/*
 * Loads and saves the game's options under a current-user registry key. It converts between raw
 * registry values and GameOptions through the name-to-value dictionaries that GameOptions builds
 * and reads.
 */
using System;
using System.Collections.Generic;
using PrilaLio.Launcher.Core;
using Microsoft.Win32;

namespace PrilaLio.Launcher
{
    internal static class RegistryOptions
    {
        public const string ConfigKey = @"Software\Webzen\Mu\Config";
        public const string ResolutionName = "Resolution";
        public const string LanguageName = "LangSelection";
        public const string WindowModeName = "WindowMode";

        /// <summary>
        /// These are the names Load reads. Each one must also be a key in GameOptions.ToValues,
        /// because Save indexes that dictionary.
        /// </summary>
        private static readonly string[] AllNames = { ResolutionName, LanguageName, WindowModeName,
            "MusicOnOFF", "SoundOnOFF", "VolumeLevel" };

        /// <summary>
        /// Passing this array as names to Save writes only the sound group.
        /// </summary>
        public static readonly string[] SoundNames = { "MusicOnOFF", "SoundOnOFF", "VolumeLevel" };

        public static GameOptions Load()
        {
            var values = new Dictionary<string, object>();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigKey, false))
            {
                // With no key the dictionary stays empty, and missing values go in as null, so
                // FromValues falls back to its defaults.
                if (key != null)
                    foreach (string name in AllNames) values[name] = key.GetValue(name);
            }
            return GameOptions.FromValues(values);
        }

        /// <summary>
        /// Writes only the listed names; a name missing from ToValues throws KeyNotFoundException.
        /// Ints are stored as DWORD and any other value is cast to string.
        /// </summary>
        public static void Save(GameOptions options, params string[] names)
        {
            IDictionary<string, object> values = options.ToValues();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigKey))
            {
                foreach (string name in names)
                {
                    object v = values[name];
                    if (v is int) key.SetValue(name, (int)v, RegistryValueKind.DWord);
                    else key.SetValue(name, (string)v, RegistryValueKind.String);
                }
            }
        }
    }
}
