/*
 * Starts the launcher. It registers a WebView2 resolver, deletes a leftover .old executable in the
 * background, and picks the configuration from a stamp read out of the running executable or from
 * a launcher.ini beside it. It then runs the main form with one HTTP client built from the
 * configuration's pins. The configuration is resolved before any network setup; without one the
 * process shows an error and exits. The --atualizado argument marks a run that was started right
 * after a self-update.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrilaLio.Launcher.Core;

namespace PrilaLio.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Called first in Main, before visual styles are enabled and before any form exists.
            Lives.WebView2Host.RegisterResolver();

            Application.EnableVisualStyles();
            // WinForms requires this call before any window is created, so it stays ahead of
            // MainForm.
            Application.SetCompatibleTextRenderingDefault(false);

            // A full path keeps the .old sibling, the stamp read and later restarts pointed at the
            // same file whatever the working directory is.
            string exe = Path.GetFullPath(Application.ExecutablePath);
            string root = Path.GetDirectoryName(exe);

            // Versões antigas deixaram um .old ao lado para o Windows não deixar
            // sobrescrever um executável em uso. Já rodando, o antigo está fora
            // do caminho — pode morrer. Best-effort; na trava seguinte limpa.
            Task.Run(() => SelfUpdate.DeleteOld(exe));

            // launcher.ini: legado, ao lado do .exe.
            string iniPath = Path.Combine(root, "launcher.ini");
            // The delegate reads launcher.ini only when it is invoked and yields null when the
            // file is absent.
            LauncherConfigResult pick = LauncherConfig.Choose(
                ReadStamp(exe),
                delegate
                {
                    if (!File.Exists(iniPath)) return null;
                    return File.ReadAllText(iniPath);
                });
            // With no configuration, the error from Choose (or a generic message) is shown and
            // Main returns before any network client or window exists.
            if (pick.Ini == null)
            {
                Fatal(pick.Error ?? "Configuração do launcher não encontrada. Baixe o launcher de novo.");
                return;
            }

            LauncherIni ini = pick.Ini;
            // The ini is deleted only when Choose asks for it, and only after its content is
            // already held in ini.
            if (pick.DeleteIniFile) DeleteQuietly(iniPath);

            // TLS antes de qualquer conexão.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Raises the per-host connection limit to at least 8 and never lowers a larger value.
            if (ServicePointManager.DefaultConnectionLimit < 8)
                ServicePointManager.DefaultConnectionLimit = 8;

            // The argument must match exactly, anywhere in args; SelfUpdate.Restart passes this
            // same string.
            bool updated = Array.IndexOf(args, UpdatedArg) >= 0;

            // The client is created here and disposed when the main form closes and
            // Application.Run returns; the form only borrows it.
            using (var http = Net.CreateClient(ini.Pins))
            using (var form = new MainForm(root, exe, ini, http, updated))
                Application.Run(form);
        }

        /// <summary>
        /// Reads the configuration stamp from the running executable's own bytes. The
        /// ReadWrite|Delete sharing lets the file open while it runs or is being renamed. Any
        /// failure becomes null for Choose.
        /// </summary>
        private static LauncherIni ReadStamp(string exe)
        {
            try
            {
                using (var fs = new FileStream(exe, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                    return LauncherStamp.Read(fs);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Clears read-only before deleting; I/O and permission errors are swallowed.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void Fatal(string msg)
        {
            MessageBox.Show(msg, "PrilaLio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        internal const string UpdatedArg = "--atualizado";
    }
}
