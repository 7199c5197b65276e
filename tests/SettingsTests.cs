/*
 * Game options and the DEP exception in the current user's registry, through RegistryOptions and
 * RegistryDep, and the conversion and token rules beneath them.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using PrilaLio.Launcher.Core;
using Xunit;

namespace PrilaLio.Launcher.Tests
{
    /// <summary>
    /// These tests write to the real current-user registry, so each one sets up its own starting
    /// state first.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void Options_are_written_per_name_and_read_back()
        {
            // Removes options left by earlier runs; the false argument avoids an exception when
            // the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryOptions.ConfigKey, false);
            var o = new GameOptions { Resolution = 2, Language = "Por", WindowMode = false, Sound = false };
            // Only the named values are written, so Language is not stored yet.
            RegistryOptions.Save(o, RegistryOptions.ResolutionName);
            GameOptions partial = RegistryOptions.Load();
            Assert.Equal(2, partial.Resolution);
            // Language was never written, so Load falls back to "Eng" even though the object held
            // "Por".
            Assert.Equal("Eng", partial.Language);

            RegistryOptions.Save(o, RegistryOptions.LanguageName, RegistryOptions.WindowModeName);
            // SoundNames is a group of value names written together in one call.
            RegistryOptions.Save(o, RegistryOptions.SoundNames);
            GameOptions back = RegistryOptions.Load();
            Assert.Equal("Por", back.Language);
            Assert.False(back.WindowMode);
            Assert.False(back.Sound);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryOptions.ConfigKey))
                Assert.Equal(0, key.GetValue("VolumeLevel"));
        }

        [Fact]
        public void Option_values_fall_back_to_defaults_when_missing_or_invalid()
        {
            GameOptions o = GameOptions.FromValues(new Dictionary<string, object>
            {
                { "Resolution", 9 }, { "LangSelection", "spn" }, { "WindowMode", "0" }, { "MusicOnOFF", 0L }, { "SoundOnOFF", 1 },
            });
            // 9 is out of range, so Resolution falls back to 8.
            Assert.Equal(8, o.Resolution);
            // The lower-case "spn" comes back as "Spn".
            Assert.Equal("Spn", o.Language);
            // The string "0" reads as false, so string values are converted as well as numbers.
            Assert.False(o.WindowMode);
            // A long 0 for music with an int 1 for sound still gives Sound true.
            Assert.True(o.Sound);
            GameOptions junk = GameOptions.FromValues(new Dictionary<string, object> { { "Resolution", "x" }, { "LangSelection", "Ger" }, { "WindowMode", long.MaxValue } });
            // A non-numeric Resolution gives 8, an unknown language gives "Eng", and long.MaxValue
            // for WindowMode reads as true.
            Assert.Equal(8, junk.Resolution);
            Assert.Equal("Eng", junk.Language);
            Assert.True(junk.WindowMode);
        }

        [Fact]
        public void Dep_flag_is_added_to_and_removed_from_mains_layers_value()
        {
            const string main = "/jogo/Main.exe";
            // Seeds an existing value so that the test shows other tokens being kept.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DepRule.LayersKey)) key.SetValue(main, "~ HIGHDPIAWARE");
            RegistryDep.Set(main, true);
            Assert.True(RegistryDep.IsExcluded(main));
            // The flag is appended after the existing tokens, separated by one space.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DepRule.LayersKey)) Assert.Equal("~ HIGHDPIAWARE DisableNXShowUI", key.GetValue(main));
            RegistryDep.Set(main, false);
            // Removing the flag restores the value exactly as it was seeded.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DepRule.LayersKey)) Assert.Equal("~ HIGHDPIAWARE", key.GetValue(main));

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DepRule.LayersKey)) key.SetValue(main, "~ disablenxshowui");
            // The lower-case token is recognised; with only "~" left the whole value is deleted,
            // not left as "~".
            RegistryDep.Set(main, false);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DepRule.LayersKey)) Assert.Null(key.GetValue(main));
            Assert.False(RegistryDep.IsExcluded(main));
        }

        [Fact]
        public void Dep_tokens_and_warning()
        {
            Assert.Equal("DisableNXShowUI", DepRule.Add(null));
            // A token already present in any case leaves the string untouched, double space
            // included.
            Assert.Equal("A  DISABLENXSHOWUI", DepRule.Add("A  DISABLENXSHOWUI"));
            // Every case variant of the token is removed.
            Assert.Equal("$ ~ X", DepRule.Remove("$ ~ X DisableNXShowUI disablenxshowui"));
            Assert.NotNull(DepRule.Warning(DepPolicy.AlwaysOn));
            Assert.Null(DepRule.Warning(DepPolicy.OptIn));
            // Expects the policy reported for the test machine to need no warning.
            Assert.Null(DepRule.Warning(RegistryDep.Policy()));
        }
    }
}
