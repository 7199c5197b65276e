/*
 * Keeps the game client up to date and then starts it. When the form is shown, it starts loading
 * the site data and immediately begins an update pass. That pass reads the manifest and, if the
 * launcher's own hash differs, replaces the launcher and restarts. Otherwise it plans which game
 * files need work, installs them at most four at a time and enables Play only when nothing failed.
 * Option toggles on the canvas are written straight to the registry, and the _loadingOptions flag
 * stops values set by code from being saved. Server status and the lives list refresh on timers
 * once the site data has loaded, and the flags _busy and _playing stop updates and launches from
 * overlapping.
 */
using PrilaLio.Launcher.Core;
using PrilaLio.Launcher.Lives;
using PrilaLio.Launcher.Ui;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PrilaLio.Launcher
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Limits how many files install at once; Install sizes its SemaphoreSlim from this value.
        /// </summary>
        private const int Parallel = 4;
        /// <summary>
        /// Scale of the progress bar. ShowBytes maps downloaded bytes onto 0..1000, so 500,000 of
        /// 2,000,000 bytes gives 250.
        /// </summary>
        private const int ProgressMax = 1000;
        /// <summary>
        /// The labels match LanguageValues by index: the label at position i is shown for the
        /// registry value at the same position.
        /// </summary>
        private static readonly string[] LanguageLabels = { "English", "Português", "Español" };
        private static readonly string[] LanguageValues = { "Eng", "Por", "Spn" };
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Play runs a quick update first when the last successful update is older than this.
        /// </summary>
        private static readonly TimeSpan RecheckAfter = TimeSpan.FromMinutes(5);

        private readonly string _root;
        private readonly string _exe;
        private readonly string _mainPath;
        private readonly LauncherIni _ini;
        private readonly HttpClient _http;
        private readonly HttpBlobSource _blobs;
        /// <summary>
        /// True when the process was started right after replacing the launcher, which makes
        /// RunUpdate skip the self-hash comparison.
        /// </summary>
        private readonly bool _justUpdated;
        private readonly LauncherCanvas _canvas = new LauncherCanvas();
        private readonly Timer _ticker = new Timer();
        private readonly Timer _statusTimer = new Timer();
        private readonly Timer _livesTimer = new Timer();

        private GameOptions _options = new GameOptions();
        /// <summary>
        /// Loaded on the first update pass and reused by later passes; saved after every install
        /// round.
        /// </summary>
        private HashCache _cache;
        /// <summary>
        /// While true, OptionChanged and DepChanged ignore changes, so values set by code are not
        /// written back to the registry.
        /// </summary>
        private bool _loadingOptions;
        /// <summary>
        /// True for the whole of RunUpdate. It blocks a second update and Play, and it also blocks
        /// a normal close of the window.
        /// </summary>
        private bool _busy;
        private bool _playing;
        /// <summary>
        /// Stays null until the first fully successful update and is restarted on each later
        /// success.
        /// </summary>
        private Stopwatch _lastManifestOk;
        /// <summary>
        /// Set just before Application.Exit during a self-update, so OnFormClosing lets the close
        /// through and Play stops.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Remembers whether the last pass was a full check, so Retry repeats the same kind of
        /// check.
        /// </summary>
        private bool _lastFullCheck;
        /// <summary>
        /// Sum of the compressed sizes being downloaded, kept at 1 or more because ShowBytes
        /// divides by it.
        /// </summary>
        private long _totalBytes;

        private LauncherSite _site;
        private bool _siteLoaded;
        /// <summary>
        /// Null means the status is unknown; the canvas then shows the Checking state.
        /// </summary>
        private bool? _serverOnline;
        private bool _checkingServer;
        private List<LiveItem> _lives = new List<LiveItem>();
        private bool _livesStarted;
        private bool _loadingLives;
        private Control _livesHost; // o painel Lives, encaixado na área do conteúdo

        public MainForm(string root, string exe, LauncherIni ini, HttpClient http, bool justUpdated)
        {
            _root = root;
            _exe = exe;
            _ini = ini;
            _http = http;
            _justUpdated = justUpdated;
            _mainPath = GameProcess.MainPath(root);
            _blobs = new HttpBlobSource(http, ini);

            BuildLayout();
            LoadOptions();

            _canvas.Clicked += OnClicked;
            _canvas.LinkClicked += OpenLink;
            // Refreshes the byte progress every 150 ms; Install starts and stops this timer around
            // the downloads.
            _ticker.Interval = 150;
            _ticker.Tick += delegate { ShowBytes(); };
            _statusTimer.Interval = 30000;
            // Polls the server every 30 seconds; LoadSite starts this timer only when the site
            // defines a server.
            _statusTimer.Tick += async delegate { await CheckServer(); };

            // Lista de lives: atualizada a cada minuto em segundo plano (não com a janela minimizada).
            _livesTimer.Interval = 60000;
            _livesTimer.Tick += async delegate { await RefreshLives(); };

            // O painel de lives é reposicionado quando a área do conteúdo muda
            // (Settings abre, janela redimensiona).
            _canvas.SettingsOpenChanged += PlaceLivesHost;
            _canvas.SizeChanged += delegate { PlaceLivesHost(); };

            // LoadSite is not awaited, so the update check begins at once while the site request
            // runs alongside it.
            Shown += async delegate
            {
                LoadSite();
                await RunUpdate(false);
            };
        }

        private void BuildLayout()
        {
            SuspendLayout();
            Text = "PrilaLio";
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Theme.Background;
            Font = Theme.Normal;
            ClientSize = new Size(LauncherCanvas.W, LauncherCanvas.H);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            _canvas.Dock = DockStyle.Fill;
            _canvas.Folder = _root;
            _canvas.Status = "Procurando atualizações...";
            Controls.Add(_canvas);

            // Only the display text gains spaces around the x; item positions stay the same as
            // GameOptions.Resolutions, so SelectedIndex maps directly to the stored option.
            _canvas.Resolution.Items.AddRange(GameOptions.Resolutions.Select(r => (object)r.Replace("x", " x ")).ToArray());
            _canvas.Language.Items.AddRange(LanguageLabels.Cast<object>().ToArray());
            // Each combo box change saves only its own registry value name.
            _canvas.Resolution.SelectedIndexChanged += delegate { OptionChanged(RegistryOptions.ResolutionName); };
            _canvas.Language.SelectedIndexChanged += delegate { OptionChanged(RegistryOptions.LanguageName); };
            ResumeLayout(false);
        }

        // Janela sem borda nativa: sombra pela classe e menu de sistema para minimizar.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x20000 | 0x80000; // WS_MINIMIZEBOX | WS_SYSMENU, sem WS_MAXIMIZEBOX
                cp.ClassStyle |= 0x20000;      // CS_DROPSHADOW
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focuses the canvas so key presses go to it and not to a combo box.
            _canvas.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While a combo box is dropped down, Escape and Enter are left to the combo box.
            if (!_canvas.Resolution.DroppedDown && !_canvas.Language.DroppedDown)
            {
                if (keyData == Keys.Escape)
                {
                    // Escape closes Settings first; only when Settings is already closed does it
                    // act on the Lives tab.
                    if (_canvas.SettingsOpen) { _canvas.SettingsOpen = false; return true; }
                    if (_canvas.LivesActive)
                    {
                        LivesView view = _livesHost as LivesView;
                        // The Lives view gets Escape when it exists; without a view, the tab is
                        // simply closed.
                        if (view != null) view.HandleEscape(); else ShowLives(false);
                        return true;
                    }
                }
                else if (keyData == Keys.Return && !_canvas.SettingsOpen && _canvas.PlayEnabled)
                {
                    // Enter starts the game only when Play is enabled and Settings is closed, and
                    // returning true consumes the key.
                    PlayFromKey();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// An async void handler for the Enter key that catches every exception from Play.
        /// </summary>
        private async void PlayFromKey()
        {
            try { await Play(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Routes canvas hits to actions; the catch below covers every case, including the awaited
        /// update and launch.
        /// </summary>
        private async void OnClicked(Hit hit)
        {
            try
            {
                switch (hit)
                {
                    case Hit.Close: Close(); break;
                    case Hit.Minimize: WindowState = FormWindowState.Minimized; break;
                    case Hit.Maximize: ToggleMaximize(); break;
                    case Hit.Lives: ShowLives(!_canvas.LivesActive); break;
                    case Hit.Gear: _canvas.SettingsOpen = !_canvas.SettingsOpen; break;
                    case Hit.SettingsClose:
                    case Hit.SettingsOk: _canvas.SettingsOpen = false; break;
                    // Play runs only when its button is enabled, and Play itself also refuses
                    // while an update or another launch is in progress.
                    case Hit.Play: if (_canvas.PlayEnabled) await Play(); break;
                    // WindowMode saves only its own value. Sound passes null, which makes
                    // OptionChanged save the whole RegistryOptions.SoundNames set.
                    case Hit.WindowMode: _canvas.WindowMode = !_canvas.WindowMode; OptionChanged(RegistryOptions.WindowModeName); break;
                    case Hit.Sound: _canvas.Sound = !_canvas.Sound; OptionChanged(null); break;
                    // The checkbox is flipped first and DepChanged writes it; if the write fails,
                    // DepChanged flips it back.
                    case Hit.Dep: _canvas.Dep = !_canvas.Dep; DepChanged(); break;
                    case Hit.Verify:
                        if (_canvas.VerifyEnabled) { _canvas.SettingsOpen = false; await RunUpdate(true); }
                        break;
                    case Hit.Retry:
                    // Retry reruns the same kind of check as the last pass, full or quick.
                    case Hit.SettingsRetry: _canvas.SettingsOpen = false; await RunUpdate(_lastFullCheck); break;
                }
            }
            catch (Exception) { /* um clique nunca pode derrubar o launcher */ }
        }

        // Abre apenas links http/https no navegador padrão.
        private static void OpenLink(string url)
        {
            // Relative URLs and any scheme other than http or https are dropped without opening
            // anything.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
            // UseShellExecute opens the address with the system's default handler; the returned
            // Process is disposed and any failure is ignored.
            try { using (Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })) { } }
            catch (Exception) { }
        }

        protected override void Dispose(bool disposing)
        {
            // The three timers belong to the form and are disposed along with it.
            if (disposing) { _ticker.Dispose(); _statusTimer.Dispose(); _livesTimer.Dispose(); }
            base.Dispose(disposing);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Fechar no meio da atualização deixaria arquivos pela metade.
            if (_busy && !_exiting && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.TaskManagerClosing)
            {
                // The close is cancelled during an update unless it comes from the self-update
                // exit, a Windows shutdown or Task Manager.
                e.Cancel = true;
                MessageBox.Show(this, "Aguarde terminar a atualização.", "PrilaLio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            base.OnFormClosing(e);
        }

        // ----- Início -----

        private void LoadOptions()
        {
            _loadingOptions = true;
            try
            {
                // If the registry cannot be read, default options are used instead.
                try { _options = RegistryOptions.Load(); } catch (SecurityException) { _options = new GameOptions(); } catch (UnauthorizedAccessException) { _options = new GameOptions(); } catch (IOException) { _options = new GameOptions(); }
                _canvas.Resolution.SelectedIndex = _options.Resolution;
                // A language value that is not in the list gives -1 from IndexOf, which becomes 0,
                // so English is selected.
                _canvas.Language.SelectedIndex = Math.Max(0, Array.IndexOf(LanguageValues, _options.Language));
                _canvas.WindowMode = _options.WindowMode;
                _canvas.Sound = _options.Sound;
                // If the DEP rule cannot be read, the checkbox shows as unchecked.
                try { _canvas.Dep = RegistryDep.IsExcluded(_mainPath); } catch (SecurityException) { _canvas.Dep = false; } catch (UnauthorizedAccessException) { _canvas.Dep = false; } catch (IOException) { _canvas.Dep = false; }
                // The warning is computed once here from the system DEP policy.
                _canvas.DepWarning = DepRule.Warning(RegistryDep.Policy());
            }
            finally { _loadingOptions = false; }
        }

        private void OptionChanged(string name)
        {
            if (_loadingOptions) return;
            // Math.Max turns -1 (nothing selected) into index 0, so the language lookup below
            // never goes out of range.
            _options.Resolution = Math.Max(0, _canvas.Resolution.SelectedIndex);
            _options.Language = LanguageValues[Math.Max(0, _canvas.Language.SelectedIndex)];
            _options.WindowMode = _canvas.WindowMode;
            _options.Sound = _canvas.Sound;
            // All fields are copied from the canvas, but only the named value is written; for
            // example, a WindowMode click saves only "WindowMode".
            try { if (name == null) RegistryOptions.Save(_options, RegistryOptions.SoundNames); else RegistryOptions.Save(_options, new[] { name }); }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            { MessageBox.Show(this, "Não foi possível gravar a opção do jogo: " + ex.Message, "PrilaLio", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void DepChanged()
        {
            if (_loadingOptions) return;
            try { RegistryDep.Set(_mainPath, _canvas.Dep); }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
                MessageBox.Show(this, "Não foi possível gravar a regra do DEP: " + ex.Message, "PrilaLio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The toggle is flipped back under the loading flag, so the checkbox matches the
                // registry again without counting as a new change.
                _loadingOptions = true;
                try { _canvas.Dep = !_canvas.Dep; }
                finally { _loadingOptions = false; }
            }
        }

        // ----- Atualização -----

        private async Task<bool> RunUpdate(bool fullCheck)
        {
            // A second call made during an update returns false straight away, so Play treats it
            // as not updated.
            if (_busy) return false;
            _busy = true;
            _lastFullCheck = fullCheck;
            _canvas.PlayEnabled = false;
            _canvas.VerifyEnabled = false;
            _canvas.RetryVisible = false;
            // Clears errors, progress and byte text left over from the previous pass.
            _canvas.SetErrors(null, null);
            _canvas.Progress = 0;
            _canvas.BytesText = "";
            SetStatus("Procurando atualizações...");
            try
            {
                byte[] json;
                Manifest manifest;
                try
                {
                    // An invalid manifest and a network failure get different messages; any other
                    // exception falls through to the outer catch.
                    json = await Net.GetManifest(_http, _ini.ManifestUri);
                    manifest = Manifest.Parse(json);
                    _canvas.ClientVersion = manifest.Version;
                }
                catch (InvalidDataException) { Failed("O servidor enviou uma lista de arquivos inválida. Tente mais tarde."); return false; }
                catch (Exception ex) when (IsNetworkError(ex)) { Failed("Não foi possível falar com o servidor de atualizações."); return false; }

                // Relançado logo após a troca do launcher, não confere o próprio hash de novo.
                if (!_justUpdated)
                {
                    // The hash is computed off the UI thread and compared ordinally, so the
                    // manifest hash must match it exactly, including case.
                    string ourHash = await Task.Run(() => SelfUpdate.HashOf(_exe));
                    if (!string.Equals(ourHash, manifest.Launcher.Sha256, StringComparison.Ordinal))
                    {
                        SetStatus("Atualizando o launcher...");
                        LauncherInfo launcher = manifest.Launcher;
                        try { await Task.Run(() => SelfUpdate.Apply(_root, _exe, launcher, _blobs)); }
                        catch (Exception ex) when (IsNetworkError(ex)) { Failed("Não foi possível falar com o servidor de atualizações."); return false; }
                        // The new launcher is started before this one exits. _exiting is set
                        // before the exit because _busy is still true at this point.
                        SelfUpdate.Restart(_exe, _root);
                        _exiting = true;
                        Application.Exit();
                        // Returns false so that a Play call waiting on this update does not start
                        // the game.
                        return false;
                    }
                }

                // With no Main.exe present, the user must confirm a full install; saying No leaves
                // Play disabled and shows Retry.
                if (!File.Exists(_mainPath) && !ConfirmFullInstall(manifest))
                { SetStatus("Instalação cancelada. Nada foi baixado."); _canvas.PlayEnabled = false; _canvas.RetryVisible = true; return false; }
                // Updating is refused while the game is running.
                if (await Task.Run(() => GameProcess.IsRunning(_mainPath))) { Failed("Feche o jogo para atualizar."); return false; }

                SetStatus(fullCheck ? "Verificando arquivos..." : "Conferindo arquivos...");
                // The cache is loaded off the UI thread the first time and kept in _cache for
                // later passes.
                if (_cache == null) _cache = await Task.Run(() => HashCache.Load(_root));
                HashCache cache = _cache;
                // The planner picks the files to install; fullCheck is passed through to it.
                List<ManifestFile> plan = await Task.Run(() => UpdatePlanner.Plan(manifest, _root, cache, fullCheck));

                List<KeyValuePair<string, string>> failed = await Install(plan, cache);
                // The cache is saved whether or not some files failed.
                await Task.Run(() => cache.Save());

                if (failed.Count == 0)
                {
                    _canvas.Progress = ProgressMax;
                    SetStatus("Cliente atualizado.");
                    _canvas.PlayEnabled = true;
                    // Restarting the stopwatch here marks the moment from which RecheckAfter is
                    // measured.
                    _lastManifestOk = Stopwatch.StartNew();
                    return true;
                }
                SetStatus("Não foi possível atualizar " + failed.Count + " arquivo(s).");
                ShowFailedFiles(failed);
                _canvas.RetryVisible = true;
                return false;
            }
            catch (Exception ex) { Failed("Erro ao atualizar: " + ex.Message); return false; }
            finally { _ticker.Stop(); _canvas.VerifyEnabled = true; _busy = false; }
        }

        // Quatro downloads por vez.
        private async Task<List<KeyValuePair<string, string>>> Install(List<ManifestFile> plan, HashCache cache)
        {
            // Collects a path and reason pair for every file whose install threw.
            ConcurrentBag<KeyValuePair<string, string>> failed = new ConcurrentBag<KeyValuePair<string, string>>();
            FileInstaller installer = new FileInstaller(_root, _blobs, cache);
            // CleanTemp runs both before and after the downloads.
            await Task.Run(() => installer.CleanTemp());

            // With nothing to install, it returns before the ticker starts; RunUpdate then fills
            // the bar itself.
            if (plan.Count == 0)
            {
                return new List<KeyValuePair<string, string>>();
            }

            // Progress is measured against the compressed sizes (GzSize), with a floor of 1 for
            // the division in ShowBytes.
            _totalBytes = Math.Max(1, plan.Sum(f => f.GzSize));
            // The byte counter is reset before the ticker starts reading BytesRead.
            _blobs.ResetCounter();
            _ticker.Start();
            int done = 0;
            int total = plan.Count;
            SetStatus("Atualizando... 0 de " + total + " arquivos");

            using (SemaphoreSlim gate = new SemaphoreSlim(Parallel))
            {
                // Every task is created up front, but each one waits on the gate, so at most
                // Parallel installs run at once. Each task catches its own failure, so
                // Task.WhenAll never faults and one bad file does not stop the rest.
                await Task.WhenAll(plan.Select(async f =>
                {
                    await gate.WaitAsync();
                    try { await Task.Run(() => installer.Install(f)); }
                    catch (Exception ex) { failed.Add(new KeyValuePair<string, string>(f.Path, Reason(ex))); }
                    finally { gate.Release(); }
                    // The count goes up whether the install succeeded or failed; 10 files with 2
                    // failures still ends at "10 de 10".
                    int n = Interlocked.Increment(ref done);
                    SetStatus("Atualizando... " + n + " de " + total + " arquivos");
                }).ToList());
            }

            _ticker.Stop();
            // One last reading after the ticker stops, so the bar and byte text show the final
            // total.
            ShowBytes();
            await Task.Run(() => installer.CleanTemp());
            // Ordem determinística: o ConcurrentBag não guarda a ordem em que as tarefas terminam.
            return failed.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        }

        private bool ConfirmFullInstall(Manifest manifest)
        {
            // Uses uncompressed sizes. From 1073741824 bytes upward it shows GB with one decimal
            // in pt-BR format, so 1610612736 bytes shows as "1,5 GB"; smaller sizes go through Mb.
            long size = manifest.Files.Sum(f => f.Size);
            string sizeText = size >= 1073741824L ? (size / 1073741824.0).ToString("0.0", PtBr) + " GB" : Mb(size);

            DirectoryInfo parent = Directory.GetParent(_root);
            // Looks for Main.exe in the parent folder to warn that the launcher may be in the
            // wrong folder.
            bool playerUp = parent != null && File.Exists(GameProcess.MainPath(parent.FullName));

            string text = "Esta pasta não tem o Main.exe:" + Environment.NewLine + _root + Environment.NewLine + Environment.NewLine;
            if (playerUp)
                text += "A pasta de cima (" + parent.FullName + ") tem o Main.exe: o launcher provavelmente está na pasta errada. O certo é colocar o NorviNex.exe na pasta do jogo, junto do Main.exe." + Environment.NewLine + Environment.NewLine;
            text += "Instalar o cliente completo aqui? (" + sizeText + ")";

            // In the wrong-folder case the default button is No (Button2); otherwise it is Yes.
            return MessageBox.Show(this, text, "PrilaLio", MessageBoxButtons.YesNo, playerUp ? MessageBoxIcon.Warning : MessageBoxIcon.Question, playerUp ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        }

        private void ShowBytes()
        {
            // Clamped so the bar never passes ProgressMax when more bytes are read than the
            // estimate; 500,000 read of 2,000,000 gives 250 and "0,5 MB / 1,9 MB".
            long read = Math.Min(_blobs.BytesRead, _totalBytes);
            _canvas.Progress = (int)(read * ProgressMax / _totalBytes);
            _canvas.BytesText = Mb(read) + " / " + Mb(_totalBytes);
        }

        /// <summary>
        /// The format "0.#" drops a trailing zero, so 1048576 bytes shows "1 MB" and 1572864 bytes
        /// shows "1,5 MB".
        /// </summary>
        private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.#", PtBr) + " MB";

        private void ShowFailedFiles(List<KeyValuePair<string, string>> failed)
        {
            // At most two failures appear on the canvas, and with 5 failures the second line ends
            // in " (e mais 3)". The log shows up to 20 entries plus a count of the rest.
            List<string> shown = failed.Take(2).Select(f => f.Key + ": " + f.Value).ToList();
            if (failed.Count > 2) shown[1] += " (e mais " + (failed.Count - 2) + ")";
            List<string> log = failed.Take(20).Select(f => f.Key + ": " + f.Value).ToList();
            if (failed.Count > 20) log.Add("... e mais " + (failed.Count - 20));
            _canvas.SetErrors(shown.ToArray(), string.Join(Environment.NewLine, log.ToArray()));
        }

        private static string Reason(Exception e)
        {
            // Network errors are checked first, so an IOException that wraps a WebException is
            // reported as a connection failure and not as a disk error.
            if (IsNetworkError(e)) return "falha na conexão com o servidor";
            if (e is InvalidDataException) return e.Message;
            if (e is UnauthorizedAccessException) return "acesso negado (o arquivo pode estar em uso)";
            if (e is IOException) return "erro de disco: " + e.Message;
            return e.Message;
        }

        private void Failed(string message)
        {
            SetStatus(message);
            _canvas.PlayEnabled = false;
            _canvas.RetryVisible = true;
        }

        private void SetStatus(string text) => _canvas.Status = text;

        /// <summary>
        /// TaskCanceledException is included because HttpClient reports a timeout with it.
        /// </summary>
        private static bool IsNetworkError(Exception e)
            => e is HttpRequestException || e is TaskCanceledException || e is WebException || (e is IOException && e.InnerException is WebException);

        // ----- Site, servidor e lives -----

        internal LauncherSite SiteData { get { return _site; } }
        internal bool SiteLoaded { get { return _siteLoaded; } }
        internal bool? ServerOnline { get { return _serverOnline; } }
        internal bool HasServer
        {
            // A server counts only when it has a non-blank host and a port above zero.
            get { return _site != null && !string.IsNullOrWhiteSpace(_site.ServerHost) && _site.ServerPort > 0; }
        }

        // Lido uma vez; qualquer falha só deixa as notícias em branco.
        private async Task LoadSite()
        {
            try
            {
                LauncherSite site = await SiteInfo.Load(_http, _ini.SiteUri);
                // The form may have been closed while the request was pending, so nothing is
                // touched after disposal.
                if (IsDisposed) return;
                _site = site;
                _siteLoaded = true;
                OnSiteLoaded();
                // Lives start only after the site data has loaded successfully.
                StartLives();
                if (HasServer)
                {
                    // The timer starts first, and then one check runs right away so the status
                    // does not wait 30 seconds.
                    _statusTimer.Start();
                    await CheckServer();
                }
            }
            catch (Exception) { /* silencioso */ }
        }

        private async Task CheckServer()
        {
            // Skips overlapping timer ticks and does nothing when the site has no server.
            if (_checkingServer || !HasServer || IsDisposed) return;
            _checkingServer = true;
            try
            {
                // Takes a local copy of _site so the host and port come from the same object
                // across the await.
                LauncherSite site = _site;
                bool? online = await ServerStatus.Check(site.ServerHost, site.ServerPort);
                if (IsDisposed) return;
                _serverOnline = online;
                OnServerStatusChanged();
            }
            catch (Exception) { }
            finally { _checkingServer = false; }
        }

        private void OnSiteLoaded()
        {
            _canvas.SetSite(_site);
            // Shows Checking until the first check returns.
            _canvas.Server = HasServer ? ServerState.Checking : ServerState.Hidden;
        }

        private void OnServerStatusChanged()
        {
            if (!HasServer) { _canvas.Server = ServerState.Hidden; return; }
            _canvas.Server = _serverOnline == true ? ServerState.Online
                : _serverOnline == false ? ServerState.Offline
                : ServerState.Checking;
        }

        internal IReadOnlyList<LiveItem> Lives { get { return _lives; } }

        private void StartLives()
        {
            // Runs only once; later refreshes come from the timer and from OnResize.
            if (_livesStarted || IsDisposed) return;
            _livesStarted = true;
            _livesTimer.Start();
            RefreshLives();
        }

        private async Task RefreshLives()
        {
            // Skipped while minimized; OnResize triggers a refresh once the window is restored.
            if (_loadingLives || IsDisposed || WindowState == FormWindowState.Minimized) return;
            _loadingLives = true;
            try
            {
                LiveList list = await LivesInfo.Load(_http, _ini.LivesUri);
                if (IsDisposed) return;
                // A null result becomes an empty list, so Lives and LiveCount always have a list
                // to read.
                _lives = list != null ? list.Lives : new List<LiveItem>();
                OnLivesChanged();
            }
            catch (Exception) { /* falha de rede fica para a próxima rodada */ }
            finally { _loadingLives = false; }
        }

        // Na aba Lives: atualiza a view ou, se sumiram as lives, volta para a Home.
        private void OnLivesChanged()
        {
            _canvas.LiveCount = _lives.Count;
            LivesView view = _livesHost as LivesView;
            if (view != null) view.SetLives(_lives);
            // If every live disappears while the Lives tab is open, the view returns to Home.
            if (_lives.Count == 0 && _canvas.LivesActive) ShowLives(false);
        }

        private void ShowLives(bool on)
        {
            // Does nothing if already in the requested state, and refuses to open the tab when
            // there are no lives.
            if (on == _canvas.LivesActive) return;
            if (on && _lives.Count == 0) return; // sem live não há o que mostrar
            // Leaving Lives undoes the maximize, because maximizing is only allowed on that tab.
            if (!on) RestoreNormalSize();
            _canvas.LivesActive = on;
            PlaceLivesHost();
        }

        // Encaixa o painel na área do conteúdo; com Settings aberto o painel some.
        private void PlaceLivesHost()
        {
            // The panel is shown only on the Lives tab with Settings closed.
            bool show = _canvas.LivesActive && !_canvas.SettingsOpen;
            // The view is created the first time it is needed and added to the canvas; later calls
            // only move it and show or hide it.
            if (show && _livesHost == null)
            {
                LivesView view = new LivesView { Visible = false };
                view.BackRequested += delegate { ShowLives(false); };
                view.SetLives(_lives);
                view.SetMinimized(WindowState == FormWindowState.Minimized);
                _livesHost = view;
                _canvas.Controls.Add(view);
            }
            if (_livesHost == null) return;
            // The bounds follow ContentRect on every call, so opening Settings or resizing moves
            // the panel.
            _livesHost.Bounds = _canvas.ContentRect;
            _livesHost.Visible = show;
        }

        // Maximizar só vale na aba Lives: ocupa a área de trabalho da tela.
        private void ToggleMaximize()
        {
            // Works only on the Lives tab and in the Normal window state; a second click restores
            // the saved bounds.
            if (!_canvas.LivesActive || WindowState != FormWindowState.Normal) return;
            if (_normalBounds.HasValue) { RestoreNormalSize(); return; }
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // The old bounds are saved so RestoreNormalSize can put them back.
            _normalBounds = Bounds;
            Bounds = work;
            _canvas.Maximized = true;
        }

        private void RestoreNormalSize()
        {
            if (_normalBounds.HasValue)
            {
                Rectangle prev = _normalBounds.Value;
                _normalBounds = null;
                Bounds = prev;
            }
            // The client size is reset to 960 x 552 even when nothing was maximized, matching
            // BuildLayout.
            ClientSize = new Size(LauncherCanvas.W, LauncherCanvas.H);
            _canvas.Maximized = false;
        }


        /// <summary>
        /// Holds a value only while the window fills the working area.
        /// </summary>
        private Rectangle? _normalBounds;
        /// <summary>
        /// Starts as Normal, the default value of the enum.
        /// </summary>
        private FormWindowState _lastWindowState;

        // Restaurada depois de minimizada, recarrega as lives se já tinham começado.
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            FormWindowState now = WindowState;
            // Resize also fires on plain size changes; only changes of window state go on from
            // here.
            if (now == _lastWindowState) return;
            bool wasMinimized = _lastWindowState == FormWindowState.Minimized;
            _lastWindowState = now;

            LivesView view = _livesHost as LivesView;
            // Tells the view whether the window is minimized.
            if (view != null) view.SetMinimized(now == FormWindowState.Minimized);

            // Refreshes on restore because timer ticks were skipped while the window was
            // minimized.
            if (wasMinimized && now != FormWindowState.Minimized && _livesStarted)
                RefreshLives();
        }

        // ----- Iniciar -----

        private async Task Play()
        {
            // Ignores a second launch while one is in progress or while an update is running.
            if (_playing || _busy) return;
            _playing = true;
            try
            {
                if (!File.Exists(_mainPath)) { MessageBox.Show(this, "Main.exe não encontrado na pasta do launcher.", "PrilaLio", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                // Com o jogo aberto, pergunta se abre outra janela; senão, confere a atualização
                // quando a última conferência passou do prazo.
                bool running;
                // If the process check fails, the game is treated as not running.
                try { running = await Task.Run(() => GameProcess.IsRunning(_mainPath)); }
                catch (Exception) { running = false; } // sem acesso ao processo, segue
                // The form may have closed during the check.
                if (IsDisposed) return;
                if (running)
                {
                    // The default answer is No, so pressing Enter by accident does not open a
                    // second game window.
                    if (MessageBox.Show(this, "O jogo já está aberto. Abrir outra janela do jogo?", "PrilaLio", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                }
                else if (_lastManifestOk == null || _lastManifestOk.Elapsed > RecheckAfter)
                {
                    // Stops if the update failed or the launcher is restarting to replace itself.
                    if (!await RunUpdate(false) || _exiting || IsDisposed) return;
                }

                // A failure to start the game is shown to the user, and the launcher stays open.
                try { GameProcess.Start(_root); }
                catch (Win32Exception e) { MessageBox.Show(this, "Não foi possível abrir o jogo: " + e.Message, "PrilaLio", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

                // Com lives para mostrar, abre a aba Lives; senão minimiza o launcher.
                if (_lives.Count > 0) { ShowLives(true); return; }
                // With no lives to show, the launcher minimizes once the game has started.
                WindowState = FormWindowState.Minimized;
            }
            finally { _playing = false; }
        }
    }
}
