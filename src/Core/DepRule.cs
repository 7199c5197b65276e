/*
 * Edits a layers value, which is a space-separated list of compatibility tokens, to detect, add or
 * remove the DEP exclusion flag without disturbing the other tokens. Everything here is string
 * work; RegistryDep does the registry reads and writes around it.
 */
using System;
using System.Collections.Generic;

namespace PrilaLio.Launcher.Core
{
    // Exceção de DEP por executável, editada sob o caminho de cada um na chave
    // de layers do usuário.
    public static class DepRule
    {
        public const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        public const string Flag = "DisableNXShowUI";

        // O valor guarda os nomes separados por espaço.
        private static string[] Tokens(string layerValue)
        {
            // Null, empty or all-blank input gives no tokens, and repeated spaces never yield
            // empty tokens.
            return string.IsNullOrWhiteSpace(layerValue)
                ? new string[0]
                : layerValue.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool IsFlag(string token)
        {
            // Case-insensitive, so the flag still counts when stored in a different case.
            return string.Equals(token, Flag, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsExcluded(string layerValue)
        {
            foreach (string token in Tokens(layerValue))
                if (IsFlag(token)) return true;
            return false;
        }

        // Os outros flags ficam intactos.
        public static string Add(string layerValue)
        {
            // When the flag is already present the value is returned as is, so repeated calls
            // never duplicate it.
            if (IsExcluded(layerValue)) return layerValue;

            var kept = new List<string>(Tokens(layerValue));
            kept.Add(Flag);
            // A null value gives just "DisableNXShowUI"; "~ A" gives "~ A DisableNXShowUI".
            return string.Join(" ", kept.ToArray());
        }

        /// <summary>
        /// Drops every occurrence of the flag in any case and rejoins the rest with single spaces.
        /// </summary>
        public static string Remove(string layerValue)
        {
            var kept = new List<string>();
            foreach (string token in Tokens(layerValue))
                if (!IsFlag(token)) kept.Add(token);

            // Sobrando só modificadores ('~', '$'), o valor sai inteiro.
            bool onlyModifiers = true;
            foreach (string token in kept)
                if (token != "~" && token != "$") { onlyModifiers = false; break; }

            // "~ DisableNXShowUI" leaves only "~" and returns null, while "$ ~ X DisableNXShowUI"
            // returns "$ ~ X". An empty remainder also returns null.
            return onlyModifiers ? null : string.Join(" ", kept.ToArray());
        }

        public static string Warning(DepPolicy p)
        {
            // Only AlwaysOn produces a message; null means there is nothing to show.
            return p == DepPolicy.AlwaysOn
                ? "O DEP do Windows está em 'sempre ligado': a exceção não terá efeito."
                : null;
        }
    }
}
