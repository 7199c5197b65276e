/*
 * Hosts a paged grid of live streams in a WebView2 page served from bundled bytes, with a list of
 * external-open buttons as the fallback. SetLives and SetMinimized feed state in, and SendGrid and
 * SendPause push it to the page as JSON messages. Those messages only take effect once the nested
 * Browser reports a completed navigation to the fixed origin, so PageReady resends both at that
 * point. Messages coming back from the page are pattern-checked in FromPage before they can change
 * the page index or raise BackRequested. A browser-process exit is retried once, and a second one,
 * a missing runtime or a failed start leaves the fallback panel in front.
 */
using PrilaLio.Launcher.Core;
using PrilaLio.Launcher.Ui;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaLio.Launcher.Lives
{
    /// <summary>
    /// The "Lives" tab. WebView2 hosts a fixed, bundled page (no DevTools, no popups)
    /// served from a fixed https origin, which frames Twitch's player.
    /// </summary>
    internal sealed class LivesView : UserControl
    {
        /// <summary>
        /// The resource filter answers every request under this origin from memory, so this host
        /// name is only ever matched by IsPage.
        /// </summary>
        private const string Host = "lives.prilalio.local";
        private const string PageUrl = "https://" + Host + "/";
        private const string PageResource = "PrilaLio.Launcher.Resources.lives.html";
        private const string WebView2Download = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>
        /// Accepts only an exact {"page": N} object with one to four digits and optional
        /// whitespace, so N is at most 9999 before the range check in FromPage.
        /// </summary>
        private static readonly Regex PageMessage =
            new Regex(@"^\{\s*""page""\s*:\s*(\d{1,4})\s*\}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts only an exact {"back": true} object; any extra field makes the message fall
        /// through to the page pattern and be ignored.
        /// </summary>
        private static readonly Regex BackMessage =
            new Regex(@"^\{\s*""back""\s*:\s*true\s*\}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Zero-based index of the grid page being shown; SetLives clamps it and FromPage changes
        /// it.
        /// </summary>
        private int _page;
        private bool _minimized;
        /// <summary>
        /// Guards against a second Start when the window handle is recreated, so one view never
        /// creates two browsers through this path.
        /// </summary>
        private bool _started;
        private Browser _browser;
        private Panel _fallback;
        /// <summary>
        /// Counts browser-process exits; it also picks the fallback text, the crash message when
        /// nonzero and the install message otherwise.
        /// </summary>
        private int _crashes;
        /// <summary>
        /// Replaced wholesale by SetLives and read by the grid, the page-range check and the
        /// fallback list.
        /// </summary>
        private List<LiveItem> _lives = new List<LiveItem>();

        /// <summary>
        /// Raised either when the page answers an escape with a back message or directly when there
        /// is no ready page to ask.
        /// </summary>
        public event Action BackRequested;

        public LivesView()
        {
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.Normal;
        }

        /// <summary>
        /// Routes the Back button into the page, which answers with a back message
        /// when it is done. Without a live page the change happens from here.
        /// </summary>
        public void HandleEscape()
        {
            // The page gets the first chance to handle Back; only it decides when to reply with
            // the back message.
            if (_browser != null && _browser.Ready)
            {
                try
                {
                    _browser.Post("{\"escape\":true}");
                }
                catch (Exception ex)
                {
                    // If posting fails the page can never answer, so navigation back happens from
                    // here instead.
                    Note(ex);
                    RequestBack();
                }
            }
            else
            {
                RequestBack();
            }
        }

        private void RequestBack()
        {
            // Copying to a local keeps the null check and the call on the same delegate even if a
            // handler unsubscribes in between.
            var handler = BackRequested;
            if (handler != null)
            {
                handler();
            }
        }

        public void SetLives(IReadOnlyList<LiveItem> lives)
        {
            // ToList takes a separate list, so later changes to the caller's list do not alter
            // what the grid or fallback show.
            _lives = lives.ToList();
            int pages = LiveGrid.Pages(_lives.Count);
            // Keeps the current page in range: with _page 3 and only 2 pages it becomes 1, and
            // with 0 pages it becomes 0.
            if (_page >= pages)
            {
                _page = Math.Max(0, pages - 1);
            }
            // Does nothing before a browser exists; the grid is resent from PageReady once the
            // page loads.
            SendGrid();
            if (_fallback != null)
            {
                // Only rebuilds the list when the fallback is already showing; SetLives never
                // creates the panel.
                FillFallback();
            }
        }

        public void SetMinimized(bool minimized)
        {
            _minimized = minimized;
            // Resends the pause state immediately so playback stops or resumes as the window is
            // minimized or restored.
            SendPause();
        }

        /// <summary>
        /// Playback is paused while the window is minimized or this tab is hidden; either one alone
        /// is enough.
        /// </summary>
        private bool Paused { get { return _minimized || !Visible; } }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Visibility changes switch tabs, so the page is told to pause or resume here as well
            // as on minimize.
            SendPause();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_started) { return; }
            _started = true;
            // Queued rather than called so browser creation starts after handle creation has
            // finished and the message loop runs it.
            BeginInvoke(new Action(Start));
        }

        /// <summary>
        /// Async void: every failure must be caught here, and any failure shows the fallback with
        /// the install message while _crashes is still zero.
        /// </summary>
        private async void Start()
        {
            try
            {
                Browser created = await Browser.Create(this);
                // The control may be closed while creation is awaited; a browser built meanwhile
                // is disposed so its view is not left behind.
                if (IsDisposed)
                {
                    if (created != null) { created.Dispose(); }
                    return;
                }
                // A null result means the bundled page or the WebView2 environment could not be
                // had, which leads to the fallback.
                if (created == null)
                {
                    ShowFallback();
                    return;
                }
                _browser = created;
            }
            catch (Exception ex)
            {
                Note(ex);
                ShowFallback();
            }
        }

        /// <summary>
        /// Runs on the UI thread after a browser-process exit; the dead browser is detached and
        /// disposed before any restart is tried.
        /// </summary>
        private async void BrowserFailed()
        {
            try
            {
                if (IsDisposed) { return; }
                Browser failed = _browser;
                _browser = null;
                if (failed != null)
                {
                    try { failed.Dispose(); } catch (Exception ex) { Note(ex); }
                }
                _crashes++;
                // Only one restart is allowed: the first exit makes _crashes 1 and restarts, the
                // second makes it 2 and shows the crash message instead.
                if (_crashes > 1)
                {
                    ShowFallback();
                    return;
                }
                // Waits a short time before creating a new browser, then checks again in case the
                // control was closed during the wait.
                await Task.Delay(1500);
                if (IsDisposed) { return; }
                Start();
            }
            catch (Exception ex)
            {
                Note(ex);
                ShowFallback();
            }
        }

        // --- messages ----------------------------------------------------------
        [DataContract]
        private sealed class GridMessage
        {
            /// <summary>
            /// Order fixes the field order in the serialized JSON: page, pages, cols, rows,
            /// quality, lives.
            /// </summary>
            [DataMember(Name = "page", Order = 0)] public int Page { get; set; }
            [DataMember(Name = "pages", Order = 1)] public int Pages { get; set; }
            [DataMember(Name = "cols", Order = 2)] public int Cols { get; set; }
            [DataMember(Name = "rows", Order = 3)] public int Rows { get; set; }
            /// <summary>
            /// Defaults to "auto", but GridJson always overwrites it with the value
            /// LiveGrid.Quality gives for the visible count.
            /// </summary>
            [DataMember(Name = "quality", Order = 4)] public string Quality { get; set; } = "auto";
            [DataMember(Name = "lives", Order = 5)] public List<LiveItem> Lives { get; set; } = new List<LiveItem>();
        }

        /// <summary>
        /// Builds the message for the current page only: LiveGrid slices the list, and layout and
        /// quality are derived from how many items that page holds.
        /// </summary>
        private string GridJson()
        {
            IReadOnlyList<LiveItem> visible = LiveGrid.Slice(_lives, _page);
            var layout = LiveGrid.Layout(visible.Count);
            // Pages, Cols and Rows are floored at 1, so an empty list still sends one page with a
            // 1×1 layout.
            var message = new GridMessage
            {
                Page = _page,
                Pages = Math.Max(1, LiveGrid.Pages(_lives.Count)),
                Cols = Math.Max(1, layout.Item1),
                Rows = Math.Max(1, layout.Item2),
                Quality = LiveGrid.Quality(visible.Count),
                Lives = visible.ToList(),
            };
            var serializer = new DataContractJsonSerializer(typeof(GridMessage));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, message);
                // The serializer writes UTF-8 bytes, which are decoded back into the string that
                // PostWebMessageAsJson expects.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private void SendGrid()
        {
            // Posting is best effort: Browser.Post drops messages until the page is ready, and a
            // throw is only noted.
            if (_browser == null) { return; }
            try { _browser.Post(GridJson()); }
            catch (Exception ex) { Note(ex); }
        }

        private void SendPause()
        {
            if (_browser == null) { return; }
            // Sends a fixed literal rather than serialized data, so only these two messages are
            // ever produced.
            try { _browser.Post(Paused ? "{\"pause\":true}" : "{\"pause\":false}"); }
            catch (Exception ex) { Note(ex); }
        }

        /// <summary>
        /// Called once a page navigation completes, so the grid goes first and then the pause
        /// state, whatever happened while loading.
        /// </summary>
        private void PageReady()
        {
            SendGrid();
            SendPause();
        }

        /// <summary>
        /// WebMessageReceived hands us JSON exactly as the page sent it. It is
        /// validated here against the exact page range rather than accepted raw.
        /// </summary>
        private void FromPage(string json)
        {
            // Anything longer than 64 characters cannot be either allowed message and is dropped
            // before any regex runs.
            if (json == null || json.Length > 64) { return; }
            if (BackMessage.IsMatch(json)) { RequestBack(); return; }
            Match match = PageMessage.Match(json);
            if (!match.Success) { return; }
            int requested;
            if (!int.TryParse(match.Groups[1].Value, out requested)) { return; }
            // The requested page must be inside the current range; a request for the page already
            // shown is ignored to avoid resending the same grid.
            if (requested < 0 || requested >= LiveGrid.Pages(_lives.Count) || requested == _page) { return; }
            _page = requested;
            SendGrid();
        }

        // --- navigation policy --------------------------------------------------
        private static bool IsPage(Uri u)
        {
            return u.Scheme == Uri.UriSchemeHttps
                && string.Equals(u.Host, Host, StringComparison.OrdinalIgnoreCase)
                && u.IsDefaultPort;
        }

        private static bool IsTwitch(Uri u)
        {
            if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort) { return false; }
            string h = u.Host.ToLowerInvariant();
            // Accepts twitch.tv itself or a subdomain; the leading dot in the suffix keeps a host
            // such as nottwitch.tv from matching.
            return h == "twitch.tv" || h.EndsWith(".twitch.tv", StringComparison.Ordinal);
        }

        private static Uri ParseUri(string s)
        {
            Uri u;
            // Returns null for relative or malformed strings, and every caller treats null as not
            // allowed.
            return Uri.TryCreate(s, UriKind.Absolute, out u) ? u : null;
        }

        private static void OpenExternal(Uri u)
        {
            try
            {
                // UseShellExecute hands the https address to the system's default handler; any
                // failure is ignored and nothing opens.
                var info = new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true };
                using (Process.Start(info)) { }
            }
            catch (Exception) { }
        }

        private static byte[] ReadPage()
        {
            try
            {
                using (Stream stream = typeof(LivesView).Assembly.GetManifestResourceStream(PageResource))
                {
                    // A missing resource or a read error returns null, which makes Browser.Create
                    // return null and the view show the fallback.
                    if (stream == null) { return null; }
                    using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
                }
            }
            catch (Exception) { return null; }
        }

        internal static string LastError { get; private set; }

        // Remembered in LastError. Never on the page and never on screen.
        private static void Note(Exception ex)
        {
            // Only the type name and message of the latest error are kept; each call overwrites
            // the previous one.
            LastError = ex.GetType().Name + ": " + ex.Message;
        }

        // --- fallback panel -----------------------------------------------------
        private void ShowFallback()
        {
            if (IsDisposed) { return; }
            // The panel is created once and reused; later calls only refill it.
            if (_fallback == null)
            {
                _fallback = new Panel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    BackColor = Theme.Background,
                };
                Controls.Add(_fallback);
            }
            // Brought to the front so it covers a WebView2 that may still be in Controls.
            _fallback.BringToFront();
            FillFallback();
        }

        private void FillFallback()
        {
            Panel panel = _fallback;
            if (panel == null) { return; }
            panel.SuspendLayout();
            try
            {
                // Controls.Clear removes controls without disposing them, so the old ones are
                // collected first and disposed here.
                List<Control> old = panel.Controls.Cast<Control>().ToList();
                panel.Controls.Clear();
                foreach (Control control in old) { control.Dispose(); }

                // Layout: the message at y 16, the link 28 below, list rows starting 36 further at
                // y 80 and then every 34 pixels, so the second row sits at y 114.
                int y = 16;
                bool crashed = _crashes > 0;
                panel.Controls.Add(new Label
                {
                    Text = crashed
                        ? "As lives pararam. Feche e abra o launcher para tentar de novo."
                        : "Para ver as lives, instale o WebView2 da Microsoft.",
                    Font = Theme.Message,
                    ForeColor = Theme.Text,
                    AutoSize = true,
                    UseMnemonic = false,
                    Location = new Point(16, y),
                });
                y += 28;
                // The download link is shown only when WebView2 never started; after a crash only
                // the restart text appears.
                if (!crashed)
                {
                    var link = new LinkLabel
                    {
                        Text = "Baixar o WebView2 (site da Microsoft)",
                        Font = Theme.Normal,
                        LinkColor = Theme.Gold,
                        ActiveLinkColor = Theme.GoldLight,
                        VisitedLinkColor = Theme.Gold,
                        AutoSize = true,
                        UseMnemonic = false,
                        Location = new Point(16, y),
                    };
                    link.LinkClicked += (s, e) => OpenExternal(new Uri(WebView2Download));
                    panel.Controls.Add(link);
                }
                y += 36;

                foreach (LiveItem live in _lives)
                {
                    string login = live.Login;
                    // Items whose login fails LiveList.IsValidLogin get no row, since the login
                    // becomes part of the address the button opens.
                    if (!LiveList.IsValidLogin(login)) { continue; }
                    var button = new Button
                    {
                        Text = "Abrir na Twitch",
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Theme.Field,
                        ForeColor = Theme.Gold,
                        Font = Theme.Small,
                        UseMnemonic = false,
                        Size = new Size(120, 26),
                        Location = new Point(16, y),
                        Cursor = Cursors.Hand,
                    };
                    button.FlatAppearance.BorderColor = Theme.FieldBorder;
                    // The address is fixed to twitch.tv plus the checked login, and each lambda
                    // captures the login local to its own loop pass.
                    button.Click += (s, e) => OpenExternal(new Uri("https://www.twitch.tv/" + login));
                    panel.Controls.Add(button);

                    // For example "Name  ·  1 espectador", or "Name  ·  12 espectadores  ·  Title"
                    // when a title is present.
                    string caption = live.Name + "  ·  " + live.Viewers
                        + (live.Viewers == 1 ? " espectador" : " espectadores");
                    if (live.Title.Length > 0) { caption += "  ·  " + live.Title; }
                    // The caption starts at x 146, just right of the 120-pixel button at x 16, and
                    // its width leaves 170 pixels of margin with a 100-pixel minimum; the right
                    // anchor lets it stretch as the panel resizes.
                    panel.Controls.Add(new Label
                    {
                        Text = caption,
                        ForeColor = Theme.Text,
                        Font = Theme.Normal,
                        AutoSize = false,
                        AutoEllipsis = true,
                        UseMnemonic = false,
                        Location = new Point(146, y + 4),
                        Size = new Size(Math.Max(100, panel.ClientSize.Width - 170), 20),
                        Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    });
                    y += 34;
                }
            }
            finally
            {
                panel.ResumeLayout();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The field is cleared before disposal so nothing posts to a browser that is being
                // torn down.
                Browser browser = _browser;
                _browser = null;
                if (browser != null)
                {
                    try { browser.Dispose(); } catch (Exception ex) { Note(ex); }
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One WebView2 that only ever shows the bundled page.
        /// </summary>
        private sealed class Browser : IDisposable
        {
            // Defense in depth: only Twitch's player may be framed.
            private const string Csp = "Content-Security-Policy: default-src 'none'; "
                + "script-src 'unsafe-inline' https://player.twitch.tv; style-src 'unsafe-inline'; "
                + "frame-src https://player.twitch.tv; base-uri 'none'; form-action 'none'";

            /// <summary>
            /// The owner receives page-ready, message and crash callbacks, and its Controls hold
            /// the view while the browser lives.
            /// </summary>
            private readonly LivesView _owner;
            private readonly WebView2 _view;
            /// <summary>
            /// Bytes of the bundled page, served in full for every request for the page.
            /// </summary>
            private readonly byte[] _page;
            private bool _ready;
            /// <summary>
            /// Id of the navigation to the page that is in flight; only its completion can set
            /// _ready.
            /// </summary>
            private ulong? _pageNavigation;
            private bool _disposed;

            private Browser(LivesView owner, WebView2 view, byte[] page)
            {
                _owner = owner;
                _view = view;
                _page = page;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static async Task<Browser> Create(LivesView owner)
            {
                // Fails early with null before any environment or control is created if the page
                // resource cannot be read.
                byte[] page = ReadPage();
                if (page == null) { return null; }

                // A null environment, or an owner closed while it was awaited, makes creation give
                // up with null.
                CoreWebView2Environment environment = await WebView2Host.CreateEnvironmentAsync();
                if (environment == null || owner.IsDisposed) { return null; }

                var view = new WebView2
                {
                    Dock = DockStyle.Fill,
                    DefaultBackgroundColor = Theme.Background,
                };
                // Added to the owner before initialization, so every later failure path goes
                // through browser.Dispose, which also removes it.
                owner.Controls.Add(view);
                var browser = new Browser(owner, view, page);
                try
                {
                    await view.EnsureCoreWebView2Async(environment);
                    // Initialization is awaited, so the owner or view may be gone by now, or the
                    // core may be missing.
                    if (owner.IsDisposed || view.IsDisposed || view.CoreWebView2 == null)
                    {
                        browser.Dispose();
                        return null;
                    }
                    // Settings and handlers are in place before the first Navigate, so the first
                    // request is already answered by OnResource.
                    browser.Configure(view.CoreWebView2);
                    view.CoreWebView2.Navigate(PageUrl);
                    return browser;
                }
                catch (Exception ex)
                {
                    LivesView.Note(ex);
                    browser.Dispose();
                    return null;
                }
            }

            private void Configure(CoreWebView2 core)
            {
                CoreWebView2Settings settings = core.Settings;
                // DevTools, context menus, status bar, zoom and script dialogs are always switched
                // off; web messages are the only channel to the page.
                settings.AreDevToolsEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.AreDefaultScriptDialogsEnabled = false;
                settings.IsWebMessageEnabled = true;
                // Each of these is tried on its own so that one which throws is noted and the rest
                // still apply.
                Optional(() => settings.AreBrowserAcceleratorKeysEnabled = false);
                Optional(() => settings.IsPinchZoomEnabled = false);
                Optional(() => settings.IsSwipeNavigationEnabled = false);
                Optional(() => settings.IsGeneralAutofillEnabled = false);
                Optional(() => settings.IsPasswordAutosaveEnabled = false);

                // Only requests under the page origin reach OnResource; others, such as the Twitch
                // player, go through the normal network path.
                core.AddWebResourceRequestedFilter(PageUrl + "*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += OnResource;
                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.NewWindowRequested += OnNewWindow;
                core.WebMessageReceived += OnMessage;
                core.ProcessFailed += OnProcessFailed;
            }

            private static void Optional(Action set)
            {
                try { set(); } catch (Exception ex) { LivesView.Note(ex); }
            }

            /// <summary>
            /// False from the moment a page navigation starts until it completes successfully on
            /// the page origin.
            /// </summary>
            internal bool Ready { get { return _ready && !_disposed; } }

            internal void Post(string json)
            {
                // Messages sent before the page is ready are dropped rather than queued; PageReady
                // resends the current state.
                if (!_ready || _disposed || _view.CoreWebView2 == null) { return; }
                _view.CoreWebView2.PostWebMessageAsJson(json);
            }

            private void OnResource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                try
                {
                    CoreWebView2 core = _view.CoreWebView2;
                    if (core == null) { return; }
                    Uri u = LivesView.ParseUri(e.Request.Uri);
                    // Only "/" and "/index.html" on the page origin are served; every other
                    // request under the origin gets an empty 404.
                    if (u != null && LivesView.IsPage(u)
                        && (u.AbsolutePath == "/" || u.AbsolutePath == "/index.html"))
                    {
                        if (e.Request.Method == "GET")
                        {
                            // A new read-only stream over the shared bytes is made per response,
                            // with no-store so the page is never cached and the CSP header set on
                            // it.
                            e.Response = core.Environment.CreateWebResourceResponse(
                                new MemoryStream(_page, false), 200, "OK",
                                "Content-Type: text/html; charset=utf-8\r\n"
                                + "Cache-Control: no-store\r\n"
                                + Csp);
                        }
                        else
                        {
                            // Non-GET requests for the page path get a 404 instead of the page.
                            e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                        }
                        return;
                    }
                    e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                }
                catch (Exception ex)
                {
                    LivesView.Note(ex);
                }
            }

            private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                try
                {
                    Uri u = LivesView.ParseUri(e.Uri);
                    // Every top-level navigation away from the page origin is cancelled, so the
                    // view never leaves the bundled page.
                    if (u == null || !LivesView.IsPage(u))
                    {
                        e.Cancel = true;
                        // Twitch addresses are opened in the system browser only when the user
                        // started the navigation; script-driven ones are just cancelled.
                        if (u != null && LivesView.IsTwitch(u) && e.IsUserInitiated)
                        {
                            LivesView.OpenExternal(u);
                        }
                        return;
                    }
                    // A reload of the page clears readiness and records this navigation's id for
                    // the completion check.
                    _ready = false;
                    _pageNavigation = e.NavigationId;
                }
                catch (Exception ex)
                {
                    LivesView.Note(ex);
                    // If the checks themselves throw, the navigation is still cancelled where
                    // possible.
                    try { e.Cancel = true; } catch (Exception) { }
                }
            }

            private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                try
                {
                    // Completions for other navigations, such as cancelled ones, are ignored, so
                    // they cannot set or clear readiness.
                    if (_pageNavigation != e.NavigationId) { return; }
                    _pageNavigation = null;
                    CoreWebView2 core = _view.CoreWebView2;
                    Uri u = core == null ? null : LivesView.ParseUri(core.Source);
                    // Ready only if the navigation succeeded and the current source is still the
                    // page origin.
                    _ready = e.IsSuccess && u != null && LivesView.IsPage(u);
                    if (_ready) { _owner.PageReady(); }
                }
                catch (Exception ex)
                {
                    LivesView.Note(ex);
                }
            }

            private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                try
                {
                    // Every new-window request is marked handled, so no popup window is ever
                    // created.
                    e.Handled = true;
                    Uri u = LivesView.ParseUri(e.Uri);
                    // Popups to Twitch open in the system browser whether or not the user started
                    // them.
                    if (u != null && LivesView.IsTwitch(u)) { LivesView.OpenExternal(u); }
                }
                catch (Exception ex)
                {
                    LivesView.Note(ex);
                }
            }

            private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                try
                {
                    Uri u = LivesView.ParseUri(e.Source);
                    // Messages from any source other than the page origin, such as a framed
                    // player, are dropped before parsing.
                    if (u == null || !LivesView.IsPage(u)) { return; }
                    _owner.FromPage(e.WebMessageAsJson);
                }
                catch (Exception ex)
                {
                    LivesView.Note(ex);
                }
            }

            private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
            {
                try
                {
                    // The browser process exiting makes this whole instance unusable, so it is
                    // torn down and possibly rebuilt by the owner.
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    {
                        _ready = false;
                        // Queued on the owner's UI thread so disposal happens after this event
                        // handler has returned.
                        _owner.BeginInvoke(new Action(_owner.BrowserFailed));
                    }
                    else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                        || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    {
                        _ready = false;
                        // Renderer exit or hang keeps the same view and reloads the page; the grid
                        // and pause state are resent when it completes.
                        _view.CoreWebView2?.Navigate(PageUrl);
                    }
                }
                catch (Exception ex)
                {
                    LivesView.Note(ex);
                }
            }

            public void Dispose()
            {
                // Safe to call more than once; later calls return at once.
                if (_disposed) { return; }
                _disposed = true;
                _ready = false;
                try
                {
                    CoreWebView2 core = _view.CoreWebView2;
                    if (core != null)
                    {
                        core.WebResourceRequested -= OnResource;
                        core.NavigationStarting -= OnNavigationStarting;
                        core.NavigationCompleted -= OnNavigationCompleted;
                        core.NewWindowRequested -= OnNewWindow;
                        core.WebMessageReceived -= OnMessage;
                        core.ProcessFailed -= OnProcessFailed;
                    }
                }
                catch (Exception ex)
                {
                    LivesView.Note(ex);
                }
                // The view is removed only while the owner is alive and still holds it, then
                // disposed in every case.
                if (!_owner.IsDisposed && _owner.Controls.Contains(_view))
                {
                    _owner.Controls.Remove(_view);
                }
                _view.Dispose();
            }
        }
    }
}
