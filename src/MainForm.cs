/*
 * Builds and runs the main window of a Windows Forms PC check tool: a left rail switches among six
 * pages (summary, results list, performance tests, remote support, tools, settings) above a shared
 * status bar. Scans, tests, remote setup and uploads run on background threads and report back
 * through BeginInvoke, where rows are appended to allRows and the list, and UpdateSummary rebuilds
 * the summary texts and overview cards. One busy flag, set by SetBusy together with a fresh
 * CancellationTokenSource, keeps these jobs from overlapping and disables each button registered
 * through AddButton. Static entry points reach the live window through the current field, so other
 * parts of the program can push scan rows, tray state or handoff changes into it. The window can
 * start hidden and, outside Windows PE, hides to a tray icon when closed instead of exiting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcCheck {
    /// <summary>
    /// The only main window; the constructor builds every page at once, and ShowPage merely toggles
    /// their visibility, so fields assigned by the Build methods exist from construction onward.
    /// </summary>
    internal class MainForm : Form {
        /// <summary>
        /// Results list in details view; each item's Tag holds its Row, which is how details,
        /// filtering and selection keeping find the data again.
        /// </summary>
        private ListView list;
        /// <summary>
        /// Status bar text, written by SetBusy, by Report from worker threads, and by several
        /// one-off actions such as saving a report.
        /// </summary>
        private readonly Label status;
        private readonly ProgressBar progress;
        /// <summary>
        /// Buttons created by AddButton, which SetBusy disables as a set while a job runs; the stop
        /// button is made with StyledButton directly so it is kept out of this list.
        /// </summary>
        private readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// Master copy of all result rows in arrival order; the list shows only the rows passing
        /// PassFilter, while summary counts, reports and uploads read this list in full.
        /// </summary>
        private readonly List<Row> allRows = new List<Row>();
        /// <summary>
        /// Maps each group name from Groups.Order to its ListViewGroup; MakeItem and
        /// RemoveGroupRows index it directly, so every row they handle must carry one of these
        /// names as its Group.
        /// </summary>
        private readonly Dictionary<string, ListViewGroup> groups = new Dictionary<string, ListViewGroup>();
        /// <summary>
        /// DPI factor relative to 96 DPI, read once in the constructor; at 144 DPI it is 1.5.
        /// </summary>
        private readonly float scale;
        /// <summary>
        /// Scales a design pixel size by the DPI factor and rounds: at scale 1.5, S(960) gives
        /// 1440, and S(7) gives 10.5, which Math.Round takes to the even value 10.
        /// </summary>
        private int S(int px) { return (int)Math.Round(px * scale); }
        /// <summary>
        /// True while a scan, test, remote setup or upload owns the window; the Run methods return
        /// early while it is set, and ShowScanRows refuses to replace rows then.
        /// </summary>
        private bool busy;
        private Button stopButton;
        /// <summary>
        /// Cancelled by the stop button; SetBusy(true) disposes and replaces it, so each job reads
        /// cts.Token right after SetBusy and checks that captured token, never the field.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
        private Label summaryLabel;
        private Label infoLabel;
        private RadioButton showAll;
        private RadioButton showProblems;
        /// <summary>
        /// Local time when the last scan ended or admin-requested rows arrived; null until then,
        /// which the summary and overview treat as no finished scan.
        /// </summary>
        private DateTime? lastScan;
        /// <summary>
        /// Whether that last scan was cut short by the stop button, shown as a stopped note next to
        /// its time.
        /// </summary>
        private bool lastScanStopped;
        /// <summary>
        /// Ticks every five seconds to refresh the server-connection text in the status bar.
        /// </summary>
        private System.Windows.Forms.Timer infoTimer;
        /// <summary>
        /// Shared palette; the states bad, warning and OK each have a text colour and a matching Bg
        /// background, used by Badge, MakeItem and the archive comparison.
        /// </summary>
        private static readonly Color CBg = Color.FromArgb(245, 247, 250);
        private static readonly Color CLine = Color.FromArgb(223, 229, 237);
        private static readonly Color CMuted = Color.FromArgb(89, 104, 123);
        private static readonly Color CText = Color.FromArgb(32, 43, 59);
        private static readonly Color CBlue = Color.FromArgb(36, 91, 214);
        private static readonly Color CSoft = Color.FromArgb(234, 240, 255);
        private static readonly Color CWarn = Color.FromArgb(146, 92, 6);
        private static readonly Color CWarnBg = Color.FromArgb(255, 246, 229);
        private static readonly Color CBad = Color.FromArgb(180, 35, 24);
        private static readonly Color CBadBg = Color.FromArgb(253, 236, 236);
        private static readonly Color CGreen = Color.FromArgb(35, 115, 79);
        private static readonly Color CGreenBg = Color.FromArgb(232, 245, 238);

        /// <summary>
        /// The six page panels, in the same order as navButtons, the titles in ShowPage and the
        /// Ctrl+1 to Ctrl+6 shortcuts.
        /// </summary>
        private Control[] pages;
        private Button[] navButtons;
        /// <summary>
        /// Stays -1 until the first ShowPage call; other code compares it with 1, 2, 3 and 5 to
        /// decide whether to refresh a page or jump to results.
        /// </summary>
        private int currentPage = -1;
        private Label pageTitle;
        private Label pageSub;
        private Button scanButton;
        /// <summary>
        /// Container on the summary page that RebuildOverview empties and refills on each
        /// UpdateSummary.
        /// </summary>
        private TableLayoutPanel overviewDyn;
        private Label remoteInstalled;
        private Label remoteServer;
        private Label remoteId;
        /// <summary>
        /// Generation counter for RefreshRemote; a background lookup applies its results only if no
        /// newer lookup has started in the meantime.
        /// </summary>
        private int remoteVersion;
        private Label setName;
        private Label setTray;
        private Label setLogon;
        private Label setKeep;
        private Label setUpdate;
        private Label setCond;
        private Label setRights;
        private Label setServer;
        private Label setEnv;
        private Button autoRunButton;
        /// <summary>
        /// False only under Windows PE, where closing the window exits instead of hiding to the
        /// tray.
        /// </summary>
        private static readonly bool closeToTray = !Checks.IsWindowsPE;
        /// <summary>
        /// Kept from the constructor argument; the gate that actually hides the window is
        /// allowShow.
        /// </summary>
        private readonly bool startHidden;
        /// <summary>
        /// Read by SetVisibleCore; while false, any request to show the form is turned into a hide,
        /// and only ShowFromTray sets it back to true.
        /// </summary>
        private bool allowShow;
        /// <summary>
        /// Set by ExitApp after confirmation, so OnFormClosing lets the close through instead of
        /// hiding or asking a second time.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Makes the automatic start-up scan in the Shown handler run at most once; ShowScanRows
        /// also sets it when rows arrive first.
        /// </summary>
        private bool scanned;
        private NotifyIcon tray;
        private ToolStripMenuItem miTray;
        private ToolStripMenuItem miKeep;
        /// <summary>
        /// The most recently constructed window, used by the static entry points that are called
        /// without a reference to the form.
        /// </summary>
        private static MainForm current;
        /// <summary>
        /// Mirrors busy for code outside this class; volatile because those readers can run on
        /// other threads.
        /// </summary>
        internal static volatile bool Testing;

        private ListView startupList;
        private Label startupNote;
        private Label testToolNote;
        /// <summary>
        /// Optional second label that receives a copy of each testToolNote text change, so a card
        /// on another page can show the same download progress.
        /// </summary>
        private Label testToolMirror;
        /// <summary>
        /// testToolBusy allows one tool download at a time, testToolCancel is the flag the download
        /// worker polls to stop, and testToolCurrent names the tool in the stop prompt.
        /// </summary>
        private bool testToolBusy;
        private volatile bool testToolCancel;
        private string testToolCurrent;

        /// <summary>
        /// Parameterless form starts visible.
        /// </summary>
        public MainForm() : this(false) { }

        public MainForm(bool hidden) {
            // Remembered for reference; showing itself is controlled by allowShow below.
            startHidden = hidden;
            // 숨김으로 시작하면 창을 바로 띄우지 않는다.
            allowShow = !hidden;
            // Later static calls reach this instance through current.
            current = this;
            // The version text also appears in the rail label and the tray tooltip. Keep all of
            // them equal to Updater.Current.
            Text = "PC 점검 도구  v1.0.68" + (Checks.IsAdmin ? " (관리자)" : "");
            Font = new Font("맑은 고딕", 9.5f);
            // scale must be known before the first S() call on the next line; it comes from the
            // horizontal DPI of a graphics object for this form.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;
            ClientSize = new Size(S(960), S(660));
            MinimumSize = new Size(S(720), S(480));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // Icon taken from the executable; any failure leaves the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            // Started before the window content is built.
            Agent.Start();

            BackColor = CBg;
            ForeColor = CText;

            // 사이드바와 본문(상태 표시줄 포함 전체)이 붙도록 폼 바닥까지 꽉 채운다.
            scanButton = AddButton(null, "기본 점검", RunScan, true);
            // The scan button created just above is registered in buttons and so disabled during
            // each job; this stop button is not, and SetBusy enables it on its own.
            stopButton = StyledButton("■ 중지", false);
            stopButton.Enabled = false;
            // Stopping only requests cancellation and greys the button; the worker notices at its
            // next token check and ends through SetBusy(false), which replaces the status text.
            stopButton.Click += (s, e) => { cts.Cancel(); stopButton.Enabled = false; status.Text = "중지하는 중..."; };
            // Holds the scan and stop buttons at the right end of the page header.
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = new Padding(0), BackColor = CBg };
            actions.Controls.Add(scanButton);
            actions.Controls.Add(stopButton);

            pageTitle = new Label { AutoSize = true,
                Font = new Font(Font.FontFamily, 15f, FontStyle.Bold),
                Margin = new Padding(0), ForeColor = CText };
            pageSub = new Label { AutoSize = true, ForeColor = CMuted, Margin = new Padding(S(2), S(2), 0, 0) };
            FlowLayoutPanel titleBlock = new FlowLayoutPanel { AutoSize = true,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = new Padding(0), BackColor = CBg };
            titleBlock.Controls.Add(pageTitle);
            titleBlock.Controls.Add(pageSub);
            // 페이지 제목 줄: 왼쪽 제목, 오른쪽 점검/중지 버튼
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                ColumnCount = 2, RowCount = 1, Padding = new Padding(S(20), S(14), S(16), S(8)),
                BackColor = CBg };
            // The title column takes all spare width and the action buttons keep their natural
            // size on the right.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.Controls.Add(titleBlock, 0, 0);
            header.Controls.Add(actions, 1, 0);

            // Every page is built now, in nav order; the Build methods also assign the fields
            // (list, summaryLabel, startupList, set labels and so on) that the refresh methods use
            // later.
            pages = new Control[6];
            pages[0] = BuildOverviewPage();
            pages[1] = BuildResultsPage();
            pages[2] = BuildTestsPage();
            pages[3] = BuildRemotePage();
            pages[4] = BuildToolsPage();
            pages[5] = BuildSettingsPage();
            Panel holder = new Panel { Dock = DockStyle.Fill, BackColor = CBg };
            // All pages fill the same holder; only the one chosen by ShowPage is visible.
            foreach (Control p in pages) { p.Visible = false; holder.Controls.Add(p); }

            // 사이드바(고정 폭) + 본문
            Panel rail = new Panel { Dock = DockStyle.Left, Width = S(156), BackColor = Color.White };
            // Draws a one-pixel divider along the rail's right edge.
            rail.Paint += (s, e) => { using (Pen pen = new Pen(CLine)) e.Graphics.DrawLine(pen, rail.Width - 1, 0, rail.Width - 1, rail.Height); };
            FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(S(8), S(12), S(8), S(8)), BackColor = Color.White };
            Label brand = new Label { Text = "PC 점검 도구", AutoSize = true,
                Font = new Font(Font, FontStyle.Bold), ForeColor = CBlue,
                Margin = new Padding(S(8), 0, 0, S(12)) };
            nav.Controls.Add(brand);
            string[] navTexts = { "점검 요약", "점검 결과", "성능 테스트", "원격 지원", "도구", "설정" };
            navButtons = new Button[navTexts.Length];
            // One flat button per page; the accessible name carries its Ctrl shortcut, and the
            // click passes the page index.
            for (int i = 0; i < navTexts.Length; i++) {
                // idx copies the loop variable so each click handler keeps its own page number.
                int idx = i;
                Button b = new Button { Text = navTexts[i], FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft, UseVisualStyleBackColor = false,
                    Width = S(138), Height = S(36),
                    Margin = new Padding(0, 0, 0, S(4)),
                    Padding = new Padding(S(8), 0, 0, 0), Cursor = Cursors.Hand };
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = CSoft;
                // 스크린리더가 읽는 이름(AccessibleName)에 단축키를 넣는다.
                b.AccessibleName = navTexts[i] + " 화면 (Ctrl+" + (i + 1) + ")";
                b.Click += (s, e) => ShowPage(idx);
                navButtons[i] = b;
                nav.Controls.Add(b);
            }
            // Docked to the bottom of the rail, under the nav buttons, showing version and
            // privilege level.
            Label version = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = S(48),
                ForeColor = CMuted, Padding = new Padding(S(14), 0, S(6), S(8)),
                TextAlign = ContentAlignment.BottomLeft,
                Text = "PCC v1.0.68\n" + (Checks.IsAdmin ? "관리자 권한으로 실행 중" : "일반 권한으로 실행 중") };
            rail.Controls.Add(nav);
            rail.Controls.Add(version);

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = S(34),
                Padding = new Padding(S(10), S(7), S(10), S(7)), BackColor = Color.White };
            bottom.Paint += (s, e) => { using (Pen pen = new Pen(CLine)) e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0); };
            // Inside the bottom bar the progress bar and info label dock right, and the status
            // label fills what they leave.
            progress = new ProgressBar { Dock = DockStyle.Right, Width = S(160) };
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            infoLabel = new Label { Dock = DockStyle.Right, AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight, ForeColor = CMuted,
                Padding = new Padding(S(10), S(3), 0, 0) };
            bottom.Controls.Add(status);
            bottom.Controls.Add(progress);
            bottom.Controls.Add(infoLabel);

            // 본문·머리글·사이드바·상태 표시줄 순으로 붙인다(도킹 순서).
            Controls.Add(holder);
            // Docking is resolved from the last-added control back, so the bottom bar takes the
            // full width first, the rail the left side above it, the header the top of what
            // remains, and holder, added just before, fills the rest.
            Controls.Add(header);
            Controls.Add(rail);
            Controls.Add(bottom);
            // ShowPage(0) makes the overview visible; UpdateSummary then builds its first cards
            // from the still-empty allRows, which shows the not-scanned card.
            ShowPage(0);
            UpdateSummary();
            UpdateInfo();

            // Refreshes the server connection text every 5000 ms on the UI thread.
            infoTimer = new System.Windows.Forms.Timer();
            infoTimer.Interval = 5000;
            infoTimer.Tick += (s, e) => UpdateInfo();
            infoTimer.Start();

            // 창이 올라온 다음에 처리해야 기다리는 동안에도 그려진다.
            Shown += (s, e) => { FitColumns(); if (!scanned) { scanned = true; if (Diskless.On) { status.Text = "디스크리스 PC(" + Diskless.Why + ") — 시작 점검을 건너뛰었습니다. 「기본 점검」을 누르거나 관리자가 점검을 요청하면 점검합니다."; } else RunScan(); } };
            // The tray is set up last, after the Shown handler is attached.
            SetupTray();

            // Removing before adding keeps at most one subscription on this static event even if
            // another window is constructed; the handler reads current, not this.
            Uploader.NameChanged -= NameChangedHandler;
            Uploader.NameChanged += NameChangedHandler;
            // The callback can arrive on another thread, so it marshals ShowFromTray onto the UI
            // thread; exceptions from a missing or disposed handle are swallowed.
            AutoRun.ListenShow(() => { try { BeginInvoke(new Action(ShowFromTray)); } catch { } });
        }

        /// <summary>
        /// While showing is not allowed, each request to become visible is forced to hidden, but
        /// the handle is still created so BeginInvoke and Invoke from other threads work on a
        /// window that was never shown.
        /// </summary>
        protected override void SetVisibleCore(bool value) {
            if (!allowShow) {
                value = false;
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        // ---------- 트레이 ----------

        private void SetupTray() {
            // Tray menu actions reuse the same methods as the settings page; the name item
            // refreshes the settings labels only if that page is open.
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("열기", null, (s, e) => ShowFromTray());
            menu.Items.Add("PC 이름 지정...", null, (s, e) => { ShowNameDialog(); if (currentPage == 5) RefreshSettings(); });
            menu.Items.Add(new ToolStripSeparator());
            // Each toggle flips one setting and passes the other's current value unchanged to
            // ToggleAutoRun.
            miTray = new ToolStripMenuItem("로그온하면 트레이로 시작", null, (s, e) => ToggleAutoRun(!AutoRun.Tray, AutoRun.KeepAlive));
            miKeep = new ToolStripMenuItem("자동 재실행 (꺼지면 1분 안에 다시 실행)", null, (s, e) => ToggleAutoRun(AutoRun.Tray, !AutoRun.KeepAlive));
            menu.Items.Add(miTray);
            menu.Items.Add(miKeep);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("종료", null, (s, e) => ExitApp());
            // Check marks are reread from AutoRun each time the menu opens, since the settings can
            // change from the dialog or from outside.
            menu.Opening += (s, e) => { miTray.Checked = AutoRun.Tray; miKeep.Checked = AutoRun.KeepAlive; };

            // Tooltip text repeats the version shown in the title and rail.
            tray = new NotifyIcon();
            tray.Text = "PC 점검 도구 v1.0.68";
            try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { tray.Icon = SystemIcons.Application; }
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => ShowFromTray();

            // 숨겼다가 다시 보여도 아이콘이 사라지지 않도록 창 상태를 따라간다.
            VisibleChanged += (s, e) => UpdateTray();
            // Sets the first icon visibility; VisibleChanged keeps it in step afterwards.
            UpdateTray();
        }

        /// <summary>
        /// Works before the tray exists and after exit has disposed it, by returning early.
        /// </summary>
        private void UpdateTray() {
            // The icon is visible when closing hides to tray, when auto-run is wanted, or whenever
            // the window is hidden; so under PE with auto-run off it shows only while the window
            // is hidden.
            if (tray == null) return;
            // 닫기로 숨겨진 창이라도 트레이 메뉴가 유일한 창 불러오기 수단이면 아이콘을 숨기지 않는다.
            tray.Visible = closeToTray || AutoRun.Wanted() || !Visible;
        }

        /// <summary>
        /// Runs synchronously on the UI thread through Invoke. Standby hides the tray icon and
        /// releases the instance; the other case takes the instance back, passing 5000, and
        /// restores the icon by UpdateTray's rule.
        /// </summary>
        internal static void ForHandoff(bool standby) {
            MainForm f = current;
            if (f == null || f.IsDisposed) return;
            f.Invoke((Action)(() => {
                if (standby) {
                    if (f.tray != null) f.tray.Visible = false;
                    AutoRun.ReleaseInstance();
                } else {
                    AutoRun.TakeInstance(5000);
                    f.UpdateTray();
                }
            }));
        }

        // 종료 과정에서 이 창의 트레이 아이콘을 먼저 치운다.
        internal static void HideTrayForExit() {
            // Queues the tray cleanup on the UI thread and waits for it at most three seconds.
            MainForm f = current;
            if (f == null || f.IsDisposed) return;
            IAsyncResult r = f.BeginInvoke((Action)(() => {
                if (f.tray != null) { f.tray.Visible = false; f.tray.Dispose(); f.tray = null; }
            }));
            // WaitOne returns false after 3000 ms without throwing, so the caller continues
            // whether or not the icon was removed.
            r.AsyncWaitHandle.WaitOne(3000);
        }

        /// <summary>
        /// Copies Visible into a volatile static so other threads can read it without touching the
        /// control.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) {
            VisibleNow = Visible;
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// Written only by OnVisibleChanged.
        /// </summary>
        internal static volatile bool VisibleNow;

        // 관리자 요청으로 점검한 결과를 이 창에 채운다(두 화면이 같아짐).
        // 창에서 점검을 돌리는 중이면 두 결과가 뒤섞이지 않도록 적용하지 않는다.
        public static void ShowScanRows(List<Row> rows) {
            // Runs later on the UI thread. It removes every group owned by a scan step, so rows in
            // other groups stay, then appends the new rows and records the scan as finished and
            // not stopped.
            MainForm f = current;
            if (f == null) return;
            try { f.BeginInvoke((Action)(() => {
                // Checked on the UI thread because busy can change between the call and the queued
                // delegate running.
                if (f.busy) return;
                foreach (Step g in Checks.Steps) f.RemoveGroupRows(g.Group);
                f.AddRows(rows);
                f.scanned = true;
                f.lastScan = DateTime.Now;
                f.lastScanStopped = false;
                // Status shows the request source followed by the report summary of all rows, not
                // only the new ones.
                f.status.Text = "관리자 요청으로 점검함 — " + PcCheck.Report.Summary(f.allRows);
                f.UpdateSummary();
            })); } catch { }
        }

        // 자동실행 설정이 바뀌면 트레이·상태 표시줄·설정 화면도 바로 따라간다.
        public static void AutoRunChanged() {
            // Static so the auto-run code can notify without a form reference; quietly does
            // nothing before a window exists.
            MainForm f = current;
            if (f == null) return;
            // The settings labels are refreshed only while that page is open; ShowPage rereads
            // them on the next visit otherwise.
            try { f.BeginInvoke((Action)(() => { f.UpdateTray(); f.UpdateInfo(); if (f.currentPage == 5) f.RefreshSettings(); })); } catch { }
        }

        private static void NameChangedHandler() {
            MainForm f = current;
            // Ignores notifications before the handle exists, since BeginInvoke would throw then.
            if (f == null || !f.IsHandleCreated) return;
            try { f.BeginInvoke((Action)(() => { if (f.currentPage == 5) f.RefreshSettings(); })); } catch { }
        }

        private void ShowFromTray() {
            // allowShow has to be set before Show, otherwise SetVisibleCore would turn the Show
            // back into a hide.
            allowShow = true;
            Show();
            // Restores a minimised window so Activate actually brings it into view.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            UpdateTray();
        }

        private void ToggleAutoRun(bool trayOn, bool keepOn) {
            // Applies the pair of settings and refreshes the icon before reporting, so a balloon
            // can use the icon in its new state.
            string msg = AutoRun.Set(trayOn, keepOn);
            UpdateTray();
            // A result starting with the failure word gets a warning box; success shows only a
            // three-second balloon, and only while the tray icon is visible.
            if (msg.StartsWith("실패")) MessageBox.Show(this, msg, "자동 실행 설정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (tray != null && tray.Visible) tray.ShowBalloonTip(3000, "자동 실행 설정", msg, ToolTipIcon.Info);
        }

        /// <summary>
        /// Chooses the displayed name in priority order: no server config, then a pending name not
        /// yet saved (an empty pending name means clearing), then an unknown server value, then the
        /// saved name or the empty placeholder.
        /// </summary>
        private static string NameText() {
            // Without server configuration no name can be stored, so this wins over any other
            // state.
            if (!Uploader.Configured) return "서버 설정 없음 — 이름을 저장할 수 없습니다";
            string srv = Uploader.ServerName;
            string pend = Uploader.PendingName;
            if (pend != null)
                return (pend == "" ? "(이름 지우기)" : pend) + (Uploader.NameUnsupported ? " — 서버가 아직 이름 저장을 지원하지 않음" : " — 서버에 저장 중...");
            if (srv == null) return "확인 중... (서버 연결 후 표시)";
            return srv == "" ? "없음 — 「PC 이름 지정...」으로 입력" : srv;
        }

        private void ShowNameDialog() {
            // Stops before the dialog when there is nowhere to store the name.
            if (!Uploader.Configured) {
                MessageBox.Show(this, "서버 설정이 없어 이름을 저장할 수 없습니다 (pccheck-server.ini).", "PC 이름", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Brings the hidden window up first so the dialog has a visible owner.
            if (!Visible) ShowFromTray();
            // The box starts with the pending name if one is waiting, otherwise the server's name,
            // otherwise empty.
            string cur = Uploader.PendingName ?? Uploader.ServerName ?? "";
            using (Form f = new Form()) {
                f.Text = "PC 이름 지정";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(S(460), S(170));
                f.Font = Font;
                Label lb = new Label();
                lb.Text = "이 PC를 알아볼 이름을 입력하세요 (예: 1층 카운터, 사장님 PC).\n관리 프로그램(PCManager) 목록의 「이름」에 표시됩니다. 비우면 지웁니다.";
                lb.Left = S(16); lb.Top = S(14); lb.Width = S(430); lb.Height = S(48);
                TextBox box = new TextBox();
                box.Text = cur; box.Left = S(16); box.Top = S(70); box.Width = S(430); box.MaxLength = 100;
                Button ok = new Button();
                ok.Text = "저장"; ok.DialogResult = DialogResult.OK; ok.Left = S(260); ok.Top = S(120); ok.Width = S(90); ok.Height = S(32);
                Button cancel = new Button();
                cancel.Text = "취소"; cancel.DialogResult = DialogResult.Cancel; cancel.Left = S(356); cancel.Top = S(120); cancel.Width = S(90); cancel.Height = S(32);
                f.Controls.AddRange(new Control[] { lb, box, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                f.Shown += (s, e) => { box.Focus(); box.SelectAll(); };
                // Cancel or closing the dialog changes nothing.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Both the typed text and the starting value go through CleanName, so they are
                // compared in the same form.
                string name = Uploader.CleanName(box.Text);
                // Nothing is sent when the cleaned text equals the cleaned start value and no save
                // is pending; while a save is pending, even an unchanged name is sent again.
                if (name == Uploader.CleanName(cur) && Uploader.PendingName == null) return;
                Uploader.SetName(name);
            }
        }

        /// <summary>
        /// Modal dialog; on confirm it applies both checkboxes in one AutoRun.Set call and shows
        /// the result, with a warning icon when it starts with the failure word.
        /// </summary>
        private void ShowAutoRunDialog() {
            using (Form f = new Form()) {
                f.Text = "자동 실행 설정";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(S(460), S(210));
                f.Font = Font;
                CheckBox trayBox = new CheckBox();
                trayBox.Text = "로그온하면 트레이로 시작 (창을 닫으면 항상 트레이로 숨고, 종료는 트레이 메뉴에서)";
                trayBox.Checked = AutoRun.Tray;
                trayBox.Left = S(16); trayBox.Top = S(16); trayBox.Width = S(430); trayBox.Height = S(40);
                CheckBox keepAliveBox = new CheckBox();
                keepAliveBox.Text = "자동 재실행 — 꺼지거나 죽으면 1분 안에 다시 실행 (재부팅 후에도 유지)";
                keepAliveBox.Checked = AutoRun.KeepAlive;
                keepAliveBox.Left = S(16); keepAliveBox.Top = S(60); keepAliveBox.Width = S(430); keepAliveBox.Height = S(40);
                Label note = new Label();
                note.Text = "PCManager 에서도 켜고 끌 수 있습니다.";
                note.Left = S(16); note.Top = S(108); note.Width = S(430); note.Height = S(40);
                note.ForeColor = Color.DimGray;
                Button ok = new Button();
                ok.Text = "적용"; ok.DialogResult = DialogResult.OK; ok.Left = S(260); ok.Top = S(160); ok.Width = S(90); ok.Height = S(32);
                Button cancel = new Button();
                cancel.Text = "취소"; cancel.DialogResult = DialogResult.Cancel; cancel.Left = S(356); cancel.Top = S(160); cancel.Width = S(90); cancel.Height = S(32);
                f.Controls.AddRange(new Control[] { trayBox, keepAliveBox, note, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Applied only after OK, so cancelling keeps both settings as they were.
                string msg = AutoRun.Set(trayBox.Checked, keepAliveBox.Checked);
                UpdateTray();
                MessageBox.Show(this, msg, "자동 실행 설정", MessageBoxButtons.OK, msg.StartsWith("실패") ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
        }

        // 자동 재실행이 켜져 있으면 종료 전에 묻는다(다시 켜질 수 있다는 점을 알린다).
        private bool ConfirmExit() {
            // With keep-alive off, exit proceeds without asking.
            if (!AutoRun.KeepAlive) return true;
            // Shows the window first so the question has a visible owner.
            if (!Visible) ShowFromTray();
            // Cancel is the default button; Yes turns keep-alive off before exiting and No exits
            // while leaving it on.
            DialogResult r = MessageBox.Show(this,
                "자동 재실행이 켜져 있어 종료해도 1분 안에 다시 실행됩니다.\n\n" +
                "예: 자동 재실행을 끄고 종료\n" +
                "아니요: 그냥 종료 (곧 다시 실행)\n" +
                "취소: 종료하지 않음",
                "PC 점검 도구 종료", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
            // Only Cancel stops the exit; a failed attempt to turn keep-alive off still lets it
            // continue after the warning.
            if (r == DialogResult.Cancel) return false;
            if (r == DialogResult.Yes) {
                string msg = AutoRun.Set(AutoRun.Tray, false);
                if (msg.StartsWith("실패")) MessageBox.Show(this, msg, "자동 실행 설정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return true;
        }

        /// <summary>
        /// exiting is set only after confirmation, so OnFormClosing neither hides to tray nor asks
        /// again.
        /// </summary>
        private void ExitApp() {
            if (!ConfirmExit()) return;
            exiting = true;
            Close();
        }

        /// <summary>
        /// Only user closes that did not come through ExitApp are intercepted; closes started by
        /// the system or by code pass straight to the base handler.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // 창 닫기(X·Alt+F4·시스템 메뉴 닫기)는 트레이로 숨기거나(PE 아님) 종료 전에 묻는다.
            // 트레이 메뉴의 「종료」는 이미 물은 뒤 Close() 이다.
            if (e.CloseReason == CloseReason.UserClosing && !exiting) {
                // Outside PE the close becomes a hide, and the icon is updated so the hidden
                // window stays reachable.
                if (closeToTray) {
                    e.Cancel = true;
                    Hide();
                    UpdateTray();
                    return;
                }
                // Under PE a user close asks like ExitApp would, and cancels the close unless the
                // user agrees.
                if (!ConfirmExit()) { e.Cancel = true; return; }
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Hides and disposes the icon explicitly so it does not linger in the notification
            // area after exit.
            if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Creates a styled button, wires the action, optionally parents it, and registers it in
        /// buttons so SetBusy disables it during jobs; callers that place the button themselves
        /// pass null as parent.
        /// </summary>
        private Button AddButton(Control parent, string text, Action onClick, bool primary = false) {
            Button b = StyledButton(text, primary);
            b.Click += (s, e) => onClick();
            if (parent != null) parent.Controls.Add(b);
            buttons.Add(b);
            return b;
        }

        // 버튼 모양은 기본(AutoSize + GrowAndShrink) — 최소폭을 두지 않아 짧은 글자 버튼이
        // 넓게 벌어지지 않는다.
        private Button StyledButton(string text, bool primary) {
            // Auto-sized flat button with scaled padding, so its width follows its text.
            Button b = new Button {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                Padding = new Padding(S(10), S(4), S(10), S(4)),
                Margin = new Padding(S(3)),
                Cursor = Cursors.Hand
            };
            if (primary) b.Font = new Font(Font, FontStyle.Bold);
            b.FlatAppearance.BorderSize = 1;
            ApplyButtonColors(b, primary);
            // Recolours on each enabled change, so SetBusy's toggles also switch between the
            // active and greyed looks.
            b.EnabledChanged += (s, e) => ApplyButtonColors(b, primary);
            return b;
        }

        // 강조 버튼(기본 점검)은 파랑 바탕+흰 글씨, 나머지는 흰 바탕에 테두리만.
        private void ApplyButtonColors(Button b, bool primary) {
            // Primary buttons stay blue with white text, lighter when disabled; others are white
            // with a thin border, turning grey when disabled.
            if (primary) {
                b.BackColor = b.Enabled ? CBlue : Color.FromArgb(157, 181, 234);
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = b.BackColor;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(28, 74, 180);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(22, 60, 150);
            } else {
                b.BackColor = b.Enabled ? Color.White : Color.FromArgb(236, 239, 243);
                b.ForeColor = CText;
                b.FlatAppearance.BorderColor = b.Enabled ? CLine : Color.FromArgb(236, 239, 243);
                b.FlatAppearance.MouseOverBackColor = CSoft;
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(214, 225, 250);
            }
        }

        /// <summary>
        /// Returns an auto-scrolling page holding one top-docked, auto-sized single-column table;
        /// the page scrolls once the table grows past the window height.
        /// </summary>
        private Panel ScrollPage(out TableLayoutPanel body) {
            Panel page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = CBg,
                Padding = new Padding(S(20), S(4), S(20), S(16)) };
            body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = CBg, Margin = new Padding(0) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            KeepRowsTall(body);
            page.Controls.Add(body);
            return page;
        }

        // Mono measures a table with its columns at their contents' unwrapped width, so a wrapped
        // label counts as one line, a button row as unwrapped, and the table comes out too short.
        // A table whose columns share its width evenly is held as tall as its rows are at its real
        // width; setting MinimumSize lays out the table around it again.
        private static void KeepRowsTall(TableLayoutPanel t) {
            // Runs on every layout of the table, so the height follows width changes and added
            // controls.
            t.Layout += (s, e) => {
                Control[] cs = t.Controls.Cast<Control>().ToArray();
                // Each cell is measured at the width of one evenly shared column; a 600-pixel
                // display area with two columns measures each control at 300 minus its horizontal
                // margin.
                int w = t.DisplayRectangle.Width / t.ColumnCount, h = t.Padding.Vertical;
                // Controls are taken row by row in collection order; each row adds its tallest
                // cell plus vertical margin to the table's vertical padding.
                for (int i = 0; i < cs.Length; i += t.ColumnCount)
                    h += cs.Skip(i).Take(t.ColumnCount).Max(c => c.GetPreferredSize(new Size(w - c.Margin.Horizontal, 0)).Height + c.Margin.Vertical);
                // Only the height is held; width 0 leaves the table free to size horizontally.
                t.MinimumSize = new Size(0, h);
            };
        }

        // 카드 = 흰 바탕 + 연한 테두리 (본문 안에서 묶음을 구분)
        private TableLayoutPanel Card(int columns) {
            // White auto-sized table with padding and a bottom margin that separates stacked
            // cards.
            TableLayoutPanel card = new TableLayoutPanel { AutoSize = true, ColumnCount = columns,
                BackColor = Color.White, Dock = DockStyle.Fill,
                Padding = new Padding(S(14), S(12), S(14), S(12)),
                Margin = new Padding(0, 0, 0, S(10)) };
            // Single-column cards stretch their column and get the height correction; cards with
            // more columns leave column styles to the caller.
            if (columns == 1) { card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); KeepRowsTall(card); }
            // The border is drawn on each paint at the current size.
            card.Paint += (s, e) => { using (Pen pen = new Pen(CLine)) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
            // Resize invalidates the card so the border is redrawn at the new edges instead of
            // leaving the old rectangle.
            card.Resize += (s, e) => card.Invalidate();
            return card;
        }

        /// <summary>
        /// size 0 keeps the form's font size, in which case bold only changes the style and
        /// non-bold reuses the form's Font itself.
        /// </summary>
        private Label Txt(string text, Color color, bool bold = false, float size = 0) {
            return new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, ForeColor = color,
                Margin = new Padding(0, S(2), 0, S(2)),
                Font = size > 0 ? new Font(Font.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular)
                                : (bold ? new Font(Font, FontStyle.Bold) : Font) };
        }

        /// <summary>
        /// Anchored left and not docked by default, so it keeps its text width.
        /// </summary>
        private Label Badge(string text, St st) {
            // Bad, Warn and Ok map to the matching palette pairs; any other state gets muted text
            // on the soft blue background.
            Color fg = st == St.Bad ? CBad : st == St.Warn ? CWarn : st == St.Ok ? CGreen : CMuted;
            Color bg = st == St.Bad ? CBadBg : st == St.Warn ? CWarnBg : st == St.Ok ? CGreenBg : CSoft;
            return new Label { Text = text, AutoSize = true, ForeColor = fg, BackColor = bg,
                Padding = new Padding(S(6), S(3), S(6), S(3)), Margin = new Padding(0, S(2), S(10), S(2)),
                Anchor = AnchorStyles.Left,
                Font = new Font(Font, FontStyle.Bold) };
        }

        /// <summary>
        /// Adds a muted name label and an empty value label as the next two cells of a two-column
        /// card and returns the value label for later updates.
        /// </summary>
        private Label InfoRow(TableLayoutPanel card, string name) {
            Label value = Txt("", CText, false);
            value.TextAlign = ContentAlignment.MiddleLeft;
            card.Controls.Add(Txt(name, CMuted, false));
            card.Controls.Add(value);
            return value;
        }

        // ---------- 사이드바 페이지 전환 ----------

        private void ShowPage(int idx) {
            // Guard for calls before the pages array exists.
            if (pages == null) return;
            currentPage = idx;
            // Titles are indexed by idx, so idx must be 0 to 5; the nav buttons and Ctrl+1 to
            // Ctrl+6 only ever pass values in that range.
            string[] titles = { "내 PC 점검", "점검 결과", "성능 테스트", "원격 지원", "도구", "설정" };
            for (int i = 0; i < pages.Length; i++) {
                bool sel = i == idx;
                pages[i].Visible = sel;
                navButtons[i].BackColor = sel ? CSoft : Color.White;
                navButtons[i].ForeColor = sel ? CBlue : CText;
                navButtons[i].Font = new Font(Font, sel ? FontStyle.Bold : FontStyle.Regular);
                // 키보드/스크린리더용: 선택된 항목을 알리는 속성 표시
                navButtons[i].AccessibleDescription = sel ? "현재 화면" : null;
            }
            // The subtitle is rebuilt too, since it depends on the scan rows.
            pageTitle.Text = titles[idx];
            pageSub.Text = PageSubText();
            // Each page refreshes its data on arrival: results fit their columns, remote support
            // queries again, tools relist start-up entries and settings reread their labels.
            if (idx == 1) FitColumns();
            if (idx == 3) RefreshRemote();
            if (idx == 4) RefreshStartup();
            if (idx == 5) RefreshSettings();
        }

        // Ctrl+1~6 으로도 페이지 전환
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Only plain Ctrl counts, not Ctrl+Shift or Ctrl+Alt; Ctrl+3 gives Keys.D3 minus
            // Keys.D1, which is page 2.
            if ((keyData & Keys.Modifiers) == Keys.Control) {
                Keys k = keyData & Keys.KeyCode;
                // Returning true marks the key as handled so it is not passed on to the focused
                // control.
                if (k >= Keys.D1 && k <= Keys.D6) { ShowPage((int)k - (int)Keys.D1); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Builds the subtitle from the machine name and the OS row of the last scan; before any
        /// scan only the machine name, plus a PE note under PE, appears.
        /// </summary>
        private string PageSubText() {
            string os = RowValue("시스템", "운영체제");
            // A trailing parenthesised part is cut off, and the next line drops a leading
            // Microsoft, so for example "Microsoft Windows 11 Pro (x)" becomes "Windows 11 Pro".
            os = Regex.Replace(os, @"\s*\(.*\)\s*$", "");
            if (os.StartsWith("Microsoft ")) os = os.Substring(10);
            return Environment.MachineName + (os != "" ? " · " + os : "") + (Checks.IsWindowsPE ? " · PE" : "");
        }

        private string RowValue(string group, string item) {
            // Returns the first matching row's value, comparing item names after trimming; a
            // missing row or a null value gives an empty string.
            foreach (Row r in allRows) if (r.Group == group && (r.Item ?? "").Trim() == item) return r.Value ?? "";
            return "";
        }

        // ---------- 요약 페이지(동적) ----------

        private Control BuildOverviewPage() {
            // Only the report and send buttons are fixed; everything above them lives in
            // overviewDyn and is rebuilt on each summary update.
            Panel page = ScrollPage(out TableLayoutPanel body);
            overviewDyn = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 1,
                Margin = new Padding(0), BackColor = CBg };
            overviewDyn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.Controls.Add(overviewDyn);
            FlowLayoutPanel foot = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                Margin = new Padding(0, S(4), 0, 0), BackColor = CBg };
            AddButton(foot, "보고서 저장", SaveReport);
            AddButton(foot, "서버로 전송", RunSend);
            body.Controls.Add(foot);
            return page;
        }

        // 점검 데이터가 바뀔 때마다(UpdateSummary) 다시 만든다.
        // 문제 0건이면 핵심 사항은 비고 「보고서 저장 / 서버로 전송」만 남는다.
        // 서버 연결 정보는 여기서 보여주지 않는다 — 창 아래 표시줄에 이미 있다.
        private void RebuildOverview() {
            // Returns before the overview page exists, which covers calls made while other pages
            // are still being built.
            if (overviewDyn == null) return;
            int bad = allRows.Count(r => r.Status == St.Bad);
            int warn = allRows.Count(r => r.Status == St.Warn);

            overviewDyn.SuspendLayout();
            // Controls are copied to a list first because removal changes the collection, and each
            // is disposed to release its window handle.
            foreach (Control c in overviewDyn.Controls.Cast<Control>().ToList()) {
                overviewDyn.Controls.Remove(c);
                c.Dispose();
            }

            TableLayoutPanel resultCard = Card(1);
            Label badge, head, sub;
            // With no rows the card only says whether a scan is running; otherwise bad and warning
            // rows are counted, and 2 bad with 3 warnings gives a red badge naming both counts.
            if (allRows.Count == 0) {
                badge = Badge(busy ? "점검 중" : "점검 전", St.Info);
                head = Txt(busy ? "PC를 점검하고 있습니다" : "아직 점검하지 않았습니다", CText, true, 13);
                sub = Txt(busy ? "항목별 결과는 확인되는 대로 표시됩니다." : "오른쪽 위 [기본 점검]을 눌러 시작하세요.", CMuted);
            } else {
                List<string> parts = new List<string>();
                if (bad > 0) parts.Add("× 경고 " + bad + "건");
                if (warn > 0) parts.Add("△ 주의 " + warn + "건");
                badge = parts.Count > 0
                    ? Badge(string.Join("  ", parts.ToArray()), bad > 0 ? St.Bad : St.Warn)
                    : Badge("문제 없음", St.Ok);
                head = Txt(parts.Count > 0 ? "확인이 필요한 항목이 있습니다" : "문제가 발견되지 않았습니다", CText, true, 13);
                // when holds the last scan time as HH:mm with a stopped note, or nothing if no
                // scan has finished yet.
                string when = lastScan.HasValue ? "마지막 점검 " + lastScan.Value.ToString("HH:mm") + (lastScanStopped ? " (중지됨)" : "") + " · " : "";
                // While the first scan is still running the line says results are arriving;
                // otherwise it shows the time and adds a working note while busy.
                sub = Txt((busy && !lastScan.HasValue) ? "점검 중 · 항목별 결과는 확인되는 대로 추가됩니다."
                    : (when + "결과는 실행한 시점 기준입니다." + (busy ? "  · 작업 중..." : "")), CMuted);
            }
            // Undocked so the badge keeps its own text width instead of stretching across the
            // card.
            badge.Dock = DockStyle.None;
            resultCard.Controls.Add(badge);
            resultCard.Controls.Add(head);
            resultCard.Controls.Add(sub);
            overviewDyn.Controls.Add(resultCard);

            // 핵심 사항: 경고·주의만 뽑아 짧게(먼저 확인할 순서: 경고 → 주의)
            List<Row> probs = allRows.Where(IsProblem).OrderBy(r => r.Status == St.Bad ? 0 : 1).ToList();
            // probs lists bad rows first; OrderBy is a stable sort, so rows of the same status
            // keep their scan order.
            if (probs.Count > 0) {
                TableLayoutPanel headRow = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                    ColumnCount = 2, Margin = new Padding(0, S(6), 0, S(4)), BackColor = CBg };
                headRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                headRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                Label hl = Txt("먼저 확인하세요", CText, true, 11);
                hl.TextAlign = ContentAlignment.MiddleLeft;
                headRow.Controls.Add(hl, 0, 0);
                Button all = StyledButton("문제 전체 보기 (" + probs.Count + ")", false);
                // Checking the problems filter first makes the results page open already filtered,
                // since its CheckedChanged handler applies the filter.
                all.Click += (s, e) => { showProblems.Checked = true; ShowPage(1); };
                headRow.Controls.Add(all, 1, 0);
                overviewDyn.Controls.Add(headRow);

                // At most five problem cards; with 8 problems five are shown and a note names the
                // other 3.
                const int max = 5;
                foreach (Row r in probs.Take(max)) {
                    TableLayoutPanel card = Card(3);
                    card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                    card.Margin = new Padding(0, 0, 0, S(8));
                    Label problemBadge = Badge(r.Status == St.Bad ? "× 경고" : "△ 주의", r.Status);
                    TableLayoutPanel text = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                        ColumnCount = 1, Margin = new Padding(0), BackColor = Color.White };
                    text.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    text.Controls.Add(Txt(r.Group + " · " + (r.Item ?? "").Trim(), CText, true));
                    text.Controls.Add(Txt(r.Value ?? "", CMuted));
                    card.Controls.Add(problemBadge, 0, 0);
                    card.Controls.Add(text, 1, 0);
                    // A details button appears only for rows with details; the click captures r,
                    // the row of this loop pass.
                    if (r.Details != null) {
                        Button d = StyledButton("상세 보기", false);
                        d.Anchor = AnchorStyles.Right;
                        d.AccessibleName = (r.Item ?? "").Trim() + " 상세 보기";
                        d.Click += (s, e) => OpenDetails(r);
                        card.Controls.Add(d, 2, 0);
                    }
                    overviewDyn.Controls.Add(card);
                }
                if (probs.Count > max)
                    overviewDyn.Controls.Add(Txt("외 " + (probs.Count - max) + "건은 [문제 전체 보기]에서 확인하세요.", CMuted));
            }

            // 한눈에 보는 PC 정보(OS·CPU·메모리·네트워크) — 점검 결과가 있을 때만, 2열
            if (allRows.Count > 0) {
                // The spec card appears only once there are rows, so an unscanned PC shows no
                // empty spec grid.
                TableLayoutPanel spec = Card(2);
                spec.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                spec.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                spec.Margin = new Padding(0, S(6), 0, S(10));
                // Each entry is the display label, then the group and item passed to RowValue; a
                // missing value shows as a dash.
                var specs = new[] {
                    new[] { "운영체제", "시스템", "운영체제" },
                    new[] { "프로세서", "CPU", "모델" },
                    new[] { "메모리", "메모리", "설치 용량" },
                    new[] { "네트워크", "네트워크", "네트워크 연결" }
                };
                foreach (var key in specs) {
                    TableLayoutPanel one = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                        ColumnCount = 1, Margin = new Padding(0, 0, S(10), S(6)), BackColor = Color.White };
                    one.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    string v = RowValue(key[1], key[2]);
                    one.Controls.Add(Txt(key[0], CMuted, false));
                    one.Controls.Add(Txt(v == "" ? "—" : v, CText, false));
                    spec.Controls.Add(one);
                }
                overviewDyn.Controls.Add(spec);
            }

            // ResumeLayout(true) lays out all new cards at once after the batch of adds.
            overviewDyn.ResumeLayout(true);
        }

        // ---------- 전체 결과 페이지(기존 목록 + 필터) ----------

        private Control BuildResultsPage() {
            // A white frame holds the filter bar, a one-pixel line and the list; the two action
            // buttons sit in a footer below the frame.
            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = CBg, Padding = new Padding(S(20), S(4), S(20), S(12)) };

            // 목록 바깥 테두리를 그리는 판(요약 페이지의 카드와 같은 방식)
            Panel frame = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1) };
            // Same border drawing as Card, redrawn on resize by the next line.
            frame.Paint += (s, e) => { using (Pen pen = new Pen(CLine)) e.Graphics.DrawRectangle(pen, 0, 0, frame.Width - 1, frame.Height - 1); };
            frame.Resize += (s, e) => frame.Invalidate();

            TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                ColumnCount = 3, RowCount = 1, Padding = new Padding(S(10), S(4), S(8), S(4)), BackColor = Color.White };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            summaryLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, S(6), S(8), S(6)),
                Font = new Font(Font, FontStyle.Bold) };
            // Two radio buttons drawn as toggle buttons; being in one container they exclude each
            // other.
            showAll = new RadioButton { Text = "전체 보기", Appearance = Appearance.Button, AutoSize = true, Checked = true,
                FlatStyle = FlatStyle.Flat, Padding = new Padding(S(8), S(2), S(8), S(2)), Margin = new Padding(S(3)),
                UseVisualStyleBackColor = false };
            showProblems = new RadioButton { Text = "문제만 보기", Appearance = Appearance.Button, AutoSize = true,
                FlatStyle = FlatStyle.Flat, Padding = new Padding(S(8), S(2), S(8), S(2)), Margin = new Padding(S(3)),
                UseVisualStyleBackColor = false };
            foreach (RadioButton rb in new[] { showAll, showProblems }) {
                rb.FlatAppearance.BorderColor = CLine;
                rb.FlatAppearance.CheckedBackColor = CSoft;
                rb.FlatAppearance.MouseOverBackColor = CSoft;
                rb.BackColor = Color.White;
            }
            // Each handler acts only on the button that became checked, so one switch runs
            // ApplyFilter once, not twice.
            showAll.CheckedChanged += (s, e) => { if (showAll.Checked) { ApplyFilter(); UpdateSummary(); } };
            showProblems.CheckedChanged += (s, e) => { if (showProblems.Checked) { ApplyFilter(); UpdateSummary(); } };
            bar.Controls.Add(summaryLabel, 0, 0);
            bar.Controls.Add(showAll, 1, 0);
            bar.Controls.Add(showProblems, 2, 0);
            Panel barLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = CLine };

            // Non-clickable headers mean the list is never re-sorted; order is arrival order
            // within each group.
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, ShowGroups = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = System.Windows.Forms.BorderStyle.None };
            list.Columns.Add("항목", S(200));
            list.Columns.Add("내용", S(600));
            list.Columns.Add("상태", S(80));
            // Groups are created once in Groups.Order, which fixes their order in the list
            // regardless of when rows arrive.
            foreach (string g in Groups.Order) {
                ListViewGroup lg = new ListViewGroup(g, g);
                groups[g] = lg;
                list.Groups.Add(lg);
            }
            // Resizing keeps the content column filling the spare width.
            list.Resize += (s, e) => FitColumns();
            list.DoubleClick += (s, e) => ShowDetails();
            // Enter opens the same details as a double-click.
            list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) ShowDetails(); };

            // RightToLeft flow puts the first-added send button at the far right, with the save
            // button to its left.
            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, S(8), 0, 0), BackColor = CBg };
            AddButton(footer, "서버로 전송", RunSend);
            AddButton(footer, "보고서 저장", SaveReport);

            // The list is added first and the bar last, so the bar docks at the top first, the
            // line under it, and the list fills the rest.
            frame.Controls.Add(list);
            frame.Controls.Add(barLine);
            frame.Controls.Add(bar);
            page.Controls.Add(frame);
            page.Controls.Add(footer);
            return page;
        }

        // ---------- 성능 테스트 페이지 ----------

        private Control BuildTestsPage() {
            // Cards go into a two-column grid; each test button goes through AddButton, so all of
            // them are disabled while any job runs.
            Panel page = ScrollPage(out TableLayoutPanel body);
            body.Controls.Add(Txt("필요한 테스트를 하나씩 실행합니다. 부하·소요 시간·다시 시작 여부를 보고 시작하세요. 실행 중에는 오른쪽 위 [■ 중지]로 멈출 수 있고, 결과는 [점검 결과]의 「테스트 결과」에 붙습니다.", CMuted));
            TableLayoutPanel grid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                ColumnCount = 2, Margin = new Padding(0, S(8), 0, 0), BackColor = CBg };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            KeepRowsTall(grid);

            // Helper for simple cards: a title, a description and one registered button that calls
            // run.
            Action<string, string, string, Action> card = (title, desc, btn, run) => {
                TableLayoutPanel c = Card(1);
                c.Margin = new Padding(0, 0, S(8), S(8));
                c.Controls.Add(Txt(title, CText, true, 10.5f));
                c.Controls.Add(Txt(desc, CMuted));
                Button b = AddButton(null, btn, run);
                b.AccessibleName = title + " " + btn;
                c.Controls.Add(b);
                grid.Controls.Add(c);
            };

            // CPU 부하 테스트: 빠름 30초 / 표준 3분 / 정밀 10분
            {
                // CPU card with three duration buttons on one wrapping row.
                TableLayoutPanel c = Card(1);
                c.Margin = new Padding(0, 0, S(8), S(8));
                c.Controls.Add(Txt("CPU 부하 테스트", CText, true, 10.5f));
                c.Controls.Add(Txt("계산 오류·하드웨어 오류·온도·클럭 하락(발열)을 확인합니다. 표준·정밀은 한 코어씩(최고 부스트) → 모든 코어 → 부하 반복 순서로 돌아 코어 불량·전원 불안정까지 봅니다.", CMuted));
                FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White };
                // One factory per duration button; only runs of 600 seconds or more ask for
                // confirmation first.
                Action<string, int> btn = (label, secs) => {
                    Button b = AddButton(row, label, () => {
                        if (secs >= 600 && MessageBox.Show(this,
                            "10분 동안 CPU를 최대로 사용합니다.\n노트북은 전원을 연결하고 통풍이 되는 곳에서 실행하세요.\n실제 CPU 온도 센서가 있으면 한계 온도가 10초 이어질 때 자동으로 멈춥니다.\n\n시작할까요?",
                            "CPU 부하 테스트 (정밀 10분)", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                        // The label's trailing dots are trimmed, so the ellipsis on the longest
                        // option does not appear in the run name.
                        RunTest("CPU 부하 테스트 (" + label.TrimEnd('.') + ")", (p, ct) => Tests.Cpu(secs, p, ct));
                    });
                    b.AccessibleName = "CPU 부하 테스트 " + label.TrimEnd('.');
                };
                btn("빠름 30초", 30);
                btn("표준 3분", 180);
                btn("정밀 10분...", 600);
                c.Controls.Add(row);
                grid.Controls.Add(c);
            }
            // 그래픽카드 테스트: 빠름 60초 / 표준 5분 / 정밀 15분
            {
                TableLayoutPanel c = Card(1);
                c.Margin = new Padding(0, 0, S(8), S(8));
                c.Controls.Add(Txt("그래픽카드 테스트", CText, true, 10.5f));
                c.Controls.Add(Txt("그래픽 메모리(VRAM)·렌더링 오류, 드라이버 멈춤, 온도·FPS 하락·클럭 제한(발열·전력)·팬을 확인합니다. 표준·정밀은 VRAM 시험 → 연산 → 메모리 집중 → 1초 켜기/끄기 반복 순서로 전원 불안정까지 봅니다. 「PCIe 확인」은 20초만 부하를 걸어 부하 중 PCIe 속도·폭을 판정합니다(NVIDIA).", CMuted));
                FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White };
                // Same pattern for the graphics test; here only runs of 900 seconds or more ask
                // first.
                Action<string, int> gbtn = (label, secs) => {
                    Button b = AddButton(row, label, () => {
                        if (secs >= 900 && MessageBox.Show(this,
                            "15분 동안 그래픽카드를 최대로 사용합니다.\n노트북은 전원을 연결하고 통풍이 되는 곳에서 실행하세요.\n온도가 한계에 10초 이어지면 자동으로 멈춥니다.\n\n시작할까요?",
                            "그래픽카드 테스트 (정밀 15분)", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                        RunTest("그래픽카드 테스트 (" + label.TrimEnd('.') + ")", (p, ct) => Tests.Gpu(secs, p, ct));
                    });
                    b.AccessibleName = "그래픽카드 테스트 " + label.TrimEnd('.');
                };
                gbtn("빠름 60초", 60);
                gbtn("표준 5분", 300);
                gbtn("정밀 15분...", 900);
                // PCIe 는 「부하 걸고 PCIe 확인」한 가지로만 실행한다.
                AddButton(row, "PCIe 확인 20초", RunPcieLoad).AccessibleName = "PCIe 부하 확인 20초";
                // The row also carries the 20-second PCIe button, which goes through RunPcieLoad's
                // own busy check.
                c.Controls.Add(row);
                grid.Controls.Add(c);
            }
            // Tests.Memory already matches the delegate shape RunTest expects, so it is passed
            // directly.
            card("메모리 테스트", "남는 메모리에 데이터를 쓰고 다시 읽어 오류를 확인합니다.", "시작", () => RunTest("메모리 테스트", Tests.Memory));
            // 저장장치 테스트: 디스크 선택 → SMART·표면·임시파일 쓰기/읽기 확인, 속도는 CrystalDiskMark
            {
                // Storage card: disk selection runs the built-in test, and a second button fetches
                // an external speed tool.
                TableLayoutPanel c = Card(1);
                c.Margin = new Padding(0, 0, S(8), S(8));
                c.Controls.Add(Txt("저장장치 테스트", CText, true, 10.5f));
                c.Controls.Add(Txt("디스크를 골라 SMART·표면 읽기·임시 파일 쓰기/읽기를 검사합니다 (1~3분). 제품 사양만큼 속도가 나오는지는 CrystalDiskMark로 확인합니다.", CMuted));
                FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White };
                AddButton(row, "디스크 선택...", RunDiskTest).AccessibleName = "저장장치 테스트 디스크 선택";
                // First throws if no tool with that name is listed in TestTools.All, which would
                // stop the window from being built.
                TestTools.Tool cdm = TestTools.All.First(x => x.Name == "CrystalDiskMark");
                Label cdmNote = Txt("", CMuted);
                // Passes the card's own note label as mirror, so the download progress also
                // appears here, not only on the tools page.
                AddButton(row, "CrystalDiskMark (속도)", () => RunTestTool(cdm, cdmNote)).AccessibleName = "CrystalDiskMark 속도 측정";
                c.Controls.Add(row);
                c.Controls.Add(cdmNote);
                grid.Controls.Add(c);
            }
            card("인터넷 속도 테스트", "다운로드·업로드 트래픽이 발생합니다.", "시작", () => RunTest("인터넷 속도 테스트", Tests.NetSpeed));
            card("네트워크 안정성", "60초 · 연결 끊김과 지연을 확인합니다.", "시작", () => RunTest("네트워크 안정성 테스트", (p, ct) => Tests.NetStability(60, p, ct)));
            // System file check asks for confirmation before starting, since it takes minutes.
            card("시스템 파일 검사", "5~15분 · Windows 시스템 파일 손상을 검사만 하고 고치지 않습니다 (sfc).", "시작...", () => {
                if (MessageBox.Show(this,
                    "Windows 시스템 파일이 손상됐는지 검사합니다 (sfc).\n5~15분 정도 걸리며, 검사만 하고 파일을 고치지는 않습니다.\n\n시작할까요?",
                    "시스템 파일 검사", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    RunTest("시스템 파일 검사", Tests.Sfc);
            });
            // This one launches an external tool instead of RunTest, so its result never appears
            // in the results list.
            card("Windows 메모리 진단", "PC를 다시 시작해서 메모리 전체를 검사합니다 (10분~1시간).", "시작...", OpenMdsched);

            body.Controls.Add(grid);
            return page;
        }

        // ---------- 원격 지원 페이지 ----------

        private Control BuildRemotePage() {
            // Info card rows are filled by RefreshRemote; only the tool name is fixed here.
            Panel page = ScrollPage(out TableLayoutPanel body);

            TableLayoutPanel info = Card(2);
            info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            InfoRow(info, "지원 도구").Text = "RustDesk";
            remoteInstalled = InfoRow(info, "설치 상태");
            remoteServer = InfoRow(info, "등록 서버");
            remoteId = InfoRow(info, "지원 ID");
            // Gives every cell, names and values alike, the same spacing.
            foreach (Control c in info.Controls) c.Margin = new Padding(0, S(4), S(16), S(4));
            body.Controls.Add(info);

            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                Margin = new Padding(0), BackColor = CBg };
            AddButton(row, "원격 지원 설정...", RunRemoteSetup, true);
            body.Controls.Add(row);
            // The non-admin note is added once at build time, matching the check in
            // RunRemoteSetup.
            body.Controls.Add(Txt("담당자의 안내를 받은 경우에만 설정하세요. 설치·서버 등록·무인 접속 비밀번호 설정을 진행하기 전에 확인 창이 한 번 더 뜹니다. 비밀번호는 이 화면에 표시하지 않습니다." + (Checks.IsAdmin ? "" : "\n※ 지금은 일반 권한이라 설정할 수 없습니다. 관리자 권한으로 다시 실행하세요."), CMuted));
            return page;
        }

        // 원격 지원 상태(설치 여부·현재 서버·지원 ID) — 페이지를 열 때마다 백그라운드로 확인
        private void RefreshRemote() {
            // The installed check runs on the UI thread; only the server and ID queries go to a
            // background thread.
            if (remoteInstalled == null) return;
            bool inst = Remote.IsInstalled();
            remoteInstalled.Text = inst ? "설치됨" : "설치 안 됨";
            remoteServer.Text = inst ? "확인 중..." : "—";
            remoteId.Text = inst ? "확인 중..." : "설정 후 표시";
            if (!inst) return;
            // Each call increments the counter; opening the page twice quickly starts lookups 1
            // and 2, and lookup 1's late result is dropped because remoteVersion is then 2.
            int ver = ++remoteVersion;
            // A named background thread so it does not keep the process alive at exit.
            new Thread(() => {
                // 조회 하나가 예외로 끊겨도 나머지 결과는 화면에 반영되도록 따로 감싼다.
                string srv = null, id = null;
                try { srv = Remote.CurrentServer(); } catch { }
                // The ID is then kept only if it is 6 to 32 ASCII letters or digits; anything else
                // shows as not found.
                try { id = Remote.GetId(); } catch { }
                // ID 형식이 아니면(아직 ID가 없을 때의 안내 문구 등) 버린다
                if (id != null && !Regex.IsMatch(id, @"^[A-Za-z0-9]{6,32}$")) id = null;
                try {
                    this.BeginInvoke((Action)(() => {
                        if (ver != remoteVersion) return;   // 그 사이 다시 조회를 시작했으면 버림
                        // An empty server shows as not found; otherwise it is labelled ours or
                        // other by a case-insensitive prefix check.
                        remoteServer.Text = string.IsNullOrEmpty(srv) ? "확인 못 함" : srv + (srv.StartsWith("remote.helpdesk.example", StringComparison.OrdinalIgnoreCase) ? " (우리 서버)" : " (다른 서버)");
                        remoteId.Text = id ?? "확인 못 함";
                    }));
                } catch { }
            }) { IsBackground = true, Name = "PCCheckRemoteInfo" }.Start();
        }

        // ---------- 도구 페이지 ----------

        private static readonly string[][] WinTools = {
            new string[] { "장치 관리자", "mmc.exe", "devmgmt.msc" },
            new string[] { "프로그램 추가/제거", "control.exe", "appwiz.cpl" },
            new string[] { "작업 관리자", "taskmgr.exe", "" },
            new string[] { "디스크 관리", "mmc.exe", "diskmgmt.msc" },
            new string[] { "이벤트 뷰어", "mmc.exe", "eventvwr.msc" },
            new string[] { "서비스", "mmc.exe", "services.msc" },
            new string[] { "시스템 정보", "msinfo32.exe", "" },
            new string[] { "네트워크 연결", "control.exe", "ncpa.cpl" },
            new string[] { "전원 옵션", "control.exe", "powercfg.cpl" },
            new string[] { "시스템 속성", "SystemPropertiesAdvanced.exe", "" }
        };

        /// <summary>
        /// Three cards: start-up entries with enable, disable and delete actions, built-in Windows
        /// tools, and downloadable test programs grouped by category.
        /// </summary>
        private Control BuildToolsPage() {
            Panel page = ScrollPage(out TableLayoutPanel body);

            // 시작프로그램 (사용/해제)
            TableLayoutPanel startup = Card(1);
            // startupList and startupNote are filled by RefreshStartup, which ShowPage calls each
            // time the tools page opens.
            startup.Controls.Add(Txt("시작프로그램", CText, true));
            startup.Controls.Add(Txt("Windows가 켜질 때 함께 실행되는 프로그램입니다. 「사용 안 함」은 작업 관리자와 같은 방식이라 언제든 다시 켤 수 있습니다.", CMuted));
            // Multi-select is allowed, so enable, disable and delete act on every selected row.
            startupList = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false, GridLines = false,
                Height = S(260), Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, S(6), 0, S(6)) };
            startupList.Columns.Add("상태", S(80));
            startupList.Columns.Add("이름", S(160));
            startupList.Columns.Add("위치", S(225));
            startupList.Columns.Add("명령", S(420));
            startupList.DoubleClick += (s, e) => OpenStartupLocation();
            startup.Controls.Add(startupList);
            FlowLayoutPanel startupRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                Margin = new Padding(0), BackColor = Color.White };
            AddButton(startupRow, "사용 안 함", () => SetStartup(false), true);
            AddButton(startupRow, "사용", () => SetStartup(true));
            AddButton(startupRow, "삭제...", DeleteStartup);
            AddButton(startupRow, "파일 위치 열기", OpenStartupLocation);
            AddButton(startupRow, "새로 고침", RefreshStartup);
            startup.Controls.Add(startupRow);
            startupNote = Txt("", CMuted);
            startup.Controls.Add(startupNote);
            body.Controls.Add(startup);

            // Windows 관리 도구 (한 줄에 5개)
            TableLayoutPanel win = Card(1);
            win.Controls.Add(Txt("Windows 도구", CText, true));
            win.Controls.Add(Txt("Windows에 들어 있는 관리 도구를 바로 엽니다.", CMuted));
            // The ten Windows tools go in rows of five: i takes 0 and 5, and only the first row
            // gets a top margin.
            for (int i = 0; i < WinTools.Length; i += 5) {
                FlowLayoutPanel line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill,
                    Margin = new Padding(0, i == 0 ? S(4) : 0, 0, 0), BackColor = Color.White };
                foreach (string[] tool in WinTools.Skip(i).Take(5)) {
                    // Copies the entry so each lambda keeps its own tool.
                    string[] tt = tool;
                    AddButton(line, tt[0], () => OpenWinTool(tt[0], tt[1], tt[2]));
                }
                win.Controls.Add(line);
            }
            body.Controls.Add(win);

            // 테스트 프로그램 (그룹별)
            TableLayoutPanel tools = Card(1);
            tools.Controls.Add(Txt("테스트 프로그램", CText, true));
            tools.Controls.Add(Txt("누르면 서버에서 받아 바로 실행합니다. 받은 파일은 PCC에 등록된 해시와 맞을 때만 실행하고, 한 번 받은 파일은 다시 받지 않습니다.", CMuted));
            // One muted heading and one button row per distinct group, in order of first
            // appearance in TestTools.All.
            foreach (string g in TestTools.All.Select(x => x.Group).Distinct()) {
                string group = g;
                Label gl = Txt(group, CMuted);
                gl.Margin = new Padding(0, S(6), 0, 0);
                tools.Controls.Add(gl);
                FlowLayoutPanel line = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                    Margin = new Padding(0), BackColor = Color.White };
                foreach (TestTools.Tool tool in TestTools.All.Where(x => x.Group == group)) {
                    TestTools.Tool tt = tool;
                    AddButton(line, tt.Name, () => RunTestTool(tt));
                }
                tools.Controls.Add(line);
            }
            testToolNote = Txt("", CMuted);
            // Whenever the shared note changes, the mirror label chosen by the current RunTestTool
            // call shows the same text.
            testToolNote.TextChanged += (s, e) => { if (testToolMirror != null) testToolMirror.Text = testToolNote.Text; };
            tools.Controls.Add(testToolNote);
            body.Controls.Add(tools);
            return page;
        }

        // 바이트 수를 GB(1024³) 문자열로
        private static string Gb(long b) { return (b / 1073741824.0).ToString("0.0") + "GB"; }

        // 설치형(Installed 지정) 프로그램: 이미 설치돼 있으면 바로 실행하고 false, 받을지 물어 동의하면 true(PE는 false).
        private bool BigToolStart(TestTools.Tool t) {
            // Refuses under PE and on 32-bit Windows without launching anything.
            if (Checks.IsWindowsPE) { MessageBox.Show(this, "PE 환경에서는 설치형 벤치마크를 쓸 수 없습니다(설치·그래픽 드라이버·.NET이 없음).", "테스트 프로그램", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            if (!Environment.Is64BitOperatingSystem) { MessageBox.Show(this, "「" + t.Name + "」은(는) 64비트 Windows 전용입니다.", "테스트 프로그램", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            // A non-null path means the tool is already installed.
            string installedExe = t.Installed();
            // Already installed: launch it and report, then return false so the caller downloads
            // nothing.
            if (installedExe != null) {
                try { Secure.Launch(installedExe, "", Path.GetDirectoryName(installedExe)); testToolNote.Text = "「" + t.Name + "」 실행함 · 설치 위치: " + Path.GetDirectoryName(installedExe); }
                catch (Exception ex) { testToolNote.Text = "「" + t.Name + "」 실행 실패: " + ex.Message; }
                return false;
            }
            // 공간이 부족하면 받지 않고 멈춘다.
            long need = TestTools.NeedSpace(t), free = TestTools.FreeSpace();
            // A negative free value means the space is unknown and does not block; needing 6 GB
            // with 4 GB free stops here.
            if (free >= 0 && free < need) {
                MessageBox.Show(this, "공간이 부족합니다.\r\n받는 위치: " + TestTools.Dir +
                    "\r\n필요: " + Gb(need) + " (받을 파일+압축 풀기)\r\n남은 공간: " + Gb(free),
                    "테스트 프로그램", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // The prompt lists size, target folder, needed and free space, and what happens after
            // the download.
            string msg = "「" + t.Name + "」은(는) 설치형 프로그램입니다.\r\n\r\n" +
                "· 받을 크기: " + Gb(t.Size) + " (공식 사이트에서 받고, 안 되면 예비 서버)\r\n" +
                "· 받는 위치: " + TestTools.Dir + "\r\n" +
                "   필요 " + Gb(need) + " · 남은 공간 " + (free >= 0 ? Gb(free) : "알 수 없음") + "\r\n" +
                "· 받은 뒤 설치 창이 뜹니다. 사용권 계약 동의와 설치는 직접 진행하세요.\r\n" +
                "· 설치가 끝나면 받은 파일을 지우고 벤치마크 런처를 띄웁니다. 다음부터는 받지 않고 바로 실행합니다.\r\n" +
                "· 받는 중에 버튼을 다시 누르면 멈출 수 있고, 다음에 이어서 받습니다.";
            if (Diskless.On) msg += "\r\n\r\n※ 디스크리스 PC입니다. 받은 파일·설치본이 서버 쓰기 캐시에 쌓이고, 재부팅하면 사라져 다음에 다시 받아야 합니다.";
            // Only Yes returns true and lets the download go ahead.
            return MessageBox.Show(this, msg + "\r\n\r\n계속할까요?", "테스트 프로그램", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // 설치 창이 닫히면(설치를 마쳤다고 보고) 받은 파일을 지우고 런처를 띄운다.
        // 설치 프로그램이 끝날 때까지 백그라운드에서 기다린다.
        private void WatchInstall(TestTools.Tool t, Process p) {
            // 창이 이미 닫혔으면 화면 갱신은 건너뛴다.
            Action<Action> ui = a => { try { if (!IsDisposed) BeginInvoke(a); } catch { } };
            // Waits off the UI thread for the installer, then checks the installation again;
            // downloaded files are cleaned up only if the tool is now found.
            Task.Factory.StartNew(() => {
                try { p.WaitForExit(); } catch { }
                // Installed is asked again after the installer exits, so a cancelled setup leaves
                // the downloaded files in place.
                string inst = t.Installed();
                if (inst != null) TestTools.Cleanup(t);
                // ui skips the update when the form is disposed and swallows invoke failures.
                ui(() => {
                    if (inst == null) { testToolNote.Text = "「" + t.Name + "」 설치를 마치지 않았거나 설치 위치를 찾지 못했습니다. 받은 파일은 남겨 두었습니다(다시 누르면 받지 않고 설치 창)."; return; }
                    try { Secure.Launch(inst, "", Path.GetDirectoryName(inst)); testToolNote.Text = "「" + t.Name + "」 설치 완료 · 받은 파일 정리 · 런처 실행 (" + Path.GetDirectoryName(inst) + ")"; }
                    catch (Exception ex) { testToolNote.Text = "「" + t.Name + "」 설치 완료 · 런처 실행 실패: " + ex.Message; }
                });
            });
        }

        // 테스트 프로그램을 받아 실행한다. 받는 중에 다시 누르면 멈출지 묻는다.
        // mirror: 진행 문구를 함께 보여 줄 라벨, localZip: 사용자가 직접 고른 파일.
        private void RunTestTool(TestTools.Tool t, Label mirror = null, string localZip = null) {
            // A second press while a download runs only offers to stop it; stopping sets a flag
            // that the download worker polls.
            if (testToolBusy) {
                if (MessageBox.Show(this, "「" + testToolCurrent + "」을(를) 준비하는 중입니다. 받기를 멈출까요?\r\n(큰 파일은 받은 부분을 남겨 다음에 이어서 받습니다)", "테스트 프로그램", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    testToolCancel = true;
                    testToolNote.Text = "멈추는 중…";
                }
                return;
            }
            // mirror is set even when no download starts, so later note changes still copy to it.
            testToolMirror = mirror;
            // Installable tools go through BigToolStart unless a local file was picked; false from
            // it means nothing should be downloaded.
            if (t.Installed != null && localZip == null && !BigToolStart(t)) return;
            testToolBusy = true;
            testToolCancel = false;
            testToolCurrent = t.Name;
            testToolNote.Text = "「" + t.Name + "」 준비 중…";
            Action<Action> ui = a => { try { if (!IsDisposed) BeginInvoke(a); } catch { } };
            Task.Factory.StartNew(() => {
                // Results are gathered into locals on the worker and applied in one UI callback at
                // the end.
                string exe = null, err = null, drvNote = null;
                // stage is captured by the progress lambda, so each progress line shows the most
                // recent stage text sent by Prepare.
                string stage = "받는 중…";
                bool allFailed = false, canceled = false;
                // Cancellation, all sources failing, web errors and other exceptions each set
                // their own local; a 404 response is reported as the file missing on the server,
                // and any response object is closed.
                try {
                    // With a known total x, progress shows percent and MB: d = 52428800 of x =
                    // 104857600 gives 50% (50.0 / 100.0 MB); with an unknown total only the MB so
                    // far.
                    exe = TestTools.Prepare(t, (d, x) => ui(() => testToolNote.Text = "「" + t.Name + "」 " + stage + " " +
                        (x > 0 ? (d * 100 / x) + "% (" + (d / 1048576.0).ToString("0.0") + " / " + (x / 1048576.0).ToString("0.0") + " MB)"
                               : (d / 1048576.0).ToString("0.0") + " MB")), localZip,
                        s => { stage = s; ui(() => testToolNote.Text = "「" + t.Name + "」 " + s); },
                        () => testToolCancel);
                    // LibreHardwareMonitor 를 받을 때는 온도 드라이버(PawnIO)도 함께 준비한다(CpuTempSensor).
                    if (t.Name == "LibreHardwareMonitor")
                        drvNote = CpuTempSensor.EnsureDriverForTool(() => ui(() => testToolNote.Text = "「" + t.Name + "」 온도 드라이버(PawnIO) 설치 중…"));
                } catch (OperationCanceledException) { canceled = true; }
                catch (TestTools.AllSourcesFailedException ex) { allFailed = true; err = ex.Message; }
                catch (WebException ex) { HttpWebResponse hr = ex.Response as HttpWebResponse; err = hr != null && hr.StatusCode == HttpStatusCode.NotFound ? "서버에 파일이 없습니다(" + TestTools.BaseUrl + ")." : "받지 못했습니다: " + ex.Message; if (hr != null) hr.Close(); }
                catch (Exception ex) { err = ex.Message; }
                // All outcomes are handled on the UI thread in the order cancel, all sources
                // failed, other error, then launch.
                ui(() => {
                    // Cleared on the UI thread, so a new press can only start after this result is
                    // handled.
                    testToolBusy = false;
                    // Only tools with a known size mention that the next press resumes the
                    // download.
                    if (canceled) { testToolNote.Text = "「" + t.Name + "」 받기를 멈췄습니다." + (t.Size > 0 ? " 다음에 누르면 이어서 받습니다." : ""); return; }
                    // When every source failed, the user may pick an already downloaded file, and
                    // the call repeats with it as localZip, which skips BigToolStart.
                    if (allFailed) {
                        testToolNote.Text = "「" + t.Name + "」 받기 실패: " + err;
                        // Failure reasons are separated by " · ", so replacing that puts each on
                        // its own line.
                        if (MessageBox.Show(this, "「" + t.Name + "」을(를) 모든 경로에서 받지 못했습니다.\r\n" + err.Replace(" · ", "\r\n") +
                                "\r\n\r\n이미 받아 둔 " + t.File + " 파일(USB·공유 폴더 등)을 직접 고를까요?\r\nPCC에 등록된 파일과 같은지(해시) 확인한 뒤에만 씁니다.",
                                "테스트 프로그램", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
                            // The filter offers the exact expected file name first, then any zip
                            // file.
                            using (OpenFileDialog ofd = new OpenFileDialog { Title = t.File + " 고르기",
                                    Filter = t.File + "|" + t.File + "|zip 파일|*.zip" })
                                if (ofd.ShowDialog(this) == DialogResult.OK) RunTestTool(t, mirror, ofd.FileName);
                        }
                        return;
                    }
                    // Any other error is shown both in the note and in a warning box.
                    if (err != null) {
                        testToolNote.Text = "「" + t.Name + "」 실패: " + err;
                        MessageBox.Show(this, "「" + t.Name + "」을(를) 실행하지 못했습니다.\r\n" + err, "테스트 프로그램", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    try {
                        // Launching happens on the UI thread after BeforeRun has prepared the
                        // tool.
                        TestTools.BeforeRun(t, exe);
                        Process p = Secure.Launch(exe, "", Path.GetDirectoryName(exe));
                        // For installable tools the returned process is watched so the launcher
                        // starts after setup; other tools are simply reported as started.
                        if (t.Installed != null) {
                            testToolNote.Text = "「" + t.Name + "」 설치 창을 띄웠습니다. 사용권 계약 동의·설치를 진행하세요. 끝나면 받은 파일을 정리하고 런처를 띄웁니다.";
                            if (p != null) WatchInstall(t, p);
                        } else
                            testToolNote.Text = "「" + t.Name + "」 실행함 · 받은 파일: " + TestTools.Dir + (drvNote != null ? " · " + drvNote : "");
                    } catch (Exception ex) {
                        // UAC 를 취소하면 ERROR_CANCELLED(1223)
                        Win32Exception we = ex as Win32Exception;
                        testToolNote.Text = we != null && we.NativeErrorCode == 1223
                            ? "「" + t.Name + "」 실행을 취소했습니다."
                            : "「" + t.Name + "」 실행 실패: " + ex.Message;
                    }
                });
            });
        }

        // PE 에는 일부 도구(msinfo32 등)가 없을 수 있어, 파일이 없으면 알리고 멈춘다.
        private void OpenWinTool(string title, string exe, string arg) {
            // Both the executable and any .msc or .cpl file must exist in the system directory;
            // under PE a missing msinfo32.exe, for instance, shows a notice instead of a failed
            // launch.
            string sys = Secure.SystemDir;
            string path = Path.Combine(sys, exe);
            // cplmsc stays null for tools with an empty argument, such as the task manager.
            string cplmsc = (arg.EndsWith(".msc", StringComparison.OrdinalIgnoreCase) ||
                arg.EndsWith(".cpl", StringComparison.OrdinalIgnoreCase)) ? Path.Combine(sys, arg) : null;
            if (!File.Exists(path) || (cplmsc != null && !File.Exists(cplmsc))) {
                MessageBox.Show(this, "이 Windows에는 「" + title + "」이(가) 없습니다." +
                    (Checks.IsWindowsPE ? " (PE 환경)" : ""), "Windows 도구",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Launch failures, such as a refused elevation, are shown as a warning.
            try {
                // MMC 스냅인·제어판 항목은 전체 경로를 인자로 넘긴다.
                Secure.Launch(path, cplmsc != null ? "\"" + cplmsc + "\"" : arg, sys);
            } catch (Exception ex) {
                MessageBox.Show(this, "「" + title + "」을(를) 열지 못했습니다: " + ex.Message,
                    "Windows 도구", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------- 시작프로그램 (사용/해제) ----------

        private void RefreshStartup() {
            // Does nothing before the tools page is built.
            if (startupList == null) return;
            List<Startup.Item> items;
            // If listing fails, the old rows stay and only the note changes.
            try { items = Startup.List(); }
            catch (Exception e) { startupNote.Text = "목록을 읽지 못했습니다: " + e.Message; return; }
            startupList.BeginUpdate();
            startupList.Items.Clear();
            // Enabled entries first, then by name, ignoring case in the current culture.
            foreach (Startup.Item it in items.OrderBy(x => x.Enabled ? 0 : 1).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) {
                ListViewItem row = new ListViewItem(new[] { it.Enabled ? "사용" : "사용 안 함", it.Name, it.Where, it.Command });
                // The tag keeps the entry so actions can act on it directly.
                row.Tag = it;
                if (!it.Enabled) row.ForeColor = CMuted;
                startupList.Items.Add(row);
            }
            startupList.EndUpdate();
            // The note counts all entries and disabled ones, and adds the admin restriction for
            // normal runs.
            int disabled = items.Count(x => !x.Enabled);
            startupNote.Text = "모두 " + items.Count + "개 (사용 안 함 " + disabled + "개) · 바꾼 내용은 다음 로그온부터 적용됩니다."
                + (Checks.IsAdmin ? "" : "\n일반 권한이라 「모든 사용자」 항목은 바꿀 수 없습니다. 관리자 권한으로 다시 실행하세요.");
        }

        /// <summary>
        /// Collects the entries behind the selected rows and warns when nothing is selected;
        /// callers just return on an empty list.
        /// </summary>
        private List<Startup.Item> SelectedStartup() {
            List<Startup.Item> r = new List<Startup.Item>();
            foreach (ListViewItem row in startupList.SelectedItems) { Startup.Item it = row.Tag as Startup.Item; if (it != null) r.Add(it); }
            // The warning comes from here, so callers do not need their own message.
            if (r.Count == 0) MessageBox.Show(this, "목록에서 항목을 먼저 고르세요.", "시작프로그램", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return r;
        }

        /// <summary>
        /// Entries already in the requested state are skipped silently; admin-only entries without
        /// admin rights and failed changes are collected and reported once after the refresh.
        /// </summary>
        private void SetStartup(bool on) {
            List<Startup.Item> sel = SelectedStartup();
            if (sel.Count == 0) return;
            List<string> locked = new List<string>();
            foreach (Startup.Item it in sel) {
                if (it.Enabled == on) continue;
                if (it.NeedsAdmin && !Checks.IsAdmin) { locked.Add(it.Name + " (관리자 권한 필요)"); continue; }
                try { Startup.SetEnabled(it, on); }
                catch (Exception e) { locked.Add(it.Name + " (" + e.Message + ")"); }
            }
            // The list is refreshed before the failure report so it shows what actually changed.
            RefreshStartup();
            if (locked.Count > 0) MessageBox.Show(this, "바꾸지 못한 항목:\r\n" + string.Join("\r\n", locked.ToArray()), "시작프로그램", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Deletion asks first and, like SetStartup, reports entries it could not remove after
        /// refreshing.
        /// </summary>
        private void DeleteStartup() {
            List<Startup.Item> sel = SelectedStartup();
            if (sel.Count == 0) return;
            // The confirmation lists up to 15 names; 20 selected shows 15 and a line for 5 more.
            string lines = string.Join("\r\n", sel.Take(15).Select(x => "   " + x.Name + "  (" + x.Where + ")").ToArray()) + (sel.Count > 15 ? "\r\n   … 외 " + (sel.Count - 15) + "개" : "");
            // No is the default button for this destructive step.
            if (MessageBox.Show(this, "시작프로그램 " + sel.Count + "개를 목록에서 지울까요?\r\n" + lines + "\r\n\r\n프로그램 자체는 지우지 않지만, 지운 시작 항목은 되돌릴 수 없습니다.\r\n잠시 끄려면 「사용 안 함」을 쓰세요.",
                "시작프로그램 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            List<string> left = new List<string>();
            foreach (Startup.Item it in sel) {
                if (it.NeedsAdmin && !Checks.IsAdmin) { left.Add(it.Name + " (관리자 권한 필요)"); continue; }
                try { Startup.Delete(it); }
                catch (Exception e) { left.Add(it.Name + " (" + e.Message + ")"); }
            }
            RefreshStartup();
            if (left.Count > 0) MessageBox.Show(this, "지우지 못한 항목:\r\n" + string.Join("\r\n", left.ToArray()), "시작프로그램", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // 등록 파일의 위치를 탐색기로 연다(목록 더블클릭·버튼).
        private void OpenStartupLocation() {
            // With no selection, SelectedStartup is called only for its warning message.
            if (startupList == null || startupList.SelectedItems.Count == 0) { SelectedStartup(); return; }
            // Only the first selected row is opened.
            Startup.Item it = startupList.SelectedItems[0].Tag as Startup.Item;
            if (it == null) return;
            string p = Startup.TargetPath(it);
            try {
                // Explorer's /select argument opens the folder with the file highlighted; a
                // missing target is reported instead.
                if (File.Exists(p)) Secure.Launch(Path.Combine(Secure.WindowsDir, "explorer.exe"), "/select,\"" + p + "\"", null);
                else MessageBox.Show(this, "파일을 찾지 못했습니다:\r\n" + p, "시작프로그램", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception e) { MessageBox.Show(this, "열지 못했습니다: " + e.Message, "시작프로그램"); }
        }

        // ---------- 설정 페이지 ----------

        private Control BuildSettingsPage() {
            // Nine info rows are filled by RefreshSettings; the buttons below change local
            // settings and the event-log archive.
            Panel page = ScrollPage(out TableLayoutPanel body);
            TableLayoutPanel info = Card(2);
            info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            setName = InfoRow(info, "PC 이름");
            setTray = InfoRow(info, "창 닫기");
            setLogon = InfoRow(info, "로그온 시 시작");
            setKeep = InfoRow(info, "자동 재실행");
            setUpdate = InfoRow(info, "자동 업데이트");
            setCond = InfoRow(info, "실행 중 업데이트");
            setRights = InfoRow(info, "실행 권한");
            setServer = InfoRow(info, "서버");
            setEnv = InfoRow(info, "실행 환경");
            foreach (Control c in info.Controls) c.Margin = new Padding(0, S(4), S(16), S(4));
            body.Controls.Add(info);

            // 로컬 설정(PC 이름·자동 실행) + 오류 기록 — 업데이트는 관리 콘솔(PCM)에서
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                Margin = new Padding(0), BackColor = CBg };
            AddButton(row, "PC 이름 지정...", () => { ShowNameDialog(); RefreshSettings(); });
            // Kept in a field so RefreshSettings can disable it under PE.
            autoRunButton = AddButton(row, "자동 실행 설정...", () => { ShowAutoRunDialog(); RefreshSettings(); });
            AddButton(row, "오류 기록 지우기...", ClearErrorLogs);
            AddButton(row, "보관한 오류 기록...", ShowErrorArchives);
            body.Controls.Add(row);
            body.Controls.Add(Txt("오류 기록 지우기는 Windows 이벤트 로그의 '응용 프로그램'과 '시스템' 로그를 통째로 비웁니다. 「PCC 보관함에 남기고 지우기」를 고르면 지운 기록을 보관해 두었다가, 「보관한 오류 기록」에서 지운 뒤 생긴 오류와 비교할 수 있습니다(재발·새로 생김·사라짐).", CMuted));
            return page;
        }

        /// <summary>
        /// Rereads each setting label from its source every time it runs.
        /// </summary>
        private void RefreshSettings() {
            // setTray serves as the sign that the settings page has been built.
            if (setTray == null) return;
            bool pe = Checks.IsWindowsPE;
            setName.Text = NameText();
            // 닫기는 항상 트레이로 숨긴다(종료는 트레이 아이콘 메뉴의 「종료」). PE에서는 닫으면 종료.
            setTray.Text = closeToTray ? "트레이로 숨김 (항상) — 종료는 트레이 아이콘 메뉴 「종료」" : "닫으면 종료 (PE)";
            // Under PE both auto-run rows say they are unused.
            setLogon.Text = pe ? "PE에서는 사용 안 함" : (AutoRun.Tray ? "켜짐 — 로그온하면 트레이로 시작" : "꺼짐");
            setKeep.Text = pe ? "PE에서는 사용 안 함" : (AutoRun.KeepAlive ? "켜짐 — 꺼지면 1분 안에 다시 실행" : "꺼짐");
            setUpdate.Text = Updater.Disabled ? "꺼짐 (/noupdate 로 실행됨)" : (pe ? "PCC를 시작할 때만 확인 (PE는 재부팅하면 부팅 이미지 버전으로 돌아감)" : "PCC를 시작할 때만 확인");
            setCond.Text = "자동으로 하지 않음 — 관리자가 PCM 「PCC 업데이트」로 올림";
            setRights.Text = Checks.IsAdmin ? "관리자" : "일반 (디스크 상태·온도·원격 지원 설정 등 일부 기능 제한)";
            // 설정 파일의 서버 주소가 거부됐으면 그 사실을 앞에 표시한다.
            setServer.Text = (Uploader.RejectedUrl != null ? "⚠ 설정 파일의 서버 주소 무시(https만, 관리자 실행 때는 기본 서버만) · " : "")
                + (Uploader.Configured ? "설정됨 · " + (Uploader.PollOkTicks > 0 ? "마지막 연결 " + new DateTime(Uploader.PollOkTicks, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm:ss") : "아직 연결 기록 없음") : "설정 없음 (pccheck-server.ini)");
            // The last server contact shown above comes from UTC ticks turned into local time;
            // zero ticks mean no successful poll yet.
            setEnv.Text = pe ? "Windows PE" : "Windows";
            // Under PE the auto-run button is disabled and removed from buttons, so SetBusy(false)
            // never turns it on again.
            if (autoRunButton != null && pe) { autoRunButton.Enabled = false; buttons.Remove(autoRunButton); }
        }

        // ---------- 공통 ----------

        private static bool IsProblem(Row r) { return r.Status == St.Bad || r.Status == St.Warn; }

        /// <summary>
        /// Passes every row before the results page exists or while the all filter is chosen.
        /// </summary>
        private bool PassFilter(Row r) { return showProblems == null || !showProblems.Checked || IsProblem(r); }

        // 점검 전에는 경고로 오해할 숫자를 띄우지 않고 차분한 문구로 시작한다.
        private void UpdateSummary() {
            // Recomputes the results-bar text from allRows, then rebuilds the overview and
            // subtitle, so it is the one refresh point after any row change.
            if (summaryLabel == null) return;
            int bad = allRows.Count(r => r.Status == St.Bad);
            int warn = allRows.Count(r => r.Status == St.Warn);
            // when is empty until a scan has finished, which keeps the first results from showing
            // a time.
            string when = lastScan.HasValue ? "  ·  마지막 점검 " + lastScan.Value.ToString("HH:mm") + (lastScanStopped ? " (중지됨)" : "") : "";
            // No rows yet: a calm muted message instead of counts; 2 bad and 1 warning later reads
            // as both counts in red.
            if (allRows.Count == 0) {
                summaryLabel.Text = busy ? "점검 중..." : "아직 점검 결과가 없습니다 — [기본 점검]을 누르세요";
                summaryLabel.ForeColor = CMuted;
            } else if (bad == 0 && warn == 0) {
                summaryLabel.Text = "문제 없음" + when;
                summaryLabel.ForeColor = Color.FromArgb(22, 128, 61);
            } else {
                List<string> parts = new List<string>();
                if (bad > 0) parts.Add("× 경고 " + bad + "건");
                if (warn > 0) parts.Add("△ 주의 " + warn + "건");
                summaryLabel.Text = string.Join("   ", parts.ToArray()) + when;
                summaryLabel.ForeColor = bad > 0 ? Color.FromArgb(200, 30, 30) : Color.FromArgb(150, 85, 0);
            }
            // Added to any non-empty state; the empty case already says a scan is running.
            if (busy && allRows.Count > 0) summaryLabel.Text += "  ·  작업 중...";
            // The filter buttons show their counts, and the chosen one is bold and blue.
            if (showProblems != null) {
                showProblems.Text = "문제만 보기 (" + (bad + warn) + ")";
                showAll.Text = "전체 보기 (" + allRows.Count + ")";
                // 선택된 쪽을 글씨색·굵기로도 구분한다 (빨강/노랑/초록 신호 색은 건드리지 않음)
                showAll.Font = new Font(Font, showAll.Checked ? FontStyle.Bold : FontStyle.Regular);
                showProblems.Font = new Font(Font, showProblems.Checked ? FontStyle.Bold : FontStyle.Regular);
                showAll.ForeColor = showAll.Checked ? CBlue : CText;
                showProblems.ForeColor = showProblems.Checked ? CBlue : CText;
            }
            // Every summary update also rebuilds the overview page.
            RebuildOverview();
            if (pageSub != null) pageSub.Text = PageSubText();
        }

        // 필터에 맞는 행으로 목록을 다시 채우고 선택은 유지한다.
        private void ApplyFilter() {
            // Remembers the selected row by reference, rebuilds all items from allRows through
            // MakeItem, and reselects the new item for that row if it still passes the filter.
            Row selected = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as Row : null;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (Row r in allRows) {
                if (!PassFilter(r)) continue;
                ListViewItem it = MakeItem(r);
                list.Items.Add(it);
                // Reference comparison, because rows are not compared by value.
                if (ReferenceEquals(r, selected)) { it.Selected = true; it.Focused = true; }
            }
            list.EndUpdate();
            // Scrolls the kept selection into view after the rebuild.
            if (list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();
        }

        // 서버 연결 상태(연결됨/연결 안 됨) — 아래 표시줄에 표시
        private void UpdateInfo() {
            // Does nothing until the status bar exists.
            if (infoLabel == null) return;
            string conn;
            if (!Uploader.Configured) conn = "서버: 설정 없음";
            else {
                long okTicks = Uploader.PollOkTicks, failTicks = Uploader.PollFailTicks;
                // Both tick values zero means no poll has finished yet.
                if (okTicks == 0 && failTicks == 0) conn = "서버: 확인 중";
                else {
                    // Connected needs the last success to be at least as recent as the last
                    // failure and under 60 seconds old; a success 70 seconds ago with no failure
                    // shows not connected with that time.
                    bool up = okTicks >= failTicks && (DateTime.UtcNow.Ticks - okTicks) < TimeSpan.FromSeconds(60).Ticks;
                    conn = "서버: " + (up ? "연결됨" : "연결 안 됨" + (okTicks > 0 ? " (마지막 " + new DateTime(okTicks, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm") + ")" : ""));
                }
            }
            infoLabel.Text = conn + "  ·  " + (closeToTray ? "닫으면 트레이로 (종료는 트레이 메뉴)" : "닫으면 종료");
        }

        // 내용 칸(두 번째 열)이 창 너비를 채우도록
        private void FitColumns() {
            // Gives the content column the list width minus the other two columns and a small
            // allowance; at scale 1, 900 - 200 - 80 - 4 = 616.
            int w = list.ClientSize.Width - list.Columns[0].Width - list.Columns[2].Width - S(4);
            // Results of 150 scaled pixels or less are ignored, so a narrow list never squeezes
            // the column below that.
            if (w > S(150)) list.Columns[1].Width = w;
        }

        /// <summary>
        /// The single switch for starting and ending a job; both directions refresh the summary.
        /// </summary>
        private void SetBusy(bool on, string message) {
            busy = on;
            Testing = on; // 작업 중임을 다른 곳에서도 알 수 있게 표시
            // Entering busy replaces the cancellation source, so the stop button cancels only the
            // job starting now.
            if (on) { cts.Dispose(); cts = new CancellationTokenSource(); }
            // Every registered button follows busy, including the navigation-free action buttons
            // on all pages.
            foreach (Button b in buttons) b.Enabled = !on;
            UseWaitCursor = on;
            // UseWaitCursor on the form spreads to its children, so the stop button is reset right
            // after to keep a normal cursor.
            stopButton.UseWaitCursor = false;  // 중지 버튼에는 대기 커서를 주지 않음
            stopButton.Enabled = on;
            status.Text = message;
            // The progress bar is reset when a job ends, but kept while it runs.
            if (!on) progress.Value = 0;
            UpdateSummary();
        }

        /// <summary>
        /// Called from worker threads; BeginInvoke queues the update without making the worker
        /// wait.
        /// </summary>
        private void Report(int pct, string message) {
            BeginInvoke((Action)(() => {
                // pct is clamped to 0 to 100, so 130 shows as 100 instead of throwing.
                progress.Value = Math.Max(0, Math.Min(100, pct));
                status.Text = message;
            }));
        }

        /// <summary>
        /// Rows go into allRows in full but into the list only if they pass the current filter.
        /// </summary>
        private void AddRows(List<Row> rows) {
            allRows.AddRange(rows);
            list.BeginUpdate();
            // Batched between BeginUpdate and EndUpdate so the list redraws once.
            foreach (Row r in rows) if (PassFilter(r)) list.Items.Add(MakeItem(r));
            list.EndUpdate();
            UpdateSummary();
        }

        /// <summary>
        /// Builds three columns: item, value with a details hint when details exist, and a marked
        /// status text.
        /// </summary>
        private ListViewItem MakeItem(Row r) {
            // The group is looked up by the row's Group, which must be one of the names registered
            // in groups.
            ListViewItem it = new ListViewItem(r.Item, groups[r.Group]) { UseItemStyleForSubItems = false, Tag = r };
            it.SubItems.Add(r.Details != null ? r.Value + "   ▶ 더블클릭(Enter)하여 상세 보기" : r.Value);
            string mark = r.Status == St.Bad ? "× " : r.Status == St.Warn ? "△ " : "";
            ListViewItem.ListViewSubItem stSub = it.SubItems.Add(mark + PcCheck.Report.StatusText(r.Status));
            // The whole row is tinted by status, and the status cell gets its own bold colour;
            // per-subitem colours only work because UseItemStyleForSubItems is off.
            Color bg = r.Status == St.Bad ? CBadBg
                : r.Status == St.Warn ? Color.FromArgb(255, 247, 228) : Color.White;
            foreach (ListViewItem.ListViewSubItem sub in it.SubItems) sub.BackColor = bg;
            stSub.ForeColor = r.Status == St.Ok ? Color.FromArgb(22, 128, 61)
                : r.Status == St.Warn ? Color.FromArgb(180, 100, 0)
                : r.Status == St.Bad ? Color.FromArgb(200, 30, 30) : Color.Gray;
            stSub.Font = new Font(Font, FontStyle.Bold);
            return it;
        }

        /// <summary>
        /// Removes the group's rows from allRows and the list, then refreshes the summary.
        /// </summary>
        private void RemoveGroupRows(string group) {
            allRows.RemoveAll(r => r.Group == group);
            // The group's items are copied before removal, since removing changes the group's
            // collection.
            foreach (ListViewItem it in groups[group].Items.Cast<ListViewItem>().ToList()) list.Items.Remove(it);
            UpdateSummary();
        }

        /// <summary>
        /// Clears every group owned by a scan step, then runs the steps in order on a background
        /// thread; rows in other groups remain.
        /// </summary>
        private void RunScan() {
            if (busy) return;
            // Stale scan rows are removed before going busy, so a stopped scan shows only this
            // run's results.
            foreach (Step s in Checks.Steps) RemoveGroupRows(s.Group);
            SetBusy(true, "점검 중...");
            // The token is taken after SetBusy, which has just created the new source.
            CancellationToken ct = cts.Token;
            Thread t = new Thread(() => {
                for (int i = 0; i < Checks.Steps.Length && !ct.IsCancellationRequested; i++) {
                    Step s = Checks.Steps[i];
                    // Progress is the share of steps started; with 8 steps, step i = 3 reports
                    // 37%.
                    Report(i * 100 / Checks.Steps.Length, s.Group + " 확인 중...");
                    List<Row> rows = Checks.Safe(s);
                    if (ct.IsCancellationRequested) break;   // 중지 후 끝난 항목의 결과는 추가하지 않음
                    // Each step's rows are appended as soon as they arrive, so the list fills
                    // while the scan runs.
                    BeginInvoke((Action)(() => AddRows(rows)));
                }
                // Queued after every AddRows call, so it runs after the last rows were added and
                // then ends the job.
                BeginInvoke((Action)(() => {
                    lastScan = DateTime.Now;
                    lastScanStopped = ct.IsCancellationRequested;
                    SetBusy(false, ct.IsCancellationRequested
                        ? "점검 중지됨 — 완료된 항목까지만 표시"
                        : "점검 완료 — " + PcCheck.Report.Summary(allRows));
                }));
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs one test on a background thread with Report for progress and the job's token.
        /// </summary>
        private void RunTest(string name, Func<Action<int, string>, CancellationToken, List<Row>> test) {
            if (busy) return;
            SetBusy(true, name + " 준비 중...");
            CancellationToken ct = cts.Token;
            Thread t = new Thread(() => {
                List<Row> rows;
                // Any exception becomes one warning row named after the test, so the job still
                // ends normally.
                try { rows = test(Report, ct); }
                catch (Exception e) {
                    rows = new List<Row> { new Row("테스트 결과", name, "실패: " + e.Message, St.Warn) };
                }
                // Test rows are appended like scan rows, so they keep their group through later
                // scans.
                BeginInvoke((Action)(() => {
                    AddRows(rows);
                    SetBusy(false, name + (ct.IsCancellationRequested ? " 중지됨" : " 완료 — " + PcCheck.Report.Summary(rows)));
                    // 결과는 점검 결과 페이지의 「테스트 결과」 그룹에 남는다.
                    // 테스트 페이지에서 실행했으면 결과 페이지로 바로 보낸다.
                    if (currentPage == 2 && rows.Count > 0) ShowPage(1);
                    // Only scrolls when the list has items, since a filtered list can be empty.
                    if (rows.Count > 0 && list.Items.Count > 0)   // 테스트 결과는 맨 아래에 이어 붙음
                        list.EnsureVisible(list.Items.Count - 1);
                }));
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Opens details only for a selected row that has them.
        /// </summary>
        private void ShowDetails() {
            if (list.SelectedItems.Count == 0) return;
            Row r = list.SelectedItems[0].Tag as Row;
            if (r == null || r.Details == null) return;
            OpenDetails(r);
        }

        // GPU 의 버스 인터페이스 행만 「부하 걸고 PCIe 확인」 버튼이 붙어, 창을 닫으면 바로 부하 확인을 돌릴 수 있다.
        private void OpenDetails(Row r) {
            // Only the bus interface row of the graphics card group gets the extra load button.
            bool withLoad = (r.Item ?? "").Trim() == "버스 인터페이스" && r.Group == "그래픽카드";
            DialogResult dr;
            using (DetailForm d = new DetailForm(r.Item + " — 상세 내용", r.Details, Font, scale, withLoad ? "부하 걸어 PCIe 확인 (20초)" : null))
                dr = d.ShowDialog(this);
            // A Retry result starts the load test after the dialog has closed and been disposed.
            if (withLoad && dr == DialogResult.Retry) RunPcieLoad();
        }

        /// <summary>
        /// Unlike the other entry points it explains why nothing happens while busy.
        /// </summary>
        private void RunPcieLoad() {
            if (busy) { MessageBox.Show(this, "다른 점검·테스트가 진행 중입니다. 끝난 뒤 다시 눌러 주세요.", "PCIe 부하 확인", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            RunTest("PCIe 부하 확인 (20초)", (p, ct) => Tests.PcieLoad(20, p, ct));
        }

        // 디스크 선택 → 확인 → 검사 순으로 진행한다.
        private void RunDiskTest() {
            // Runs through disk choice, confirmation and then the test, stopping quietly at any
            // cancel.
            if (busy) return;
            List<DiskTarget> targets = Checks.DiskTargets();
            if (targets.Count == 0) { MessageBox.Show(this, "테스트할 저장장치를 찾지 못했습니다.", "저장장치 테스트", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // 시스템(부팅) 디스크를 기본 선택으로
            string sys = Path.GetPathRoot(Secure.SystemDir).TrimEnd('\\');
            DiskTarget target;
            // The root of the system directory, trimmed of its backslash (for example C:), is
            // passed as the default choice.
            using (DiskSelectForm form = new DiskSelectForm(targets, sys, Font, scale)) {
                if (form.ShowDialog(this) != DialogResult.OK || form.Selected == null) return;
                target = form.Selected;
            }
            string msg = target.Display + "\n\n" +
                "• SMART 건강 상태(수명·오류·온도)를 확인합니다.\n";
            // The confirmation text depends on whether the disk already has a drive letter.
            if (target.VolumeRoot != null) {
                msg += "• 임시 파일에 데이터를 쓰고 다시 읽어 손상 여부와 속도를 측정합니다 (최대 약 1GB, 끝나면 자동 삭제).\n" +
                       "  기존 파일은 건드리지 않습니다.\n";
            } else {
                msg += "• 드라이브 문자가 없어, 임시로 드라이브 문자를 붙여 쓰기/읽기 검사를 한 뒤 자동으로 해제합니다.\n" +
                       "  임시 파일만 쓰고 지우며 기존 파일은 건드리지 않습니다.\n" +
                       "  쓰기 가능한 파일시스템이 없으면(RAW·Linux·Mac 등) 읽기 전용 표면 검사만 합니다.\n";
            }
            msg += "• 1~3분 정도 걸릴 수 있고, 진행 중 [중지]로 멈출 수 있습니다.\n\n시작할까요?";
            if (MessageBox.Show(this, msg, "저장장치 테스트",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Copies the chosen target so the test delegate captures a local that no longer
            // changes.
            DiskTarget t = target;
            RunTest("저장장치 테스트 (디스크 " + t.Number + ")", (p, ct) => Tests.Disk(t, p, ct));
        }

        /// <summary>
        /// Needs admin rights and one confirmation, plus a second one when another server is
        /// already registered, before going busy.
        /// </summary>
        private void RunRemoteSetup() {
            if (busy) return;
            if (!Checks.IsAdmin) {
                MessageBox.Show(this, "원격 지원 설정에는 관리자 권한이 필요합니다. 프로그램을 관리자로 다시 실행하세요.", "원격 지원 설정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Declining here leaves the machine unchanged.
            if (MessageBox.Show(this,
                "이 PC에 원격 지원(RustDesk)을 설치·구성하고 우리 서버(remote.helpdesk.example)에 등록합니다.\n" +
                "• 미설치 시 자동 설치 (1~2분)\n• 백그라운드 서비스로 실행 (창은 뜨지 않음)\n" +
                "• 무인 접속 비밀번호 자동 설정\n• 설정 후 서버로 전송되어 대시보드에서 원격 접속 가능\n\n계속할까요?",
                "원격 지원 설정", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // 다른 서버에 등록된 상태면 덮어쓰기 전에 한 번 더 확인한다(예고 없이 서버를 바꾸지 않는다).
            {
                // A null result means no other server to warn about; the warning defaults to No.
                string other = Remote.OtherServer();
                if (other != null &&
                    MessageBox.Show(this,
                        "이 PC의 RustDesk 는 지금 다른 서버(" + other + ")에 등록되어 있습니다." +
                        (other.StartsWith("portal.helpdesk.example", StringComparison.OrdinalIgnoreCase) ? " (portal.helpdesk.example 원격 포털)" : "") +
                        "\n\n계속하면 remote.helpdesk.example 로 바뀌고 무인 접속 비밀번호도 바뀌어,\n" + other + " 쪽에서는 이 PC에 더 이상 접속할 수 없습니다.\n\n그래도 바꿀까요?",
                        "원격 지원 설정 — 다른 서버 사용 중", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }
            // Remote setup holds the busy state, so scans and tests wait until it ends.
            SetBusy(true, "원격 지원 설정 중...");
            // A copy of allRows is taken on the UI thread so the worker never reads the live list.
            List<Row> rows = new List<Row>(allRows);
            Thread t = new Thread(() => {
                string msg;
                try {
                    msg = Remote.Setup(Report, false);
                    // The upload after setup is best effort; a failure only leaves out the sent
                    // note.
                    if (Uploader.Configured && rows.Count > 0) {
                        try { Uploader.Send(rows); msg += " · 서버 전송됨"; } catch { }
                    }
                } catch (Exception e) { msg = "실패: " + e.Message; }
                // The remote page is refreshed only if it is still open.
                BeginInvoke((Action)(() => { SetBusy(false, msg); if (currentPage == 3) RefreshRemote(); }));
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Sends a snapshot of all rows; it refuses before any scan and when no server is
        /// configured.
        /// </summary>
        private void RunSend() {
            if (busy) return;
            if (allRows.Count == 0) {
                MessageBox.Show(this, "먼저 [기본 점검]을 실행한 뒤 전송하세요.", "서버로 전송", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!Uploader.Configured) {
                MessageBox.Show(this,
                    "서버 설정이 없습니다.\n\nPCCheck.exe 와 같은 폴더에 'pccheck-server.ini' 파일을 만들고 아래처럼 적으세요:\n\n" +
                    "url=https://remote.helpdesk.example/api/report\napikey=서버에서_발급한_API_키\n\n" +
                    "(API 키는 서버 /root/pccheck-credentials.txt 의 api_key 값)",
                    "서버로 전송", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The status shows the target URL while sending.
            SetBusy(true, "서버로 전송 중... (" + Uploader.Url + ")");
            // A copy is sent, so rows added meanwhile do not change the upload.
            List<Row> rows = new List<Row>(allRows);
            Thread t = new Thread(() => {
                string msg;
                try {
                    string res = Uploader.Send(rows);
                    // Success is judged by the raw response containing "ok":true; any other
                    // response is shown as is.
                    msg = res.Contains("\"ok\":true") ? "서버 전송 완료 — " + res : "서버 응답: " + res;
                } catch (Exception e) { msg = "전송 실패: " + e.Message; }
                BeginInvoke((Action)(() => SetBusy(false, msg)));
            });
            t.IsBackground = true;
            t.Start();
        }

        private void OpenMdsched() {
            // PC를 다시 시작하는 도구라 실행 전에 한 번 묻는다
            if (MessageBox.Show(this, "Windows 메모리 진단은 PC를 다시 시작해서 메모리 전체를 검사합니다 (10분~1시간).\n다음 창에서 '지금 다시 시작' 또는 '다음에 시작할 때 검사'를 고를 수 있습니다.\n\n계속할까요?",
                "Windows 메모리 진단", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            // The tool path comes from Secure.Tool, and launch errors are shown in a message box.
            try { Secure.Launch(Secure.Tool("mdsched.exe"), "", null); }
            catch (Exception ex) { MessageBox.Show(this, "실행하지 못했습니다: " + ex.Message, "오류"); }
        }

        /// <summary>
        /// Offers a default file name made of the machine name and the current local time.
        /// </summary>
        private void SaveReport() {
            using (var dlg = new SaveFileDialog()) {
                dlg.Filter = "텍스트 파일 (*.txt)|*.txt";
                dlg.FileName = "PC점검_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                try { File.WriteAllText(dlg.FileName, PcCheck.Report.Build(allRows), new UTF8Encoding(true)); }
                catch (Exception ex) { MessageBox.Show(this, "저장하지 못했습니다: " + ex.Message, "오류"); return; }
                status.Text = "보고서 저장: " + dlg.FileName;
            }
        }

        /// <summary>
        /// Flow: admin check, warning, choice of archive, export or plain clear, optional folder
        /// pick, clearing under a wait cursor, failure report, optional pruning and a fresh scan.
        /// </summary>
        private void ClearErrorLogs() {
            if (busy) return;
            if (!Checks.IsAdmin) {
                MessageBox.Show(this, "오류 기록을 지우려면 관리자 권한이 필요합니다.\n프로그램을 관리자 권한으로 다시 실행해 주세요.",
                    "오류 기록 지우기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // No is the default button, since clearing cannot be undone.
            DialogResult r = MessageBox.Show(this,
                "Windows 이벤트 로그의 '응용 프로그램'과 '시스템' 로그를 비웁니다.\n\n" +
                "• 여기서 보이는 프로그램 충돌·서비스 오류·하드웨어 오류(WHEA)·디스크 오류·블루스크린 기록이 모두 사라집니다.\n" +
                "• Windows는 오류만 골라서 지우는 기능이 없어, 두 로그의 정상 기록도 함께 지워집니다.\n" +
                "• 한 번 지우면 되돌릴 수 없습니다 (다음 단계에서 PCC 보관함에 남기거나 백업할 수 있습니다).\n\n계속할까요?",
                "오류 기록 지우기", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;

            // 보관 방식을 묻는다: PCC 보관함(권장) / .evtx 백업 파일로 내보내기 / 그냥 지우기
            int mode;
            string memo;
            // Modal choice of how to keep the old records; only OK continues.
            using (Form p = new Form { Text = "오류 기록 지우기 — 보관", FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                    ClientSize = new Size(S(500), S(290)), Font = Font, ShowIcon = false }) {
                RadioButton rbArchive = new RadioButton { Text = "PCC 보관함에 남기고 지우기 (권장)", Checked = true, Left = S(16), Top = S(14), Width = S(470), Height = S(26) };
                Label noteA = new Label { Text = "나중에 「보관한 오류 기록」에서 지운 뒤 생긴 오류와 비교할 수 있습니다.", Left = S(36), Top = S(40), Width = S(450), Height = S(22), ForeColor = Color.DimGray };
                Label memoLbl = new Label { Text = "메모(선택):", Left = S(36), Top = S(70), Width = S(90), Height = S(22) };
                TextBox memoBox = new TextBox { Left = S(126), Top = S(67), Width = S(360), MaxLength = 100 };
                Label memoHint = new Label { Text = "예) RAM 교체 전, 그래픽 드라이버 재설치 전", Left = S(126), Top = S(94), Width = S(360), Height = S(22), ForeColor = Color.DimGray };
                RadioButton rbExport = new RadioButton { Text = "폴더를 골라 백업 파일(.evtx)만 저장하고 지우기", Left = S(16), Top = S(128), Width = S(470), Height = S(26) };
                RadioButton rbClear = new RadioButton { Text = "백업 없이 바로 지우기", Left = S(16), Top = S(160), Width = S(470), Height = S(26) };
                Label dir = new Label { Text = "보관 위치: " + ErrorArchive.Root, Left = S(16), Top = S(196), Width = S(470), Height = S(36), ForeColor = Color.DimGray };
                Button ok = new Button { Text = "지우기", DialogResult = DialogResult.OK, Left = S(300), Top = S(242), Width = S(90), Height = S(32) };
                Button cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Left = S(396), Top = S(242), Width = S(90), Height = S(32) };
                // The memo box is enabled only while the archive option is chosen.
                rbArchive.CheckedChanged += (s, e) => memoBox.Enabled = rbArchive.Checked;
                p.Controls.AddRange(new Control[] { rbArchive, noteA, memoLbl, memoBox, memoHint, rbExport, rbClear, dir, ok, cancel });
                p.AcceptButton = ok;
                p.CancelButton = cancel;
                p.Shown += (s, e) => memoBox.Focus();
                if (p.ShowDialog(this) != DialogResult.OK) return;
                // mode 0 archives, 1 exports .evtx files, 2 clears without backup.
                mode = rbArchive.Checked ? 0 : (rbExport.Checked ? 1 : 2);
                memo = memoBox.Text;
            }

            // Stays null unless export mode is chosen and a folder is picked; cancelling the
            // folder stops everything.
            string exportDir = null;
            if (mode == 1) {
                using (FolderBrowserDialog fb = new FolderBrowserDialog()) {
                    fb.Description = "백업 파일(.evtx)을 저장할 폴더를 고르세요";
                    if (fb.ShowDialog(this) != DialogResult.OK) return;
                    exportDir = fb.SelectedPath;
                }
            }

            List<string> fail = new List<string>();
            ErrorArchive.Summary saved = null;
            // One timestamp for all backups of this run, so the exported files share a suffix.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
            // Clearing runs on the UI thread; the wait cursor is reset in finally even if
            // something throws.
            UseWaitCursor = true;
            try {
                if (mode == 0) {
                    // Archive mode leaves all clearing to ErrorArchive.Create, which returns its
                    // own failure list through out.
                    try { saved = ErrorArchive.Create(memo, Updater.Current, out fail); }
                    catch (Exception e) { fail.Add("보관 폴더: " + e.Message); }
                } else foreach (string log in ErrorArchive.Logs) {
                    // Export and plain modes clear each log in ErrorArchive.Logs separately, so
                    // one failed log does not stop the next.
                    try {
                        if (exportDir != null) {
                            // 백업은 .evtx로 저장. 같은 이름의 파일이 있으면 먼저 지운다.
                            string path = Path.Combine(exportDir, log + "_" + stamp + ".evtx");
                            // An existing file of the same name is deleted first, so the export
                            // does not collide with it.
                            if (File.Exists(path)) File.Delete(path);
                            // ClearLog with a path saves the log to that file before clearing it.
                            EventLogSession.GlobalSession.ClearLog(log, path);
                        } else EventLogSession.GlobalSession.ClearLog(log);
                    } catch (Exception e) { fail.Add(log + " 로그: " + e.Message); }
                }
            } finally { UseWaitCursor = false; }

            // Failures are listed together after all logs have been tried.
            if (fail.Count > 0) MessageBox.Show(this, "일부 로그를 지우지 못했습니다:\n\n" + string.Join("\n", fail), "오류 기록 지우기", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Pruning is offered only after a successful archive.
            if (saved != null) PruneErrorArchives();
            status.Text = fail.Count == 0
                ? "오류 기록을 지웠습니다" + (saved != null ? " (PCC 보관함에 보관 — 설정 「보관한 오류 기록」에서 비교)" : (exportDir != null ? " (백업 폴더: " + exportDir + ")" : "")) + " — 다시 점검합니다"
                : "일부 로그만 지웠습니다 — 다시 점검합니다";
            // A new scan follows so the window reflects the emptied logs.
            RunScan();
        }

        // 보관본이 11개 이상이면 오래된 것부터 지운다(용량 관리). 삭제 전에 묻는다.
        private void PruneErrorArchives() {
            // Nothing happens while the count is within ErrorArchive.Keep.
            List<ErrorArchive.Summary> all = ErrorArchive.List();
            if (all.Count <= ErrorArchive.Keep) return;
            // Entries after the first Keep of the returned list are offered for deletion; 13
            // archives with a Keep of 10 would offer the last 3.
            List<ErrorArchive.Summary> old = all.Skip(ErrorArchive.Keep).ToList();
            if (MessageBox.Show(this,
                "보관한 오류 기록이 " + all.Count + "개입니다. 오래된 " + old.Count + "개를 지울까요?\n\n" +
                string.Join("\n", old.Select(x => x.ClearedAt.ToString("yyyy-MM-dd HH:mm") + (x.Memo != null ? "  " + x.Memo : "")).ToArray()),
                "보관한 오류 기록", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Each directory is deleted recursively; errors are ignored so the rest are still
            // tried.
            foreach (var x in old) { try { Directory.Delete(x.Dir, true); } catch { } }
        }

        // 지우기 전 30일 요약을 보관해 둔 뒤 생긴 오류와 비교한다(재발 / 새로 생김 / 사라짐).
        private void ShowErrorArchives() {
            // Shows the hidden window first so the dialog has a visible owner.
            if (!Visible) ShowFromTray();
            using (Form f = new Form { Text = "보관한 오류 기록", StartPosition = FormStartPosition.CenterParent,
                    ClientSize = new Size(S(900), S(660)), MinimizeBox = false, ShowIcon = false, Font = Font }) {
                // diffs holds the latest comparison result for this dialog.
                List<ErrorArchive.Diff> diffs = null;
                // Generation counter for comparisons; each new run, deletion and closing bumps it
                // so late results are dropped.
                int compareGen = 0;
                // Six rows: lead text, archive list, action buttons, comparison heading,
                // comparison list and detail text; the three lists share the height left by the
                // auto-sized rows as 22, 48 and 30 percent.
                TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(S(12)) };
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 22));
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 30));

                Label lead = new Label { AutoSize = true, MaximumSize = new Size(S(870), 0), ForeColor = CMuted,
                    Margin = new Padding(0, 0, 0, S(6)),
                    Text = "「오류 기록 지우기」에서 PCC 보관함에 남긴 기록입니다. 하나를 고르고 「지금과 비교」를 누르면, " +
                           "지우기 직전 30일 오류와 지운 뒤 지금까지 생긴 오류를 같은 기준으로 비교합니다." };
                ListView arch = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, GridLines = true };
                arch.Columns.Add("지운 시각", S(150));
                arch.Columns.Add("메모", S(300));
                arch.Columns.Add("지우기 전 30일 오류", S(150));
                arch.Columns.Add("지운 뒤 경과", S(140));
                arch.Columns.Add("PCC", S(70));
                FlowLayoutPanel acts = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, S(6), 0, S(6)) };
                Func<string, Button> act = t => { Button b = new Button { Text = t, AutoSize = true, FlatStyle = FlatStyle.System, Margin = new Padding(0, 0, S(6), 0) }; acts.Controls.Add(b); return b; };
                Button bCompare = act("지금과 비교"), bViewer = act("이벤트 뷰어로 열기 (시스템 로그)"), bFolder = act("폴더 열기"), bDelete = act("보관본 삭제");
                Label head = new Label { AutoSize = true, MaximumSize = new Size(S(870), 0), Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, S(4), 0, S(4)), Text = "비교 결과" };
                ListView cmp = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, GridLines = true };
                cmp.Columns.Add("항목", S(220));
                cmp.Columns.Add("지우기 전 30일", S(130));
                cmp.Columns.Add("지운 뒤", S(130));
                cmp.Columns.Add("하루 평균 (전 → 후)", S(170));
                cmp.Columns.Add("판정", S(150));
                TextBox detail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Margin = new Padding(0, S(6), 0, 0),
                    Text = "비교 결과에서 항목을 고르면 원인별 건수가 여기에 나옵니다." };
                FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(S(8)), BackColor = Color.FromArgb(243, 246, 248) };
                Button btnClose = new Button { Text = "닫기", AutoSize = true, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.System };
                bottom.Controls.Add(btnClose);
                f.CancelButton = btnClose;

                root.Controls.Add(lead, 0, 0);
                root.Controls.Add(arch, 0, 1);
                root.Controls.Add(acts, 0, 2);
                root.Controls.Add(head, 0, 3);
                root.Controls.Add(cmp, 0, 4);
                root.Controls.Add(detail, 0, 5);
                f.Controls.Add(root);
                f.Controls.Add(bottom);

                List<ErrorArchive.Summary> all = new List<ErrorArchive.Summary>();
                // Returns the archive behind the selected row, or null with nothing selected.
                Func<ErrorArchive.Summary> selected = () => arch.SelectedItems.Count > 0 ? (ErrorArchive.Summary)arch.SelectedItems[0].Tag : null;
                // All four archive actions need a selection.
                Action updateButtons = () => { bool on = selected() != null; bCompare.Enabled = bViewer.Enabled = bFolder.Enabled = bDelete.Enabled = on; };
                // Reloads the archive rows and selects the first, which raises
                // SelectedIndexChanged and updates the buttons.
                Action reload = () => {
                    all = ErrorArchive.List();
                    arch.BeginUpdate();
                    arch.Items.Clear();
                    foreach (ErrorArchive.Summary x in all) {
                        ListViewItem li = new ListViewItem(x.ClearedAt.ToString("yyyy-MM-dd HH:mm"));
                        li.SubItems.Add(x.Memo ?? "");
                        li.SubItems.Add(x.Before == null ? "요약 없음" : x.Before.Total + "건" + (x.Before.Error != null ? " (일부 못 읽음)" : ""));
                        li.SubItems.Add(ErrorArchive.Elapsed(DateTime.Now - x.ClearedAt));
                        li.SubItems.Add(x.Version ?? "");
                        li.Tag = x;
                        arch.Items.Add(li);
                    }
                    arch.EndUpdate();
                    // With no archives the heading explains how to create one.
                    if (arch.Items.Count > 0) arch.Items[0].Selected = true;
                    else head.Text = "보관한 오류 기록이 없습니다. 설정 「오류 기록 지우기」에서 「PCC 보관함에 남기고 지우기」를 고르면 여기에 쌓입니다.";
                    updateButtons();
                };
                // Runs the after-clearing digest on a worker; compareGen tags each run so only the
                // latest, for a still-open dialog, is shown.
                Action compare = () => {
                    ErrorArchive.Summary s = selected();
                    if (s == null) return;
                    if (s.Before == null) { head.Text = "이 보관본은 요약이 없어 비교할 수 없습니다."; return; }
                    // Taken before the worker starts so the callback can tell whether it is still
                    // the latest run.
                    int gen = ++compareGen;
                    // A snapshot of the archive list is handed to the worker so reload cannot
                    // change it mid-run.
                    List<ErrorArchive.Summary> snapshot = all.ToList();
                    head.Text = s.ClearedAt.ToString("yyyy-MM-dd HH:mm") + " 보관본과 지금을 비교하는 중...";
                    cmp.Items.Clear();
                    detail.Text = "";
                    bCompare.Enabled = false;
                    Task.Factory.StartNew(() => {
                        ErrorArchive.Digest after = null;
                        string err = null;
                        try { after = ErrorArchive.After(s, snapshot); } catch (Exception e) { err = e.Message; }
                        try { f.BeginInvoke((Action)(() => {
                            if (gen != compareGen || f.IsDisposed) return;   // 다른 보관본을 고르거나 창을 닫았으면 버림
                            // Re-enables the compare button that was greyed while the comparison
                            // ran.
                            updateButtons();
                            if (after == null) { head.Text = "비교하지 못했습니다: " + err; return; }
                            // Comparison is done on the UI thread from the archived summary and
                            // the fresh digest.
                            diffs = ErrorArchive.Compare(s.Before, after);
                            TimeSpan gap = DateTime.Now - s.ClearedAt;
                            int bad = diffs.Count(d => d.Status == St.Bad), warn = diffs.Count(d => d.Status == St.Warn);
                            head.Text = s.ClearedAt.ToString("yyyy-MM-dd HH:mm") + (s.Memo != null ? " (" + s.Memo + ")" : "") + " 지운 뒤 " + ErrorArchive.Elapsed(gap) + " — " +
                                        (bad > 0 ? "재발 " + bad + "항목" : "재발 없음") + (warn > 0 ? ", 새로 생김 " + warn + "항목" : "") +
                                        (s.Before.Error != null || after.Error != null ? "  ※ 일부 로그를 읽지 못함: " + (s.Before.Error ?? after.Error) : "");
                            cmp.BeginUpdate();
                            foreach (ErrorArchive.Diff d in diffs) {
                                ListViewItem li = new ListViewItem(d.Name);
                                li.SubItems.Add(d.Before + "건");
                                li.SubItems.Add(d.After + "건");
                                // Daily rates compare the 30-day before count with the after count
                                // over elapsed days; 15 before and 6 after in 2 days shows 0.5 →
                                // 3.0, and under one day only a placeholder appears.
                                li.SubItems.Add(gap.TotalDays < 1 ? "(1일 지나면 표시)" : (d.Before / 30.0).ToString("0.0") + " → " + (d.After / gap.TotalDays).ToString("0.0"));
                                li.SubItems.Add(d.Verdict);
                                // Rows are tinted by status; OK rows that had errors before get
                                // the green background.
                                li.BackColor = d.Status == St.Bad ? CBadBg : d.Status == St.Warn ? CWarnBg : (d.Before > 0 ? CGreenBg : Color.White);
                                if (d.Status == St.Bad) li.ForeColor = CBad;
                                li.Tag = d;
                                cmp.Items.Add(li);
                            }
                            cmp.EndUpdate();
                            detail.Text = "비교 결과에서 항목을 고르면 원인별 건수가 여기에 나옵니다." + Environment.NewLine + Environment.NewLine +
                                          "· 재발: 지우기 전과 같은 원인(이벤트 ID·디스크 번호·프로그램/서비스 이름·블루스크린 코드)이 지운 뒤에도 나옴" + Environment.NewLine +
                                          "· 새로 생김: 지우기 전엔 없던 오류 / 다른 원인으로 발생: 같은 항목이지만 원인이 다름" + Environment.NewLine +
                                          "· 사라짐: 지우기 전엔 있었으나 지운 뒤엔 없음 (지운 뒤 기간이 짧으면 판단하기 이릅니다)";
                        })); } catch (InvalidOperationException) { }
                    });
                };
                // Selection changes only update the buttons; comparing needs a double-click or the
                // button.
                arch.SelectedIndexChanged += (s, e) => updateButtons();
                arch.DoubleClick += (s, e) => compare();
                bCompare.Click += (s, e) => compare();
                // Selecting a comparison row shows its per-cause detail text.
                cmp.SelectedIndexChanged += (s, e) => { if (cmp.SelectedItems.Count > 0) detail.Text = ((ErrorArchive.Diff)cmp.SelectedItems[0].Tag).Detail; };
                bViewer.Click += (s, e) => {
                    ErrorArchive.Summary x = selected();
                    if (x == null) return;
                    // Only the archived System log is opened in the viewer.
                    string path = Path.Combine(x.Dir, "System.evtx");
                    // Opens the saved file in Event Viewer through mmc with the /l: option
                    // pointing at it.
                    try { Secure.Launch(Secure.Tool("mmc.exe"), "\"" + Secure.Tool("eventvwr.msc") + "\" /l:\"" + path + "\"", null); }
                    catch (Exception ex) { MessageBox.Show(f, "열지 못했습니다: " + ex.Message, "보관한 오류 기록"); }
                };
                bFolder.Click += (s, e) => {
                    ErrorArchive.Summary x = selected();
                    if (x == null) return;
                    try { Secure.Launch(Path.Combine(Secure.WindowsDir, "explorer.exe"), "\"" + x.Dir + "\"", null); }
                    catch (Exception ex) { MessageBox.Show(f, "열지 못했습니다: " + ex.Message, "보관한 오류 기록"); }
                };
                bDelete.Click += (s, e) => {
                    ErrorArchive.Summary x = selected();
                    if (x == null) return;
                    if (MessageBox.Show(f, x.ClearedAt.ToString("yyyy-MM-dd HH:mm") + (x.Memo != null ? " (" + x.Memo + ")" : "") + " 보관본을 지울까요?\n보관한 .evtx 파일도 함께 지워지며 되돌릴 수 없습니다.",
                            "보관본 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    try { Directory.Delete(x.Dir, true); }
                    catch (Exception ex) { MessageBox.Show(f, "지우지 못했습니다: " + ex.Message + (Checks.IsAdmin ? "" : "\n(관리자 권한으로 실행하면 지울 수 있습니다)"), "보관본 삭제"); }
                    // Bumps compareGen so a comparison still running for the deleted archive is
                    // discarded.
                    compareGen++;
                    cmp.Items.Clear();
                    detail.Text = "";
                    head.Text = "비교 결과";
                    reload();
                };
                // On first show the list is loaded and the first archive compared right away.
                f.Shown += (s, e) => { reload(); compare(); };
                // Modal; the form is disposed by the using block once it closes.
                f.ShowDialog(this);
                compareGen++;   // 창을 닫은 뒤 도착한 비교 결과는 버린다
            }
        }
    }
}
