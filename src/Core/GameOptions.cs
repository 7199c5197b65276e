/*
 * Holds the game options the launcher can edit and converts them to and from the registry's
 * name-to-value form. FromValues falls back to defaults for anything missing or invalid, and it
 * accepts ints of several widths or numeric strings. ToValues emits ints everywhere except the
 * language string. One Sound switch drives music, sound and volume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrilaLio.Launcher.Core
{
    public sealed class GameOptions
    {
        /// <summary>
        /// Default 8 is the last entry of Resolutions, 1920x1080.
        /// </summary>
        public int Resolution { get; set; } = 8;            // índice em Resolutions
        public string Language { get; set; } = "Eng";
        public bool WindowMode { get; set; } = true;        // janela
        public bool Sound { get; set; } = true;

        public static readonly string[] Resolutions =
        {
            "640x480", "800x600", "1024x768", "1280x1024", "1366x768",
            "1440x900", "1600x900", "1680x1050", "1920x1080"
        };

        private static readonly string[] Languages = { "Eng", "Por", "Spn" };

        public static GameOptions FromValues(IDictionary<string, object> v)
        {
            var o = new GameOptions();

            int res;
            // An out-of-range index such as 9 or -1 keeps the default 8.
            if (TryInt(v, "Resolution", out res) && res >= 0 && res < Resolutions.Length)
                o.Resolution = res;

            // Bandeira lixo não é opção: vale o padrão, igual ao jogo sem chave.
            object rawLang;
            string lang = v.TryGetValue("LangSelection", out rawLang) ? rawLang as string : null;
            // The match ignores case but stores the listed spelling, so "por" becomes "Por";
            // unknown text such as "Ger" keeps "Eng".
            if (lang != null)
                foreach (string k in Languages)
                    if (string.Equals(k, lang, StringComparison.OrdinalIgnoreCase)) o.Language = k;

            int mode;
            // Any nonzero value means windowed.
            if (TryInt(v, "WindowMode", out mode)) o.WindowMode = mode != 0;

            int music, sound;
            bool hasMusic = TryInt(v, "MusicOnOFF", out music);
            bool hasSound = TryInt(v, "SoundOnOFF", out sound);
            // Sound is on when either stored switch is nonzero: music 0 with sound 1 gives true,
            // both 0 gives false, and neither present keeps true. VolumeLevel is never read.
            if (hasMusic || hasSound)
                o.Sound = (hasMusic && music != 0) || (hasSound && sound != 0);

            return o;
        }

        public IDictionary<string, object> ToValues()
        {
            // Music and sound share one value and volume is 10 or 0, so separate stored settings
            // collapse into one on save.
            int s = Sound ? 1 : 0;
            return new Dictionary<string, object>
            {
                {"Resolution", Resolution},
                {"LangSelection", Language},
                {"WindowMode", WindowMode ? 1 : 0},
                {"MusicOnOFF", s},
                {"SoundOnOFF", s},
                {"VolumeLevel", Sound ? 10 : 0}
            };
        }

        /// <summary>
        /// Ints pass directly. A uint or long counts only when it fits in an int, so uint
        /// 3000000000 fails. Strings are trimmed and parsed in the invariant culture, so " 7 "
        /// gives 7.
        /// </summary>
        private static bool TryInt(IDictionary<string, object> v, string key, out int result)
        {
            result = 0;
            object value;
            if (!v.TryGetValue(key, out value) || value == null) return false;

            if (value is int) { result = (int)value; return true; }
            if (value is uint) { // só é int se couber em int: sem wraparound
                uint u = (uint)value;
                if (u <= (uint)int.MaxValue) { result = (int)u; return true; }
                return false;
            }
            if (value is long) { // long não vira int por cast cego
                long lng = (long)value;
                if (lng < int.MinValue || lng > int.MaxValue) return false;
                result = (int)lng;
                return true;
            }

            string text = value as string;
            return text != null && int.TryParse(text.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out result);
        }
    }
}
