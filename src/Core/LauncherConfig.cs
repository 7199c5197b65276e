/*
 * Picks the configuration at start. A stamp read from the executable wins and asks for a leftover
 * launcher.ini to be deleted; without one, launcher.ini is read through the given delegate, which
 * gives null when the file is absent. A launcher.ini that cannot be read or parsed gives an Error;
 * with neither source the result has no Ini and no Error.
 */
using System;
using System.IO;

namespace PrilaLio.Launcher.Core
{
    public sealed class LauncherConfigResult
    {
        public LauncherIni Ini { get; set; }
        public string Error { get; set; }
        public bool DeleteIniFile { get; set; }
        public LauncherConfigSource Source { get; set; }
    }

    public static class LauncherConfig
    {
        public static LauncherConfigResult Choose(LauncherIni stamp, Func<string> readIni)
        {
            // O selo vale mais: o launcher.ini que sobrou é lixo de versão antiga.
            if (stamp != null)
                return new LauncherConfigResult { Ini = stamp, DeleteIniFile = true, Source = LauncherConfigSource.Stamp };

            string text;
            try { text = readIni(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { return new LauncherConfigResult { Error = "Não foi possível ler o launcher.ini: " + ex.Message }; }
            if (text == null) return new LauncherConfigResult();

            LauncherIni ini = LauncherIni.Parse(text);
            if (ini == null)
                return new LauncherConfigResult { Error = "O launcher.ini está inválido. Baixe o launcher de novo." };
            return new LauncherConfigResult { Ini = ini, Source = LauncherConfigSource.IniFile };
        }
    }
}
