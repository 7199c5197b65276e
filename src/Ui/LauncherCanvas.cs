/*
 * Draws the whole launcher window as one hand-painted surface and turns mouse input into `Hit` ids
 * or link URLs for the host. Callers set state through properties such as `Status`, `Progress`,
 * `Server` and `SettingsOpen`. Each real change runs `Changed`, which rebuilds the list of `Spot`
 * rectangles and invalidates the control. `OnPaint` then draws over a cached background bitmap,
 * reading the same spots so drawn items and clickable areas line up. Mouse handlers hit-test those
 * spots, keep the hovered and pressed ones, and raise `Clicked` or `LinkClicked` on release.
 * Geometry is laid out for 960x552, and anything anchored right or bottom moves by the extra width
 * or height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PrilaLio.Launcher.Core;

namespace PrilaLio.Launcher.Ui
{
    // Uma única superfície desenhada à mão: imagem de fundo + caixas semitransparentes.
    // Tudo é pintado em GDI+ e o clique é descoberto por hit-testing sobre retângulos.
    internal sealed class LauncherCanvas : Control
    {
        /// <summary>
        /// Hides both combo boxes as child controls until the settings panel opens;
        /// `BuildPanelSpots` places them on every rebuild.
        /// </summary>
        public LauncherCanvas()
        {
            // Because of `Opaque`, no background is erased, so `OnPaint` must cover every pixel,
            // which the full-size cached bitmap does. Double buffering and `AllPaintingInWmPaint`
            // keep the layered drawing from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Background;
            _art = Theme.LoadBackground();

            // The tab indexes put resolution before language when focus moves by keyboard inside
            // the open panel.
            Resolution = new DarkComboBox { Visible = false, TabIndex = 0 };
            Language = new DarkComboBox { Visible = false, TabIndex = 1 };
            Controls.Add(Resolution);
            Controls.Add(Language);
        }

        /// <summary>
        /// Reference client size that every hard-coded coordinate is written for; `Dx` and `Dy`
        /// measure how far the real size departs from it.
        /// </summary>
        public const int W = 960;
        public const int H = 552;

        /// <summary>
        /// The settings panel keeps this width at any window size; only its height grows, by the
        /// height of the measured DEP warning.
        /// </summary>
        const int PanelW = 380;
        const int PanelBaseH = 380;
        /// <summary>
        /// Width kept for the red live dot, also reused as a spacing gap next to the news dates and
        /// the bytes text.
        /// </summary>
        const float LiveDot = 12f;
        /// <summary>
        /// Sending a non-client left-button-down with the caption hit code to the form makes
        /// Windows run its own window drag, as if the title bar had been grabbed.
        /// </summary>
        const int WmNcLButtonDown = 0xA1;
        const int HtCaption = 2;

        /// <summary>
        /// Ends the mouse capture the control took on mouse-down so the form can receive the drag
        /// message.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Background art drawn only on the main tab; it is owned and disposed by this control.
        /// </summary>
        readonly Image _art;
        /// <summary>
        /// Cached background of art, gradients and gold lines at the current size; null means it
        /// must be rebuilt on the next paint.
        /// </summary>
        Bitmap _static;
        /// <summary>
        /// Spot under the pointer, compared by reference to detect when the pointer enters a new
        /// area.
        /// </summary>
        Spot _hover;
        /// <summary>
        /// Spot that got a left mouse-down on a clickable area; it is cleared on mouse-up whatever
        /// happens.
        /// </summary>
        Spot _pressed;
        /// <summary>
        /// Last tooltip text set, so `SetToolTip` runs only when the text really changes.
        /// </summary>
        string _tipShown;
        /// <summary>
        /// Hit areas for the current state, rebuilt from scratch by `BuildSpots`; it is both the
        /// hit-test list and the source of positions for painting.
        /// </summary>
        readonly List<Spot> _spots = new List<Spot>();
        readonly ToolTip _tips = new ToolTip { InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 20000 };

        string _status = "";
        string _bytes = "";
        int _progress;
        /// <summary>
        /// Never null: `SetErrors` replaces null with an empty array, so painting and spot building
        /// can test `Length` directly.
        /// </summary>
        string[] _errorLines = new string[0];
        string _errorsTip;
        bool _retryVisible;
        bool _playEnabled;
        /// <summary>
        /// Starts true so the verify button is clickable until the host says otherwise.
        /// </summary>
        bool _verifyEnabled = true;
        /// <summary>
        /// While `Checking` the indicator reads "Verificando..." in muted colour; `Hidden` hides
        /// it entirely.
        /// </summary>
        ServerState _server = ServerState.Checking;
        LauncherSite _site;
        /// <summary>
        /// Stays false until `SetSite` is called, so an empty news box shows "Carregando..." rather
        /// than "Sem novidades".
        /// </summary>
        bool _siteLoaded;
        bool _settingsOpen;
        bool _windowMode;
        bool _sound;
        bool _dep;
        string _depWarning;
        string _folder = "";
        int? _clientVersion;
        int _liveCount;
        bool _livesActive;
        bool _maximized;

        public event Action<Hit> Clicked;
        public event Action<string> LinkClicked;

        public DarkComboBox Resolution { get; }
        public DarkComboBox Language { get; }

        /// <summary>
        /// String setters map null to an empty string, so width measurement and `Length` checks
        /// never meet null.
        /// </summary>
        public string Status { get => _status; set => Set(ref _status, value ?? ""); }
        public string BytesText { get => _bytes; set => Set(ref _bytes, value ?? ""); }
        /// <summary>
        /// Progress is in tenths of a percent, clamped to 0..1000; 1500 becomes 1000 and -3 becomes
        /// 0 before the equality check runs.
        /// </summary>
        public int Progress { get => _progress; set => Set(ref _progress, Math.Max(0, Math.Min(1000, value))); }
        public bool RetryVisible { get => _retryVisible; set => Set(ref _retryVisible, value); }
        public bool PlayEnabled { get => _playEnabled; set => Set(ref _playEnabled, value); }
        public bool VerifyEnabled { get => _verifyEnabled; set => Set(ref _verifyEnabled, value); }
        public bool WindowMode { get => _windowMode; set => Set(ref _windowMode, value); }
        public bool Sound { get => _sound; set => Set(ref _sound, value); }
        public bool Dep { get => _dep; set => Set(ref _dep, value); }
        public string DepWarning { get => _depWarning; set => Set(ref _depWarning, value); }
        public string Folder { get => _folder; set => Set(ref _folder, value ?? ""); }
        public int? ClientVersion { get => _clientVersion; set => Set(ref _clientVersion, value); }
        public ServerState Server { get => _server; set => Set(ref _server, value); }

        public bool SettingsOpen
        {
            get => _settingsOpen;
            set
            {
                // Returns early on no change, so focus is not moved and `SettingsOpenChanged` is
                // not raised twice.
                if (_settingsOpen == value) return;
                _settingsOpen = value;
                Resolution.Visible = value;
                Language.Visible = value;
                // Opening moves focus to the resolution box; closing gives focus back to the
                // canvas, which the `Selectable` style allows.
                if (value) Resolution.Focus(); else Focus();
                Changed();
                // Raised after the spots are rebuilt and the redraw is queued, so a handler
                // already sees the new panel layout.
                SettingsOpenChanged?.Invoke();
            }
        }

        public event Action SettingsOpenChanged;

        /// <summary>
        /// Negative counts become zero, so the lives link never shows a count below zero.
        /// </summary>
        public int LiveCount { get => _liveCount; set => Set(ref _liveCount, Math.Max(0, value)); }

        // Aba tela principal x lives. Trocar refaz a imagem estática (a arte só aparece na tela principal).
        public bool LivesActive
        {
            get => _livesActive;
            set
            {
                if (_livesActive == value) return;
                _livesActive = value;
                // The art is drawn only on the main tab, so the cached background must be rebuilt
                // when the tab flips.
                ResetStatic();
                Changed();
            }
        }

        public bool Maximized { get => _maximized; set => Set(ref _maximized, value); }

        /// <summary>
        /// Area between the top bar and the gold fade line, inset 20 px on each side. At 960x552 it
        /// is (20, 46, 920, 394), since top is 34+12 and bottom is 452-12. Width and height are
        /// clamped so a tiny window yields an empty rectangle, not a negative one.
        /// </summary>
        public Rectangle ContentRect { get { const int top = TopBar + 12; int bottom = 452 + Dy - 12; return new Rectangle(20, top, Math.Max(0, Width - 40), Math.Max(0, bottom - top)); } }

        /// <summary>
        /// Only the first two lines are drawn; the tip is shown as the tooltip of the non-clickable
        /// error area.
        /// </summary>
        public void SetErrors(string[] lines, string tip) { _errorLines = lines ?? new string[0]; _errorsTip = tip; Changed(); }

        public void SetSite(LauncherSite site)
        {
            _site = site;
            // Marks the site as loaded even when `site` is null, which switches the empty news
            // text from "Carregando..." to "Sem novidades".
            _siteLoaded = true;
            Changed();
        }

        // ----- estado -----

        void Set<T>(ref T field, T value)
        {
            // Uses the default comparer, so strings compare by value and equal assignments cause
            // no rebuild or repaint.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            Changed();
        }

        void Changed()
        {
            // Guards against state pushed in after disposal, when rebuilding spots would measure
            // text and invalidate a dead control.
            if (IsDisposed) return;
            BuildSpots();
            Invalidate();
        }

        void ResetStatic()
        {
            _static?.Dispose();
            _static = null;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // A new size moves every right- and bottom-anchored area, so the cache is dropped and
            // the spots are rebuilt.
            base.OnSizeChanged(e);
            ResetStatic();
            Changed();
        }

        protected override void Dispose(bool disposing)
        {
            // The combo boxes are not disposed here; they sit in `Controls` and are disposed by
            // the base `Control` along with the other child controls.
            if (disposing)
            {
                _tips.Dispose();
                _static?.Dispose();
                _art?.Dispose();
            }
            base.Dispose(disposing);
        }

        // ----- geometria -----

        const int TopBar = 34;

        /// <summary>
        /// Extra width beyond 960 and extra height beyond 552. At 1200x700 they are 240 and 148, so
        /// the play button moves to (952, 614).
        /// </summary>
        int Dx => Width - W;
        int Dy => Height - H;
        /// <summary>
        /// Anchored to the bottom-right corner through `Dx` and `Dy`.
        /// </summary>
        Rectangle PlayRect => new Rectangle(712 + Dx, 466 + Dy, 226, 68);
        /// <summary>
        /// Anchored bottom-left and stretches with extra width; at base size it spans x 22..680.
        /// </summary>
        Rectangle ProgressRect => new Rectangle(22, 506 + Dy, 658 + Dx, 12);

        // ----- spots / hit-testing -----

        static string SafeUrl(string url)
        {
            // Accepts only absolute http or https URLs, returned in normalized form. Anything
            // else, such as a relative path or an `ftp:` address, yields an empty string, which
            // callers treat as no link.
            Uri u;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return "";
            return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps ? u.AbsoluteUri : "";
        }

        List<LauncherNews> News()
        {
            // Shows at most the first five items, so the news box height is bounded.
            return _site != null ? _site.News.Take(5).ToList() : new List<LauncherNews>();
        }

        Rectangle NewsBox()
        {
            // Reserves at least one row so the empty or loading message has room. With five items
            // and 22 px rows the height is 36 + 110 + 8 = 154; with no items it is 36 + 26 + 8 =
            // 70.
            int rows = Math.Max(1, News().Count);
            return new Rectangle(20, 50, 340, 36 + rows * RowHeight() + 8);
        }

        /// <summary>
        /// More than three items switch to tighter 22 px rows, so five rows fit without the box
        /// growing too tall.
        /// </summary>
        int RowHeight() => News().Count > 3 ? 22 : 26;

        // Largura fixa do painel: o aviso de DEP faz o painel crescer em altura.
        Rectangle PanelRect()
        {
            // The panel is centred but never placed above y = 40, so it stays clear of the top
            // bar. At 552 high with no warning, y is (552 - 380) / 2 = 86 and x is (960 - 380) / 2
            // = 290.
            int height = PanelBaseH + WarningHeight();
            int y = Math.Max(40, (Height - height) / 2);
            return new Rectangle((Width - PanelW) / 2, y, PanelW, height);
        }

        int WarningHeight()
        {
            if (string.IsNullOrEmpty(_depWarning)) return 0;
            // Measures the warning wrapped at 320 px with the tiny font, rounds up and adds 4 px.
            // The same value pushes down every panel item below the DEP option, in both the spots
            // and the painting.
            using (var g = CreateMeasure()) return (int)Math.Ceiling(g.MeasureString(_depWarning, Theme.Tiny, 320).Height) + 4;
        }

        static Graphics CreateMeasure()
        {
            // A screen-based `Graphics` used only for measuring text, so measuring needs no handle
            // or paint event. Every caller disposes it.
            var g = Graphics.FromHwnd(IntPtr.Zero);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            return g;
        }

        void BuildSpots()
        {
            // The whole list is rebuilt on each state change, so stale areas from an earlier
            // layout cannot stay clickable.
            _spots.Clear();
            using (var g = CreateMeasure())
            {
                int rightEdge = Width;
                // Window buttons are laid out right to left in 35 px cells. At width 960 without
                // the lives tab, close is at 924, minimize at 889 and gear at 854.
                Add(Hit.Close, new Rectangle(rightEdge - 36, 1, 35, 32), true, null);
                if (_livesActive)
                {
                    // Maximize exists only on the lives tab; `rightEdge` then moves 35 px left so
                    // minimize and gear shift over to make room.
                    Add(Hit.Maximize, new Rectangle(rightEdge - 71, 1, 35, 32), true, _maximized ? "Restaurar" : "Maximizar");
                    rightEdge -= 35;
                }
                Add(Hit.Minimize, new Rectangle(rightEdge - 71, 1, 35, 32), true, null);
                Add(Hit.Gear, new Rectangle(rightEdge - 106, 1, 35, 32), true, "Configurações");
                // Text links start 12 px left of the gear and keep moving left. Each area is the
                // text width plus 8 px on both sides, and `x` moves by width + 26, which leaves a
                // 10 px gap to the next link.
                float x = rightEdge - 118;

                string discord = SafeUrl(_site?.Discord);
                if (discord.Length > 0)
                {
                    float w = Theme.Width(g, "Discord", Theme.Normal);
                    // The URL is put on the spot, so mouse-up raises `LinkClicked` for it instead
                    // of `Clicked`.
                    Add(Hit.Discord, new Rectangle((int)(x - w - 8), 6, (int)w + 16, 22), true, null).Url = discord;
                    x -= w + 26;
                }
                string site = SafeUrl(_site?.Site);
                if (site.Length > 0)
                {
                    float w = Theme.Width(g, "Site", Theme.Normal);
                    Add(Hit.Site, new Rectangle((int)(x - w - 8), 6, (int)w + 16, 22), true, null).Url = site;
                    x -= w + 26;
                }
                // The lives link shows when someone is live, or while the lives tab is open so
                // there is always a way back.
                if (_liveCount > 0 || _livesActive)
                {
                    float w = LivesWidth(g);
                    Add(Hit.Lives, new Rectangle((int)(x - w - 8), 6, (int)w + 16, 22), true,
                        _livesActive ? "Voltar à tela inicial (novidades)" : "Ver quem está ao vivo na Twitch");
                }

                // While settings are open, only the top bar and panel areas exist. News, retry and
                // play cannot be clicked under the dimmed overlay.
                if (_settingsOpen) { BuildPanelSpots(g); return; }

                // The lives tab has no news areas, which matches `OnPaint` skipping the news box
                // there.
                List<LauncherNews> news = _livesActive ? new List<LauncherNews>() : News();
                Rectangle nb = NewsBox();
                for (int i = 0; i < news.Count; i++)
                {
                    string link = SafeUrl(news[i].Url);
                    // A row is clickable only if its URL passes `SafeUrl`; the title becomes the
                    // tooltip. `Index` tells rows apart for hover and for matching press and
                    // release.
                    Spot spot = Add(Hit.News, new Rectangle(nb.X + 6, nb.Y + 36 + i * RowHeight(), nb.Width - 12, RowHeight()),
                                    link.Length > 0, news[i].Title);
                    spot.Url = link;
                    spot.Index = i;
                }

                if (_retryVisible)
                {
                    // The retry button sits right after the fitted status text and 14 px from it,
                    // so it follows the text as the status changes.
                    int w = (int)Theme.Width(g, "Tentar de novo", Theme.Small) + 22;
                    int x2 = 22 + (int)Theme.Width(g, FitStatus(g), Theme.Message) + 14;
                    Add(Hit.Retry, new Rectangle(x2, 481 + Dy, w, 22), true, null);
                }
                // Not clickable; it exists only to show the errors tooltip over both error lines,
                // which are 14 px each.
                if (_errorLines.Length != 0) Add(Hit.Errors, new Rectangle(22, 522 + Dy, ProgressRect.Width, 30), false, _errorsTip);
                // Always present, but clickable only when play is enabled, so a disabled play
                // button gives no hand cursor and no hover.
                Add(Hit.Play, PlayRect, _playEnabled, null);
            }
        }

        void BuildPanelSpots(Graphics g)
        {
            // Every offset here must match `PaintSettings`, which draws the same items at the same
            // panel-relative positions.
            Rectangle p = PanelRect();
            int shift = WarningHeight();
            Add(Hit.SettingsClose, new Rectangle(p.Right - 38, p.Y + 10, 28, 28), true, "Fechar");

            // The three checkbox rows are 28 px apart and sit above the DEP warning, so they do
            // not move with `shift`.
            Add(Hit.WindowMode, new Rectangle(p.X + 16, p.Y + 134, 200, 24), true, null);
            Add(Hit.Sound, new Rectangle(p.X + 16, p.Y + 162, 200, 24), true, null);
            Add(Hit.Dep, new Rectangle(p.X + 16, p.Y + 190, 240, 24), true, null);

            // Items below the DEP option move down by the warning height. When retry is visible
            // the verify button is halved: two 166 px buttons with an 8 px gap, from x + 20 and x
            // + 194.
            int y = p.Y + 250 + shift;
            if (_retryVisible)
            {
                Add(Hit.Verify, new Rectangle(p.X + 20, y, 166, 32), _verifyEnabled, null);
                Add(Hit.SettingsRetry, new Rectangle(p.X + 194, y, 166, 32), true, null);
            }
            else
                Add(Hit.Verify, new Rectangle(p.X + 20, y, 340, 32), _verifyEnabled, null);

            // Not clickable; the area only shows the full folder path as a tooltip, since the
            // drawn text may be shortened.
            Add(Hit.Folder, new Rectangle(p.X + 20, p.Y + 290 + shift, 340, 18), false, _folder);
            Add(Hit.SettingsOk, new Rectangle(p.Right - 130, p.Y + 334 + shift, 110, 30), true, null);
            // The whole panel is a non-clickable area; it is the largest one, so `SpotAt` returns
            // it only where no control lies inside.
            Add(Hit.Panel, p, false, null);

            // The combo boxes are positioned here, so they follow the panel whenever spots are
            // rebuilt, for example on resize or when the DEP warning changes.
            Resolution.SetBounds(p.X + 160, p.Y + 58, 200, Resolution.Height);
            Language.SetBounds(p.X + 160, p.Y + 94, 200, Language.Height);
        }

        string LivesText()
        {
            // The text changes with the tab, so `LivesWidth` and the painted label must both use
            // this method to stay the same width.
            return _livesActive ? "‹ VOLTAR" : "LIVES (" + _liveCount + ")";
        }

        float LivesWidth(Graphics g)
        {
            // Adds room for the red dot only on the main tab, which matches `PaintLivesLink`
            // moving the text right by `LiveDot` in that case.
            return Theme.Width(g, LivesText(), Theme.Normal) + (_livesActive ? 0 : LiveDot);
        }

        Spot Add(Hit id, Rectangle r, bool clickable, string tip)
        {
            // The spot is returned so callers can attach `Url` and `Index` after adding it.
            var s = new Spot { Id = id, Rect = r, Clickable = clickable, Tip = tip };
            _spots.Add(s);
            return s;
        }

        Spot SpotAt(Point pt)
        {
            // Overlapping areas are settled by smallest area, so a control inside the panel wins
            // over the panel itself. On equal areas the earlier spot wins, because the test is
            // strictly less-than.
            Spot best = null;
            foreach (Spot s in _spots)
            {
                if (!s.Rect.Contains(pt)) continue;
                // o menor retângulo ganha do que o engloba (linha de notícia sobre o painel, controle dentro do painel)
                if (best == null || s.Rect.Width * s.Rect.Height < best.Rect.Width * best.Rect.Height) best = s;
            }
            return best;
        }

        /// <summary>
        /// Non-clickable areas never count as hovered, so tooltip-only areas and disabled buttons
        /// get no hover look. `Index` defaults to 0, which is right for every spot except news
        /// rows.
        /// </summary>
        bool IsHover(Hit id, int index = 0) => _hover != null && _hover.Id == id && _hover.Index == index && _hover.Clickable;
        /// <summary>
        /// Looks pressed only while the pointer is still over the same spot instance; dragging off
        /// the button drops the pressed look.
        /// </summary>
        bool IsPressed(Hit id) => _pressed != null && _pressed.Id == id && ReferenceEquals(_hover, _pressed);

        // ----- entrada -----

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Builds the areas once a handle exists, so hover and clicks work even if no state
            // change has happened yet.
            BuildSpots();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Spot s = SpotAt(e.Location);
            // Only reacts when the area under the pointer changes, so moving inside one area does
            // not repaint or reset the tooltip.
            if (!ReferenceEquals(s, _hover))
            {
                _hover = s;
                Cursor = s != null && s.Clickable ? Cursors.Hand : Cursors.Default;
                string tip = s != null ? s.Tip : null;
                // News rows that can be clicked get a second line on their tooltip saying a click
                // opens the item.
                if (s != null && s.Id == Hit.News && s.Clickable) tip = s.Tip + Environment.NewLine + "Clique para abrir";
                // Setting the same tooltip again would restart its delay, so the text is compared
                // first.
                if (tip != _tipShown) { _tipShown = tip; _tips.SetToolTip(this, tip); }
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover != null) { _hover = null; Cursor = Cursors.Default; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button presses areas, drags the window or closes the panel.
            if (e.Button != MouseButtons.Left) return;
            Spot s = SpotAt(e.Location);
            // A clickable area only gets the pressed look here; the action waits for mouse-up, so
            // the user can cancel by moving off.
            if (s != null && s.Clickable) { _pressed = s; Invalidate(); return; }
            // Barra transparente: arrasta a janela (caption falso) ou maximiza em dois cliques.
            if (e.Y < TopBar)
            {
                // A double-click on empty top bar raises `Maximize` only on the lives tab, the
                // only tab that has a maximize button. Handler exceptions are dropped.
                if (e.Clicks >= 2 && _livesActive) { try { Clicked?.Invoke(Hit.Maximize); } catch (Exception) { } return; }
                // A maximized window is not dragged, so a press on the bar does nothing there.
                if (_maximized) return;  // maximizada não arrasta
                Form form = FindForm();
                // Releasing capture first lets the form take the simulated caption press and run
                // the normal move loop. Without user32 (outside Windows) the window just stays put.
                if (form != null)
                {
                    try { ReleaseCapture(); SendMessage(form.Handle, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero); }
                    catch (EntryPointNotFoundException) { }
                    catch (DllNotFoundException) { }
                }
                return;
            }
            // Clique fora do painel de configurações fecha.
            if (_settingsOpen && !PanelRect().Contains(e.Location)) SettingsOpen = false;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The pressed spot is cleared before any early return, so a release always ends the
            // pressed look.
            Spot pressed = _pressed;
            _pressed = null;
            if (pressed == null) return;
            Invalidate();
            Spot up = SpotAt(e.Location);
            // Release must land on an area with the same `Id` and `Index` as the press. Matching
            // by value rather than reference is needed because any state change during the press
            // rebuilds the list with new `Spot` objects.
            if (up == null || up.Id != pressed.Id || up.Index != pressed.Index) return;
            // A URL on the spot means a link, and `LinkClicked` gets it; otherwise the area's
            // `Hit` goes to `Clicked`. Exceptions thrown by the handlers are caught here and
            // dropped.
            try { if (up.Url != null && up.Url.Length > 0) LinkClicked?.Invoke(up.Url); else Clicked?.Invoke(up.Id); } catch (Exception) { }
        }

        // ----- pintura -----

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            try
            {
                // The cache is rebuilt when missing or when its size no longer matches the
                // control; the size is clamped to at least 1, as in `BuildStatic`.
                if (_static == null || _static.Width != Math.Max(1, Width) || _static.Height != Math.Max(1, Height))
                {
                    ResetStatic();
                    _static = BuildStatic();
                }
                // `SourceCopy` writes the cached pixels as they are, which replaces the whole
                // frame because nothing was erased first.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImageUnscaled(_static, 0, 0);
                // Switched back so every overlay drawn after this blends over the background.
                g.CompositingMode = CompositingMode.SourceOver;
                Theme.Smooth(g);
                PaintTopBar(g);
                // Drawing order sets stacking: the settings overlay comes after everything else,
                // so its dimming covers the news, status and play button.
                if (!_livesActive) PaintNews(g);
                PaintBottom(g);
                PaintPlay(g);
                if (_settingsOpen) PaintSettings(g);
                using (var pen = new Pen(Theme.Alpha(Theme.Gold, 190)))
                {
                    // The gold frame is drawn without smoothing so the 1 px border stays sharp on
                    // the outer pixels.
                    g.SmoothingMode = SmoothingMode.None;
                    g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                }
                // Mono copies its paint buffer to the screen without flushing it first, which
                // would leave the previous frame on screen until the next input.
                g.Flush();
            }
            catch (Exception) { }
        }

        // Imagem estática: arte, degradês do topo e da base, linhas douradas. Refeita só quando o tamanho
        // ou a aba muda.
        Bitmap BuildStatic()
        {
            // Clamped to 1 so a zero-sized control still gets a valid bitmap.
            int width = Math.Max(1, Width), height = Math.Max(1, Height);
            int off = Dy;
            // A premultiplied-alpha format, which GDI+ copies quickly onto the screen in
            // `OnPaint`.
            var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Theme.Background);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // The art is stretched over the full client area, so its aspect ratio follows the
                // window.
                if (_art != null && !_livesActive)
                    g.DrawImage(_art, new Rectangle(0, 0, width, height));

                // ----- topo -----
                using (var topGrad = new LinearGradientBrush(new Rectangle(0, 0, width, 46), Theme.Alpha(Theme.Background, 235), Theme.Alpha(Theme.Background, 0), 90f))
                {
                    // The blend holds the dark end longer: at the top-bar edge (34/46, about 0.74)
                    // the colour is only 18% of the way toward transparent, so alpha is about 235
                    // - 0.18 × 235 ≈ 193. It then fades to 0 by y = 46.
                    topGrad.Blend = new Blend { Positions = new float[] { 0f, TopBar / 46f, 1f }, Factors = new float[] { 0f, 0.18f, 1f } };
                    g.FillRectangle(topGrad, 0, 0, width, 46);
                }
                // A faint gold line exactly under the top bar, at y = 34.
                FadeLine(g, TopBar, 60, width);

                // ----- base -----
                using (var botGrad = new LinearGradientBrush(new Rectangle(0, 399 + off, width, 76), Theme.Alpha(Theme.Background, 0), Theme.Alpha(Theme.Background, 232), 90f))
                    g.FillRectangle(botGrad, 0, 400 + off, width, 75);
                // Below y = 475 + `Dy` the base is a solid dark fill, 77 px at base size, behind
                // the status, progress bar and error lines.
                using (var botSolid = new SolidBrush(Theme.Alpha(Theme.Background, 232)))
                    g.FillRectangle(botSolid, 0, 475 + off, width, height - 475 - off);
                // A gold line at 452 + `Dy` marks the top of the bottom area; `ContentRect` stops
                // 12 px above it.
                FadeLine(g, 452 + off, 90, width);
            }
            return bmp;
        }

        static void FadeLine(Graphics g, int y, int alpha, int width)
        {
            // The brush's two colours are replaced by `InterpolationColors`, so transparent is
            // only a starting value.
            using (var brush = new LinearGradientBrush(new Rectangle(0, y, width, 1), Color.Transparent, Color.Transparent, 0f))
            {
                // The line fades in over the first 20% of the width, holds full alpha up to 80%,
                // then fades out.
                brush.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Theme.Alpha(Theme.Gold, 0), Theme.Alpha(Theme.Gold, alpha), Theme.Alpha(Theme.Gold, alpha), Theme.Alpha(Theme.Gold, 0) },
                    Positions = new[] { 0f, 0.2f, 0.8f, 1f },
                };
                g.FillRectangle(brush, 0, y, width, 1);
            }
        }

        void PaintTopBar(Graphics g)
        {
            // "Launcher" is placed 7 px after the measured brand text, so the two read as one
            // title.
            Theme.Shadowed(g, "PrilaLio", Theme.Brand, Theme.Gold, 14, 9);
            float w = Theme.Width(g, "PrilaLio", Theme.Brand);
            Theme.Draw(g, "Launcher", Theme.Normal, Theme.Muted, 14 + w + 7, 11);

            // Links are drawn from their spots, so they appear only when `BuildSpots` added them,
            // that is, for a valid URL or when the lives link applies.
            foreach (Spot s in _spots)
            {
                if (s.Id == Hit.Lives) { PaintLivesLink(g, s); continue; }
                if (s.Id != Hit.Site && s.Id != Hit.Discord) continue;
                bool hover = IsHover(s.Id);
                string label = s.Id == Hit.Site ? "Site" : "Discord";
                Theme.Shadowed(g, label, Theme.Normal, hover ? Theme.GoldLight : Theme.Text, s.Rect.X + 8, 10);
                if (hover)
                    using (var line = new Pen(Theme.Alpha(Theme.GoldLight, 160)))
                        g.DrawLine(line, s.Rect.X + 8, 27.5f, s.Rect.Right - 8, 27.5f);
            }

            Spot gear = Find(Hit.Gear);
            if (gear != null)
            {
                // The gear also stays lit while the panel is open, to show what opened it.
                bool hover = IsHover(Hit.Gear) || _settingsOpen;
                float cx = gear.Rect.X + gear.Rect.Width / 2f, cy = gear.Rect.Y + gear.Rect.Height / 2f;
                if (hover) HoverBack(g, gear.Rect);
                // The gear gradient runs over a 20 px square around the centre and is lighter when
                // lit.
                using (GraphicsPath path = Theme.Gear(cx, cy, 9.5f, 7, 3.2f))
                using (LinearGradientBrush br = new LinearGradientBrush(new RectangleF(cx - 10, cy - 10, 20, 20),
                                               hover ? Theme.GoldLight : Theme.Gold, hover ? Theme.Gold : Theme.GoldDark, 90f))
                    g.FillPath(br, path);
            }

            // Botões da janela: minimizar, maximizar, fechar.
            Spot minimize = Find(Hit.Minimize);
            if (minimize != null)
            {
                if (IsHover(Hit.Minimize)) HoverBack(g, minimize.Rect);
                float cx = minimize.Rect.X + minimize.Rect.Width / 2f, cy = minimize.Rect.Y + minimize.Rect.Height / 2f;
                using (Pen p = new Pen(IsHover(Hit.Minimize) ? Theme.GoldLight : Theme.Text, 1.6f))
                    g.DrawLine(p, cx - 6, cy + 1, cx + 6, cy + 1);
            }
            Spot maximize = Find(Hit.Maximize);
            if (maximize != null)
            {
                // Maximize exists only on the lives tab, so `Find` returns null elsewhere and
                // nothing is drawn.
                bool hover = IsHover(Hit.Maximize); if (hover) HoverBack(g, maximize.Rect);
                float cx = maximize.Rect.X + maximize.Rect.Width / 2f, cy = maximize.Rect.Y + maximize.Rect.Height / 2f;
                using (Pen p = new Pen(hover ? Theme.GoldLight : Theme.Text, 1.4f))
                {
                    // The restore glyph is a square plus an L-shaped polyline drawn behind it,
                    // offset up and right.
                    if (_maximized)
                    {   // dois quadrados sobrepostos (restaurar)
                        g.DrawRectangle(p, cx - 5, cy - 3, 8, 8);
                        g.DrawLines(p, new PointF[] { new PointF(cx - 3, cy - 3), new PointF(cx - 3, cy - 5), new PointF(cx + 5, cy - 5), new PointF(cx + 5, cy + 3), new PointF(cx + 3, cy + 3) });
                    }
                    else g.DrawRectangle(p, cx - 5.5f, cy - 5, 11, 10);
                }
            }
            Spot close = Find(Hit.Close);
            if (close != null)
            {
                bool hover = IsHover(Hit.Close);
                if (hover)
                    using (SolidBrush back = new SolidBrush(Theme.Alpha(Theme.Red, 200)))
                    using (GraphicsPath path = Theme.Round(new RectangleF(close.Rect.X + 2, close.Rect.Y + 3, close.Rect.Width - 5, close.Rect.Height - 6), 4))
                        g.FillPath(back, path);
                // The cross centre is moved half a pixel left so the glyph lines up with the
                // rounded red hover back.
                float cx = close.Rect.X + close.Rect.Width / 2f - .5f, cy = close.Rect.Y + close.Rect.Height / 2f;
                using (Pen p = new Pen(hover ? Color.White : Theme.Text, 1.6f))
                { p.StartCap = p.EndCap = LineCap.Round; g.DrawLine(p, cx - 5, cy - 5, cx + 5, cy + 5); g.DrawLine(p, cx - 5, cy + 5, cx + 5, cy - 5); }
            }
        }

        // Link das lives: bolinha vermelha + LIVES (N), ou ‹ VOLTAR sublinhado.
        void PaintLivesLink(Graphics g, Spot s)
        {
            bool hover = IsHover(Hit.Lives);
            float x = s.Rect.X + 8;
            // The red dot and its glow are drawn only on the main tab; the back link is plain
            // text.
            if (!_livesActive)
            {
                using (GraphicsPath path = new GraphicsPath())
                { path.AddEllipse(x - 2, 10, LiveDot, LiveDot); using (PathGradientBrush b = new PathGradientBrush(path)) { b.CenterColor = Theme.Alpha(Theme.Red, 130); b.SurroundColors = new[] { Theme.Alpha(Theme.Red, 0) }; g.FillPath(b, path); } }
                using (SolidBrush dot = new SolidBrush(Theme.Red)) g.FillEllipse(dot, x + .5f, 12.5f, 7, 7);
                // Moving the text right by `LiveDot` matches the extra width `LivesWidth` gave
                // this spot.
                x += LiveDot;
            }
            Color fg = hover ? Theme.GoldLight : (_livesActive ? Theme.Gold : Theme.Text);
            Theme.Shadowed(g, LivesText(), Theme.Normal, fg, x, 10);
            // The underline stays on while the lives tab is active, showing which tab is open, and
            // gets lighter on hover.
            if (hover || _livesActive) using (Pen p = new Pen(Theme.Alpha(hover ? Theme.GoldLight : Theme.Gold, 160)))
                g.DrawLine(p, x, 27.5f, s.Rect.Right - 8, 27.5f);
        }

        // Fundo de hover dos botões da barra: dourado sutil com cantos arredondados.
        static void HoverBack(Graphics g, Rectangle r)
        {
            // Shrinks the cell by 2-3 px on each side so neighbouring hover backs do not touch.
            using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.Gold, 34)))
            using (GraphicsPath path = Theme.Round(new RectangleF(r.X + 2, r.Y + 3, r.Width - 5, r.Height - 6), 4))
                g.FillPath(b, path);
        }

        Spot Find(Hit id)
        {
            // Returns the first spot with that id; for news rows that is row 0, so rows are found
            // by `IsHover` with an index instead.
            foreach (Spot s in _spots) if (s.Id == id) return s;
            return null;
        }

        void PaintNews(Graphics g)
        {
            Rectangle box = NewsBox();
            // `PaintNews` and `BuildSpots` both size the box with `NewsBox` and place rows with
            // the same `36 + i * RowHeight()` formula. Changing one without the other would move
            // drawn rows away from their clickable areas.
            using (GraphicsPath path = Theme.Round(Theme.Inset(box), 7))
            {
                using (LinearGradientBrush back = new LinearGradientBrush(box, Theme.Alpha(Theme.Background, 205), Theme.Alpha(Theme.Background, 170), 90f))
                    g.FillPath(back, path);
                using (Pen border = new Pen(Theme.Alpha(Theme.Gold, 200)))
                    g.DrawPath(border, path);
            }

            Theme.Shadowed(g, "NOVIDADES", Theme.Title, Theme.Gold, box.X + 12, box.Y + 10);

            List<LauncherNews> news = News();
            if (news.Count == 0)
            {
                // Zero items means still loading until `SetSite` has run, and an empty list after
                // it.
                Theme.Draw(g, _siteLoaded ? "Sem novidades" : "Carregando...", Theme.Normal, Theme.Muted, box.X + 12, box.Y + 39);
                return;
            }
            for (int i = 0; i < news.Count; i++)
            {
                Rectangle row = new Rectangle(box.X + 6, box.Y + 36 + i * RowHeight(), box.Width - 12, RowHeight());
                bool hover = IsHover(Hit.News, i);
                if (hover)
                    using (SolidBrush glow = new SolidBrush(Theme.Alpha(Theme.Gold, 26)))
                    using (GraphicsPath path = Theme.Round(row, 3))
                        g.FillPath(glow, path);

                // The slash is quoted as a literal and the culture is invariant, so the date reads
                // like 07/03 whatever the date separator of the system. An item without a date
                // gets an empty label of zero width.
                string date = news[i].Date.HasValue ? news[i].Date.Value.ToString("dd'/'MM", CultureInfo.InvariantCulture) : "";
                float dw = Theme.Width(g, date, Theme.Small);
                Theme.Boxed(g, date, Theme.Small, Theme.Muted, new RectangleF(row.Right - 6 - dw - 2, row.Y, dw + 4, row.Height), StringAlignment.Far, StringTrimming.EllipsisCharacter);
                // The title loses the date width plus `LiveDot` as a gap and is cut with an
                // ellipsis if it does not fit.
                Theme.Boxed(g, news[i].Title, Theme.Normal, hover ? Theme.GoldLight : Theme.Text,
                            new RectangleF(row.X + 6, row.Y, row.Width - 12 - dw - LiveDot, row.Height), StringAlignment.Near, StringTrimming.EllipsisCharacter);
                // Separators go only between rows, never under the last one.
                if (i < news.Count - 1)
                    using (Pen line = new Pen(Theme.Alpha(Theme.Separator, 220)))
                        g.DrawLine(line, row.X + 6, row.Bottom - .5f, row.Right - 6, row.Bottom - .5f);
            }
        }

        // Corta o status com reticências para caber antes do botão de tentar de novo e dos bytes.
        string FitStatus(Graphics g)
        {
            // Width left for the status between x = 22 and the right end of the progress bar,
            // minus the retry button with its 14 px gap when shown, and minus the bytes text plus
            // a 12 px gap. At base size the bar ends at 680, so the limit starts at 658.
            float limit = ProgressRect.Right - 22 - (_retryVisible ? Theme.Width(g, "Tentar de novo", Theme.Small) + 22 + 14 : 0) - (_bytes.Length > 0 ? Theme.Width(g, _bytes, Theme.Small) + LiveDot : 0);
            string text = _status ?? "";
            // Text that fits is returned unchanged; otherwise characters are removed from the end
            // until the text plus "..." fits.
            if (Theme.Width(g, text, Theme.Message) <= limit) return text;
            while (text.Length > 0 && Theme.Width(g, text + "...", Theme.Message) > limit) text = text.Substring(0, text.Length - 1);
            // Trailing spaces are trimmed before the dots. If not even one character fits, the
            // result is just "...".
            return text.TrimEnd() + "...";
        }

        void PaintBottom(Graphics g)
        {
            int off = Dy;

            // States other than `Online` and `Offline`, such as `Checking`, share the muted dot
            // and the "Verificando..." label.
            if (_server != ServerState.Hidden)
            {
                Color dot = _server == ServerState.Online ? Theme.Green : _server == ServerState.Offline ? Theme.Red : Theme.Muted;
                string text = _server == ServerState.Online ? "Servidor online" : _server == ServerState.Offline ? "Servidor offline" : "Verificando...";
                using (GraphicsPath path = new GraphicsPath())
                {
                    // A 16 px glow ellipse centred at x 26, with the 9 px dot inside it and a
                    // small white highlight for a lit look.
                    path.AddEllipse(18, 462 + off, 16, 16);
                    using (PathGradientBrush glow = new PathGradientBrush(path) { CenterColor = Theme.Alpha(dot, 120), SurroundColors = new[] { Theme.Alpha(dot, 0) } })
                        g.FillPath(glow, path);
                }
                using (SolidBrush d = new SolidBrush(dot)) g.FillEllipse(d, 21.5f, 465.5f + off, 9, 9);
                using (SolidBrush shine = new SolidBrush(Color.FromArgb(90, 255, 255, 255))) g.FillEllipse(shine, 23.5f, 467 + off, 4, 3);
                Theme.Draw(g, text, Theme.Small, _server == ServerState.Checking ? Theme.Muted : Theme.Mix(dot, Color.White, .15f), 38, 462 + off);
            }

            // Uses the same fitting as `BuildSpots`, so the retry button placed after the text
            // lines up with what is drawn.
            Theme.Shadowed(g, FitStatus(g), Theme.Message, Theme.Text, 22, 482 + off);

            // The bytes text is right-aligned to the end of the progress bar, in the space
            // `FitStatus` kept free.
            if (_bytes.Length > 0)
            {
                float w = Theme.Width(g, _bytes, Theme.Small);
                Theme.Draw(g, _bytes, Theme.Small, Theme.Muted, ProgressRect.Right - w, 486 + off);
            }
            Spot retry = Find(Hit.Retry);
            if (retry != null) SmallButton(g, retry.Rect, "Tentar de novo", IsHover(Hit.Retry), IsPressed(Hit.Retry));

            // Barra.
            Rectangle bar = ProgressRect;
            // The empty track is always drawn; the fill goes on top only when progress is above
            // zero.
            using (GraphicsPath track = Theme.Round(Theme.Inset(bar), 6))
            {
                using (SolidBrush t = new SolidBrush(Color.FromArgb(230, 18, 24, 46))) g.FillPath(t, track);
                using (Pen border = new Pen(Theme.Alpha(Theme.FieldBorder, 200))) g.DrawPath(border, track);
            }
            if (_progress > 0)
            {
                // The fill width is the inner track width scaled by progress/1000, but never less
                // than the bar height so the rounded fill keeps its shape. At base size 500 gives
                // 656 × 0.5 = 328 px, and 10 gives 6.56, which is raised to 12.
                float width = Math.Max(bar.Height, (bar.Width - 2) * _progress / 1000f);
                RectangleF fill = new RectangleF(bar.X + 1, bar.Y + 1, width, bar.Height - 2);
                using (GraphicsPath path = Theme.Round(fill, 5))
                {
                    using (LinearGradientBrush grad = new LinearGradientBrush(new RectangleF(fill.X, fill.Y - 1, fill.Width, fill.Height + 2), Theme.Mix(Theme.Blue, Color.White, .25f), Theme.Mix(Theme.Blue, Color.Black, .25f), 90f))
                        g.FillPath(grad, path);
                    using (SolidBrush hi = new SolidBrush(Color.FromArgb(60, 255, 255, 255))) g.FillRectangle(hi, fill.X + 4, fill.Y + 1, Math.Max(0, fill.Width - 8), 1.5f);
                }
                // Brilho radial na ponta.
                float tip = fill.Right;
                using (GraphicsPath glow = new GraphicsPath())
                {
                    // A 20 px wide glow is centred on the fill's right end and reaches 6 px above
                    // and below the bar.
                    glow.AddEllipse(tip - 10, bar.Y - 6, 20, bar.Height + 12);
                    using (PathGradientBrush b = new PathGradientBrush(glow) { CenterColor = Theme.Alpha(Theme.Blue, 110), SurroundColors = new[] { Theme.Alpha(Theme.Blue, 0) } })
                        g.FillPath(b, glow);
                }
            }

            // Erro.
            Color red = Theme.Mix(Theme.Red, Color.White, .25f);
            // At most two error lines are drawn, 14 px apart, matching the 30 px error area built
            // in `BuildSpots`.
            for (int i = 0; i < _errorLines.Length && i < 2; i++)
                Theme.Boxed(g, _errorLines[i], Theme.Tiny, red, new RectangleF(22, 522 + off + i * 14, ProgressRect.Width, 14), StringAlignment.Near, StringTrimming.EllipsisCharacter);
        }

        // Botão pequeno: cantos de 4px e borda dourada.
        void SmallButton(Graphics g, Rectangle r, string text, bool hover, bool pressed)
        {
            using (GraphicsPath path = Theme.Round(Theme.Inset(r), 4))
            {
                // The fill is gold only on hover and gets more opaque when pressed; at rest it is
                // a dark opaque blue.
                using (SolidBrush fill = new SolidBrush(hover ? Theme.Alpha(Theme.Gold, pressed ? 70 : 45) : Color.FromArgb(200, 16, 22, 44)))
                    g.FillPath(fill, path);
                using (Pen pen = new Pen(hover ? Theme.GoldLight : Theme.Gold))
                    g.DrawPath(pen, path);
            }
            Theme.Boxed(g, text, Theme.Small, hover ? Theme.GoldLight : Theme.Gold, r);
        }

        void PaintPlay(Graphics g)
        {
            Rectangle r = PlayRect;
            // The play button lights only when enabled, with no panel open, and under the pointer;
            // pressed also needs the press to have started on it.
            bool hover = _playEnabled && !_settingsOpen && IsHover(Hit.Play);
            bool pressed = hover && IsPressed(Hit.Play);

            // glow
            if (hover)
                for (int i = 6; i >= 1; i--)
                    using (Pen glow = new Pen(Theme.Alpha(Theme.Gold, 10 + (6 - i) * 7), 2))
                    using (GraphicsPath path = Theme.Round(new RectangleF(r.X - i, r.Y - i, r.Width + 2 * i, r.Height + 2 * i), 8 + i))
                        g.DrawPath(glow, path);

            // Three colour sets: disabled is dull brown with greyed text, pressed inverts the
            // gradient, and normal has lighter hover colours.
            Color top, bottom, border, fg;
            if (!_playEnabled) { top = Color.FromArgb(74, 54, 26); bottom = Color.FromArgb(36, 25, 12); border = Theme.Alpha(Theme.GoldDark, 200); fg = Color.FromArgb(138, 120, 88); }
            else if (pressed) { top = Color.FromArgb(122, 78, 24); bottom = Color.FromArgb(168, 114, 40); border = Theme.GoldLight; fg = Color.FromArgb(255, 236, 184); }
            else { top = hover ? Color.FromArgb(208, 150, 60) : Color.FromArgb(184, 130, 48); bottom = hover ? Color.FromArgb(110, 66, 18) : Color.FromArgb(92, 54, 14); border = hover ? Theme.GoldLight : Theme.Gold; fg = hover ? Color.White : Color.FromArgb(255, 236, 184); }

            RectangleF gap = Theme.Inset(r);
            using (GraphicsPath path = Theme.Round(gap, 8))
            {
                using (LinearGradientBrush grad = new LinearGradientBrush(r, top, bottom, 90f)) g.FillPath(grad, path);
                if (_playEnabled)   // brilho da metade superior
                    using (GraphicsPath light = Theme.Round(new RectangleF(gap.X + 3, gap.Y + 3, gap.Width - 6, gap.Height / 2 - 3), 6))
                    using (LinearGradientBrush grad = new LinearGradientBrush(new RectangleF(gap.X, gap.Y + 2, gap.Width, gap.Height / 2),
                                                       Color.FromArgb(70, 255, 240, 200), Color.FromArgb(0, 255, 240, 200), 90f))
                        g.FillPath(grad, light);
                using (Pen pen = new Pen(border, 2)) g.DrawPath(pen, path);
            }
            using (GraphicsPath inner = Theme.Round(new RectangleF(gap.X + 3, gap.Y + 3, gap.Width - 6, gap.Height - 6), 6))
                using (Pen inset = new Pen(_playEnabled ? Color.FromArgb(90, 42, 24, 4) : Color.FromArgb(60, 0, 0, 0)))
                    g.DrawPath(inset, inner);

            float tw = Theme.Width(g, "JOGAR", Theme.Play);
            // The label is centred on the measured width and on an assumed 33 px text height;
            // pressed moves it 1 px right and down so the button looks pushed in.
            float tx = r.X + (r.Width - tw) / 2f + (pressed ? 1 : 0), ty = r.Y + (r.Height - 33) / 2f + (pressed ? 1 : 0);
            // The shadow is drawn typographically 1.5 px right and 2 px down, and fainter when
            // disabled.
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(_playEnabled ? 170 : 90, 26, 14, 2))) g.DrawString("JOGAR", Theme.Play, shadow, tx + 1.5f, ty + 2, StringFormat.GenericTypographic);
            Theme.Draw(g, "JOGAR", Theme.Play, fg, tx, ty);
        }

        // ----- configurações -----

        void PaintSettings(Graphics g)
        {
            // A translucent dark layer over the whole control pushes everything else back while
            // the panel is open.
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(150, 2, 4, 10))) g.FillRectangle(dim, 0, 0, Width, Height);
            Rectangle p = PanelRect();

            // Eight rings with alpha falling from 25 to 4, pushed 4 px down, give a soft shadow
            // mainly below the panel.
            for (int i = 1; i <= 8; i++)
                using (Pen shade = new Pen(Color.FromArgb(28 - i * 3, 0, 0, 0), 2))
                using (GraphicsPath path = Theme.Round(new RectangleF(p.X - i + 2, p.Y - i + 4, p.Width + 2 * i - 4, p.Height + 2 * i - 4), 10 + i))
                    g.DrawPath(shade, path);

            using (GraphicsPath path = Theme.Round(Theme.Inset(p, 1f), 9))
            {
                using (LinearGradientBrush fill = new LinearGradientBrush(p, Color.FromArgb(18, 25, 52), Theme.Background, 90f)) g.FillPath(fill, path);
                using (Pen border = new Pen(Theme.Gold, 2)) g.DrawPath(border, path);
            }
            using (GraphicsPath inner = Theme.Round(new RectangleF(p.X + 4.5f, p.Y + 4.5f, p.Width - 9, p.Height - 9), 6))
                using (Pen c = new Pen(Theme.Alpha(Theme.Gold, 40))) g.DrawPath(c, inner);

            Theme.Shadowed(g, "CONFIGURAÇÕES", Theme.PanelTitle, Theme.Gold, p.X + 20, p.Y + 16);
            // Divisor degradé ouro -> transparente.
            using (LinearGradientBrush div = new LinearGradientBrush(new Rectangle(p.X + 16, p.Y + 44, p.Width - 32, 1), Theme.Gold, Theme.Alpha(Theme.Gold, 30), 0f))
                g.FillRectangle(div, p.X + 16, p.Y + 44, p.Width - 32, 1);

            Spot close = Find(Hit.SettingsClose);
            if (close != null)
            {
                bool hover = IsHover(Hit.SettingsClose);
                if (hover) HoverBack(g, close.Rect);
                float cx = close.Rect.X + close.Rect.Width / 2f, cy = close.Rect.Y + close.Rect.Height / 2f;
                using (Pen pen = new Pen(hover ? Theme.GoldLight : Theme.Text, 1.6f))
                { pen.StartCap = pen.EndCap = LineCap.Round; g.DrawLine(pen, cx - 4.5f, cy - 4.5f, cx + 4.5f, cy + 4.5f); g.DrawLine(pen, cx - 4.5f, cy + 4.5f, cx + 4.5f, cy - 4.5f); }
            }

            Theme.Boxed(g, "Resolução", Theme.Normal, Theme.Text, new RectangleF(p.X + 20, p.Y + 58, 130, Resolution.Height), StringAlignment.Near, StringTrimming.EllipsisCharacter);
            Theme.Boxed(g, "Idioma", Theme.Normal, Theme.Text, new RectangleF(p.X + 20, p.Y + 94, 130, Language.Height), StringAlignment.Near, StringTrimming.EllipsisCharacter);

            Check(g, Hit.WindowMode, "Modo janela", _windowMode);
            Check(g, Hit.Sound, "Som e música", _sound);
            Check(g, Hit.Dep, "Adicionar o Main ao DEP", _dep);
            // The hint sits just under the DEP checkbox, and the optional warning is placed below
            // it at y + 233 with the measured height.
            Theme.Draw(g, "Use só se o jogo fechar sozinho ao abrir.", Theme.Tiny, Theme.Muted, p.X + 46, p.Y + 215);

            int shift = WarningHeight();
            // The wrapped warning uses the same 320 px width and tiny font as `WarningHeight`, so
            // it fits the space measured for it.
            if (shift > 0)
                using (SolidBrush b = new SolidBrush(Theme.Orange))
                    g.DrawString(_depWarning, Theme.Tiny, b, new RectangleF(p.X + 46, p.Y + 233, 320, shift));

            Spot verify = Find(Hit.Verify);
            // The verify label gets shorter when the button is halved to share the row with retry.
            if (verify != null) PanelButton(g, verify, _retryVisible ? "Verificar arquivos" : "Verificar todos os arquivos");
            Spot settingsRetry = Find(Hit.SettingsRetry);
            if (settingsRetry != null) PanelButton(g, settingsRetry, "Tentar de novo");

            // The folder uses path-style ellipsis, so a long path keeps its start and end; the
            // full path is in the tooltip.
            Theme.Boxed(g, "Pasta do jogo: " + _folder, Theme.Tiny, Theme.Muted, new RectangleF(p.X + 20, p.Y + 290 + shift, 340, 18), StringAlignment.Near, StringTrimming.EllipsisPath);
            // Without a known client version the label shows a dash.
            Theme.Draw(g, "Versão do cliente: " + (_clientVersion.HasValue ? _clientVersion.Value.ToString() : "—"), Theme.Tiny, Theme.Muted, p.X + 20, p.Y + 309 + shift);

            Spot ok = Find(Hit.SettingsOk);
            if (ok != null)
            {
                bool hover = IsHover(Hit.SettingsOk), pressed = IsPressed(Hit.SettingsOk);
                using (GraphicsPath path = Theme.Round(Theme.Inset(ok.Rect), 5))
                {
                    using (LinearGradientBrush fill = new LinearGradientBrush(ok.Rect,
                                                       pressed ? Color.FromArgb(110, 68, 18) : hover ? Color.FromArgb(200, 142, 54) : Color.FromArgb(168, 116, 40),
                                                       pressed ? Color.FromArgb(158, 106, 36) : Color.FromArgb(92, 54, 14), 90f)) g.FillPath(fill, path);
                    using (Pen pen = new Pen(hover ? Theme.GoldLight : Theme.Gold, 1.2f)) g.DrawPath(pen, path);
                }
                // This button is labelled "Fechar" but reports `SettingsOk`, unlike the cross in
                // the corner, which reports `SettingsClose`.
                Theme.Boxed(g, "Fechar", Theme.Button, hover ? Color.White : Color.FromArgb(255, 236, 184), ok.Rect);
            }
        }

        // Caixa de marcação: 16px, borda dourada.
        void Check(Graphics g, Hit id, string text, bool on)
        {
            Spot s = Find(id);
            if (s == null) return;
            bool hover = IsHover(id);
            // A 16 px box inset 4.5 px from the area's top-left corner, with the label 30 px in
            // from the area's left edge.
            RectangleF box = new RectangleF(s.Rect.X + 4.5f, s.Rect.Y + 4.5f, 16, 16);
            using (GraphicsPath path = Theme.Round(box, 3))
            {
                using (SolidBrush fill = new SolidBrush(on ? Color.FromArgb(42, 32, 16) : Theme.Field)) g.FillPath(fill, path);
                using (Pen pen = new Pen(hover ? Theme.GoldLight : Theme.Gold, 1.2f)) g.DrawPath(pen, path);
            }
            // The check mark is a three-point rounded polyline drawn only when the option is on.
            if (on)
                using (Pen p = new Pen(hover ? Theme.GoldLight : Theme.Gold, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[] { new PointF(box.X + 3.5f, box.Y + 8.5f), new PointF(box.X + 6.8f, box.Y + 11.8f), new PointF(box.X + 12.8f, box.Y + 4.5f) });
            Theme.Boxed(g, text, Theme.Normal, hover ? Theme.GoldLight : Theme.Text, new RectangleF(s.Rect.X + 30, s.Rect.Y, s.Rect.Width - 30, s.Rect.Height), StringAlignment.Near, StringTrimming.EllipsisCharacter);
        }

        void PanelButton(Graphics g, Spot s, string text)
        {
            // A spot made non-clickable, such as verify while `VerifyEnabled` is false, never
            // shows hover or pressed and is drawn in muted field colours.
            bool hover = s.Clickable && IsHover(s.Id), pressed = hover && IsPressed(s.Id);
            using (GraphicsPath path = Theme.Round(Theme.Inset(s.Rect), 5))
            {
                // The gradient runs from a state colour at the top to the field colour at the
                // bottom; pressed is darker than rest, hover lighter.
                Color top = !s.Clickable ? Theme.Field : pressed ? Color.FromArgb(16, 28, 58) : hover ? Color.FromArgb(30, 48, 94) : Color.FromArgb(22, 34, 70);
                using (LinearGradientBrush fill = new LinearGradientBrush(s.Rect, top, Theme.Field, 90f)) g.FillPath(fill, path);
                using (Pen pen = new Pen(!s.Clickable ? Theme.Alpha(Theme.FieldBorder, 120) : hover ? Theme.Blue : Theme.Mix(Theme.FieldBorder, Theme.Blue, .45f))) g.DrawPath(pen, path);
            }
            Theme.Boxed(g, text, Theme.Button, !s.Clickable ? Theme.Muted : hover ? Color.White : Theme.Text, s.Rect);
        }

        /// <summary>
        /// One hit area. `Url` is set only for links and news rows. `Index` is non-zero only for
        /// news rows after the first. `Tip` may be null, which means no tooltip.
        /// </summary>
        sealed class Spot
        {
            public Hit Id;
            public Rectangle Rect;
            public bool Clickable;
            public string Tip;
            public string Url;
            public int Index;
        }
    }
}
