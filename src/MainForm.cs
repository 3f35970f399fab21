/*
 * Runs the hub's single window. The constructor builds the layout, fills the terminal and product
 * lists from saved prefs, and only then attaches handlers, so startup values never trigger saves.
 * The lists are rebuilt under the loading flag for the same reason. Slow calls run through
 * RunAsync, which hands each result back to the UI thread. The callback then updates lastResult,
 * session or profile and redraws through ShowAccount or ShowDetails. The 5 s timer and each
 * monitor toggle re-read runtime data into the runtime map, which ShowDetails reads from.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using static Core;

/// <summary>
/// The hub's window: the sign-in row, the terminals (a tick marks one as monitored), the products,
/// the options and a read-only details box, with the tray icon and the 5 s monitor timer. Every
/// choice is saved in prefs at once. Network work runs on the thread pool and its result comes
/// back to the window through BeginInvoke. Closing the window hides it in the tray; the tray menu
/// exits.
/// </summary>
internal class MainForm : Form
{
    /// <summary>
    /// Shared with the caller and changed in place by every handler; each change is written back
    /// with SessionVault.SavePrefs straight away.
    /// </summary>
    private readonly HubPrefs prefs;
    /// <summary>
    /// Null means signed out. LoadProfile's callback compares against this reference to drop a
    /// result that arrived after a sign-out or a new sign-in.
    /// </summary>
    private SessionData session;
    /// <summary>
    /// Null while a fetch is pending or when signed out; ShowAccount tells these apart from a
    /// fetched profile that is not Authenticated.
    /// </summary>
    private UnifiedProfileState profile;
    /// <summary>
    /// Set by OnSendCode from the backend reply and sent back with the typed code by OnSignIn;
    /// stays empty until a code has been requested.
    /// </summary>
    private string challengeId = "";
    private List<Terminal> terminals = new List<Terminal>();
    /// <summary>
    /// Snapshots keyed by terminal data folder, case-insensitively. The map is rebuilt on every
    /// UpdateRuntime and holds only monitored, ticked rows.
    /// </summary>
    private readonly Dictionary<string, LocalRuntimeSnap> runtime = new Dictionary<string, LocalRuntimeSnap>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The message from the last action (sent code, sign-in, install). ShowDetails prints it at the
    /// top until the next action replaces it.
    /// </summary>
    private string lastResult = "";
    /// <summary>
    /// True while code rebuilds the terminal or product list. ItemChecked and ItemCheck fire during
    /// those rebuilds and must not overwrite prefs.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set only by ExitHub, so OnFormClosing lets that close go through instead of hiding to the
    /// tray.
    /// </summary>
    private bool exiting;

    /// <summary>
    /// Owns the tray icon, its menu and the timer, so Dispose releases them together.
    /// </summary>
    private readonly Container components = new Container();
    private readonly Label emailLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly TextBox emailBox = new TextBox { Width = 220 };
    private readonly Button sendCodeButton = new Button { AutoSize = true };
    private readonly Label codeLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly TextBox codeBox = new TextBox { Width = 80, MaxLength = 6 };
    private readonly Button signInButton = new Button { AutoSize = true };
    private readonly Button signOutButton = new Button { AutoSize = true };
    private readonly Label accountLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
    /// <summary>
    /// Each row's Tag holds its Terminal. Column 3 is the runtime column that UpdateRuntime writes.
    /// </summary>
    internal readonly ListView terminalList = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill };
    private readonly Button refreshButton = new Button { AutoSize = true };
    private readonly Button addFolderButton = new Button { AutoSize = true };
    internal readonly Button installButton = new Button { AutoSize = true };
    /// <summary>
    /// Items are added in Core.Catalog order, so an item index doubles as a catalog index in
    /// OnProductCheck and OnInstall.
    /// </summary>
    private readonly CheckedListBox productList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
    private readonly CheckBox cleanOldBox = new CheckBox { AutoSize = true };
    private readonly CheckBox autoStartBox = new CheckBox { AutoSize = true };
    private readonly CheckBox monitorBox = new CheckBox { AutoSize = true };
    private readonly ComboBox langBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly TextBox details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
    private readonly ToolStripMenuItem openItem = new ToolStripMenuItem();
    private readonly ToolStripMenuItem exitItem = new ToolStripMenuItem();
    private readonly NotifyIcon tray;
    private readonly System.Windows.Forms.Timer monitorTimer;

    public MainForm(HubPrefs prefs)
    {
        this.prefs = prefs;
        tray = new NotifyIcon(components);
        // 5000 ms monitor poll; it runs only while prefs.MonitorEnabled is true.
        monitorTimer = new System.Windows.Forms.Timer(components) { Interval = 5000 };
        ClientSize = new Size(1000, 660);
        StartPosition = FormStartPosition.CenterScreen;

        var signIn = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        signIn.Controls.AddRange(new Control[] { emailLabel, emailBox, sendCodeButton, codeLabel, codeBox, signInButton, signOutButton, accountLabel });
        var terminalButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        terminalButtons.Controls.AddRange(new Control[] { refreshButton, addFolderButton, installButton });
        var terminalPanel = new Panel { Dock = DockStyle.Fill };
        terminalPanel.Controls.Add(terminalList);
        terminalPanel.Controls.Add(terminalButtons);
        var options = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown };
        options.Controls.AddRange(new Control[] { cleanOldBox, autoStartBox, monitorBox, langBox });
        var productPanel = new Panel { Dock = DockStyle.Right, Width = 360 };
        productPanel.Controls.Add(productList);
        productPanel.Controls.Add(options);
        var middle = new Panel { Dock = DockStyle.Top, Height = 330 };
        middle.Controls.Add(terminalPanel);
        middle.Controls.Add(productPanel);
        // Docking is laid out from the last-added control back to the first. So signIn takes the
        // top, middle sits under it, and details fills what is left; the same order places the
        // Fill list above its button row.
        Controls.Add(details);
        Controls.Add(middle);
        Controls.Add(signIn);
        // Four columns are needed because ApplyTexts sets four headers and UpdateRuntime writes
        // SubItems[3]; their text comes from ApplyTexts.
        foreach (int width in new[] { 190, 150, 150, 140 }) terminalList.Columns.Add("", width);

        cleanOldBox.Checked = prefs.CleanOld;
        // Auto-start is read from SessionVault rather than prefs, and toggling it never touches
        // prefs.
        autoStartBox.Checked = SessionVault.IsAutoStartEnabled();
        monitorBox.Checked = prefs.MonitorEnabled;
        langBox.Items.AddRange(new object[] { "中文", "English" });
        // Set before SelectedIndexChanged is hooked, so startup does not run OnLanguageChanged.
        langBox.SelectedIndex = Core.Zh ? 0 : 1;
        tray.Icon = LoadIcon();
        Icon = tray.Icon;
        tray.ContextMenuStrip = new ContextMenuStrip(components);
        tray.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { openItem, exitItem });
        tray.Visible = true;
        ApplyTexts();
        FillProducts();
        Rescan();

        sendCodeButton.Click += OnSendCode;
        signInButton.Click += OnSignIn;
        signOutButton.Click += OnSignOut;
        refreshButton.Click += (s, e) => Rescan();
        addFolderButton.Click += OnAddFolder;
        installButton.Click += OnInstall;
        terminalList.ItemChecked += OnTerminalChecked;
        terminalList.SelectedIndexChanged += (s, e) => ShowDetails();
        productList.ItemCheck += OnProductCheck;
        cleanOldBox.CheckedChanged += (s, e) => { prefs.CleanOld = cleanOldBox.Checked; SessionVault.SavePrefs(prefs); };
        autoStartBox.CheckedChanged += (s, e) => SessionVault.SetAutoStart(autoStartBox.Checked);
        monitorBox.CheckedChanged += OnMonitorChanged;
        langBox.SelectedIndexChanged += OnLanguageChanged;
        tray.DoubleClick += (s, e) => ShowWindow();
        openItem.Click += (s, e) => ShowWindow();
        exitItem.Click += (s, e) => ExitHub();
        monitorTimer.Tick += (s, e) => UpdateRuntime();
        // Starts polling only if monitoring was left on.
        monitorTimer.Enabled = prefs.MonitorEnabled;

        // BeginInvoke needs a window handle. Creating it here lets LoadProfile's callback come
        // back even while the window has never been shown, as when starting in the tray.
        CreateHandle();
        session = SessionVault.LoadSession();
        LoadProfile();
    }

    /// <summary>
    /// Builds the window and tray icon from the logo bytes, or uses the system application icon
    /// when there are none.
    /// </summary>
    private static Icon LoadIcon()
    {
        byte[] logo = Core.LogoBytes();
        if (logo == null) return SystemIcons.Application;
        using (var bmp = new Bitmap(new MemoryStream(logo))) return Icon.FromHandle(bmp.GetHicon());
    }

    /// <summary>
    /// Runs work on a thread-pool thread and queues done with its result onto the UI thread. Only
    /// done may touch controls, so callers copy any control values into locals first.
    /// </summary>
    private void RunAsync<TResult>(Func<TResult> work, Action<TResult> done)
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            TResult result = work();
            BeginInvoke(done, result);
        });
    }

    /// <summary>
    /// Every text comes from T, which picks by Core.Zh, so this runs again after a language change.
    /// </summary>
    private void ApplyTexts()
    {
        Text = "OrderCanvas Hub " + Core.Version;
        tray.Text = Text;
        emailLabel.Text = T("邮箱", "Email");
        sendCodeButton.Text = T("发送验证码", "Send code");
        codeLabel.Text = T("验证码", "Code");
        signInButton.Text = T("登录", "Sign in");
        signOutButton.Text = T("退出登录", "Sign out");
        string[] headers = { T("终端", "Terminal"), T("状态", "Status"), T("账户", "Account"), T("运行状态", "Runtime") };
        for (int i = 0; i < headers.Length; i++) terminalList.Columns[i].Text = headers[i];
        refreshButton.Text = T("刷新", "Refresh");
        addFolderButton.Text = T("添加文件夹", "Add folder");
        installButton.Text = T("安装到所选终端", "Install");
        cleanOldBox.Text = T("清理旧版本", "Clean old versions");
        autoStartBox.Text = T("开机启动", "Start with Windows");
        monitorBox.Text = T("监控勾选的终端", "Monitor ticked terminals");
        openItem.Text = T("打开", "Open");
        exitItem.Text = T("退出", "Exit");
    }

    /// <summary>
    /// Rebuilds the product list in the current language. A non-empty saved selection decides the
    /// ticks; with none saved, a product is ticked when DefaultSelected is set or its code equals
    /// Core.BuildPreselectCode(). For example, with empty prefs and a preselect code matching a
    /// non-default product, that product and the defaults come up ticked.
    /// </summary>
    private void FillProducts()
    {
        loading = true;
        productList.Items.Clear();
        string preselect = Core.BuildPreselectCode();
        foreach (StrategySpec spec in Core.Catalog)
        {
            bool on = prefs.SelectedProducts.Count > 0 ? prefs.SelectedProducts.Contains(spec.Code) : spec.DefaultSelected || spec.Code == preselect;
            productList.Items.Add(T(spec.TitleZh, spec.TitleEn) + "  [" + T(spec.BadgeZh, spec.BadgeEn) + "]", on);
        }
        loading = false;
    }

    /// <summary>
    /// Rescans terminals and rebuilds the list. Selection is carried over by data folder through
    /// Core.Same, since the rows are new objects. Ticks come from prefs.MonitoredDirs.
    /// </summary>
    private void Rescan()
    {
        // Captured before Scan replaces terminals, because the old rows are cleared below.
        var selected = terminalList.SelectedItems.Cast<ListViewItem>().Select(i => ((Terminal)i.Tag).Data).ToList();
        terminals = Core.Scan(prefs.ManualFolders);
        loading = true;
        terminalList.BeginUpdate();
        terminalList.Items.Clear();
        foreach (Terminal t in terminals)
        {
            var item = new ListViewItem(new[] { t.Name, Core.Status(t), t.AccountHint, "" }) { Tag = t };
            item.Checked = prefs.MonitoredDirs.Any(d => Core.Same(d, t.Data));
            terminalList.Items.Add(item).Selected = selected.Any(d => Core.Same(d, t.Data));
        }
        terminalList.EndUpdate();
        loading = false;
        // New rows have empty runtime cells until this fills them.
        UpdateRuntime();
    }

    /// <summary>
    /// Clears the runtime map and reads a fresh snapshot only for ticked rows while monitoring is
    /// on. For a row without a truth file the cell shows just the freshness label. Otherwise it
    /// shows label, equity to two places and currency, e.g. "Live · 1012.50 USD".
    /// </summary>
    private void UpdateRuntime()
    {
        runtime.Clear();
        foreach (ListViewItem item in terminalList.Items)
        {
            Terminal t = (Terminal)item.Tag;
            LocalRuntimeSnap snap = prefs.MonitorEnabled && item.Checked ? Core.ReadLocalRuntime(t) : null;
            if (snap != null) runtime[t.Data] = snap;
            item.SubItems[3].Text = snap == null ? "" : !snap.HasTruthFile ? snap.FreshLabel ?? ""
                : string.Format(CultureInfo.InvariantCulture, "{0} · {1:0.00} {2}", snap.FreshLabel, snap.Equity, snap.Currency);
        }
        ShowDetails();
    }

    /// <summary>
    /// The label has four states: no session, a profile still loading, a profile that failed to
    /// authenticate, and a signed-in email with wallet balance.
    /// </summary>
    private void ShowAccount()
    {
        signOutButton.Enabled = session != null;
        if (session == null) accountLabel.Text = T("未登录", "Not signed in");
        else if (profile == null) accountLabel.Text = T("正在读取账户…", "Loading account…");
        else if (!profile.Authenticated) accountLabel.Text = T("未能读取账户，请重新登录", "Account not available; sign in again");
        else accountLabel.Text = profile.Email + " · " + T("钱包", "Wallet") + " $" + profile.WalletUsd;
        ShowDetails();
    }

    /// <summary>
    /// Rebuilds the details text from the last result, warnings and discovery notes, then each
    /// selected terminal with its runtime snapshot if it is monitored, then the signed-in account's
    /// licences, seats and wallet history.
    /// </summary>
    private void ShowDetails()
    {
        var sb = new StringBuilder();
        if (lastResult.Length > 0) sb.AppendLine(lastResult);
        if (Core.HasDuplicateData(terminals)) sb.AppendLine(T("警告：有终端共用同一个数据目录", "Warning: two terminals share one data folder"));
        foreach (string note in Core.DiscoveryNotes) sb.AppendLine(T("提示：", "Note: ") + note);
        foreach (ListViewItem item in terminalList.SelectedItems)
        {
            Terminal t = (Terminal)item.Tag;
            sb.AppendLine().AppendLine(t.Name + " · " + Core.Status(t));
            sb.AppendLine(T("数据目录：", "Data folder: ") + t.Data);
            sb.AppendLine(T("程序目录：", "Program folder: ") + t.Program);
            foreach (string also in t.Also) sb.AppendLine(T("另见：", "Also: ") + also);
            foreach (string chart in t.OtherCharts) sb.AppendLine(T("旧程序图表：", "Legacy chart: ") + chart);
            LocalRuntimeSnap s;
            // Unmonitored or unticked terminals have no snapshot, so only their folders are shown.
            if (!runtime.TryGetValue(t.Data, out s)) continue;
            sb.AppendLine(s.Platform + " " + s.AccountId + " · " + s.Server + " · " + s.FreshLabel);
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, T("余额 {0:0.00} · 净值 {1:0.00} · 浮动盈亏 {2:0.00} {3} · 持仓 {4}", "Balance {0:0.00} · Equity {1:0.00} · Floating P/L {2:0.00} {3} · Positions {4}"),
                s.Balance, s.Equity, s.FloatingPnl, s.Currency, s.OpenPositionsCount));
            sb.AppendLine(T("已连接：", "Connected: ") + YesNo(s.Connected) + T(" · 允许交易：", " · Trade allowed: ") + YesNo(s.TradeAllowed));
            foreach (EaSlotStatus ea in s.LoadedEas)
                sb.AppendLine("  " + ea.Symbol + " " + ea.Timeframe + " · " + ea.Expert + (string.IsNullOrEmpty(ea.Magic) ? "" : " #" + ea.Magic));
        }
        if (profile != null && profile.Authenticated)
        {
            sb.AppendLine().AppendLine(T("通行证：", "Account: ") + profile.Email + " · " + T("钱包", "Wallet") + " $" + profile.WalletUsd);
            if (profile.XsLicenses.Count == 0) sb.AppendLine(T("暂无授权", "No licences"));
            foreach (UserLicenseItem l in profile.XsLicenses)
                sb.AppendLine(string.Format(T("授权 {0} · {1} · 到期 {2}（剩 {3} 天）· 席位 {4}/{5} · 策略 {6} · 绑定 {7}", "Licence {0} · {1} · expires {2} ({3} days left) · seats {4}/{5} · strategies {6} · bound {7}"),
                    l.PlanLabel, l.State, l.ExpiryDisplay, l.DaysLeft, l.UsedSeats, l.MaxSeats, string.Join(", ", l.StrategyCodes), string.Join(", ", l.BoundLogins)));
            foreach (MtAccountSeat m in profile.OcMtAccounts)
                sb.AppendLine(string.Format(T("MT 席位 {0} {1} · {2} · 到期 {3} · {4}", "MT seat {0} {1} · {2} · expires {3} · {4}"), m.Login, m.DisplayName, m.Plan, m.Expiry, m.Status));
            foreach (WalletTxItem x in profile.Transactions) sb.AppendLine(x.CreatedAt + " · " + x.Type + " · $" + x.AmountUsd + " · " + x.Note);
        }
        // TrimStart drops the blank line that opens the first terminal block when nothing was
        // printed above it.
        string text = sb.ToString().TrimStart();
        // The text is assigned only when it changed. The 5 s timer calls this, and rewriting an
        // unchanged box would move its caret and scroll back to the top.
        if (details.Text != text) details.Text = text;
    }

    private static string YesNo(bool value)
    {
        return value ? T("是", "yes") : T("否", "no");
    }

    /// <summary>
    /// Clears the profile and shows "loading" before fetching. The fetch may update the captured
    /// session through ref. Its result is applied and saved only if session still refers to the
    /// same object when it returns.
    /// </summary>
    private void LoadProfile()
    {
        profile = null;
        ShowAccount();
        SessionData s = session;
        if (s == null) return;
        RunAsync(() => UnifiedApi.FetchFullProfile(s.SessionToken, ref s), p =>
        {
            if (session != s) return;
            profile = p;
            SessionVault.SaveSession(s);
            ShowAccount();
        });
    }

    private void OnSendCode(object sender, EventArgs e)
    {
        string email = emailBox.Text;
        RunAsync(() => UnifiedApi.SendEmailCode(email), r =>
        {
            // A missing challengeId leaves it empty, which counts as failure below even with
            // status 200.
            challengeId = JsonUtil.Str(r.Dict, "challengeId", "");
            lastResult = r.StatusCode == 200 && challengeId.Length > 0 ? T("验证码已发送到 ", "Code sent to ") + UnifiedApi.NormalizeEmailInput(email) : UnifiedApi.FriendlyApiError(r);
            ShowDetails();
        });
    }

    private void OnSignIn(object sender, EventArgs e)
    {
        // Both values are read on the UI thread before the worker starts.
        string challenge = challengeId, code = codeBox.Text;
        RunAsync(() =>
        {
            SessionData s;
            ApiResp r = UnifiedApi.VerifyEmailCode(challenge, code, out s);
            return Tuple.Create(r, s);
        }, result =>
        {
            // A null session means the code was rejected; the reply becomes a readable message.
            if (result.Item2 == null)
            {
                lastResult = UnifiedApi.FriendlyApiError(result.Item1);
                ShowDetails();
                return;
            }
            session = result.Item2;
            SessionVault.SaveSession(session);
            codeBox.Text = "";
            lastResult = T("已登录：", "Signed in: ") + session.Email;
            // Fetches the profile for the new session; lastResult stays on the sign-in message.
            LoadProfile();
        });
    }

    /// <summary>
    /// Saving null clears the stored session (SessionVault.LoadSession returns null for an empty
    /// token, per its tests).
    /// </summary>
    private void OnSignOut(object sender, EventArgs e)
    {
        session = null;
        profile = null;
        SessionVault.SaveSession(null);
        lastResult = T("已退出登录", "Signed out");
        ShowAccount();
    }

    private void OnAddFolder(object sender, EventArgs e)
    {
        using (var dialog = new FolderBrowserDialog { Description = T("选择 MT 终端的数据目录或安装目录", "Choose a terminal's data or program folder") })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            string dir = Core.NormPath(dialog.SelectedPath);
            // Paths are normalised and compared with Core.Same, so picking the same folder twice
            // adds it once.
            if (!prefs.ManualFolders.Any(d => Core.Same(d, dir))) prefs.ManualFolders.Add(dir);
            SessionVault.SavePrefs(prefs);
            Rescan();
        }
    }

    /// <summary>
    /// Installs the ticked products into every selected terminal on a worker thread, one result
    /// line per terminal. When no product is ticked, it installs through the overload without a
    /// product list.
    /// </summary>
    private void OnInstall(object sender, EventArgs e)
    {
        List<Terminal> targets = terminalList.SelectedItems.Cast<ListViewItem>().Select(i => (Terminal)i.Tag).ToList();
        if (targets.Count == 0)
        {
            lastResult = T("请先在列表中选择终端", "Select a terminal in the list first");
            ShowDetails();
            return;
        }
        // Maps checked indices straight to Core.Catalog, relying on FillProducts having added
        // items in catalog order.
        List<StrategySpec> specs = productList.CheckedIndices.Cast<int>().Select(i => Core.Catalog[i]).ToList();
        bool cleanOld = prefs.CleanOld;
        string token = session != null ? session.SessionToken : "";
        UnifiedProfileState account = profile;
        // Disabled until the callback returns, which stops a second install from overlapping.
        installButton.Enabled = false;
        lastResult = T("正在安装…", "Installing…");
        ShowDetails();
        RunAsync(() =>
        {
            var lines = new List<string>();
            bool needsAdmin = false;
            foreach (Terminal t in targets)
            {
                bool admin;
                string error = specs.Count > 0 ? Core.Install(t, specs, cleanOld, token, account, out admin) : Core.Install(t, cleanOld, out admin);
                // A single terminal needing elevation is enough to offer a restart.
                needsAdmin |= admin;
                // Install returns an empty string on success and an error message otherwise.
                lines.Add(t.Name + ": " + (error.Length == 0 ? T("安装完成", "installed") : error));
            }
            return Tuple.Create(string.Join(Environment.NewLine, lines), needsAdmin);
        }, result =>
        {
            installButton.Enabled = true;
            lastResult = result.Item1;
            // The restart is offered only when some target needed admin rights, the process is not
            // already elevated, and the user agrees.
            if (result.Item2 && !Core.IsAdmin()
                && MessageBox.Show(this, T("写入需要管理员权限，是否以管理员身份重新启动？", "Writing needs administrator rights. Restart as administrator?"), Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                try
                {
                    // The runas verb with shell execute asks Windows to start the same executable
                    // elevated; this instance then exits.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath) { Verb = "runas", UseShellExecute = true });
                    ExitHub();
                    return;
                }
                catch (Win32Exception ex)
                {
                    // Refusing the elevation prompt, or a failed start, raises Win32Exception; its
                    // message is appended and the hub stays open.
                    lastResult += Environment.NewLine + ex.Message;
                }
            }
            // Refreshes the status column so newly installed terminals show their new state.
            Rescan();
        });
    }

    private void OnTerminalChecked(object sender, ItemCheckedEventArgs e)
    {
        if (loading) return;
        Terminal t = (Terminal)e.Item.Tag;
        // Removing before adding keeps at most one entry per folder, even when the stored path
        // differs only in form.
        prefs.MonitoredDirs.RemoveAll(d => Core.Same(d, t.Data));
        if (e.Item.Checked) prefs.MonitoredDirs.Add(t.Data);
        SessionVault.SavePrefs(prefs);
        UpdateRuntime();
    }

    private void OnProductCheck(object sender, ItemCheckEventArgs e)
    {
        if (loading) return;
        // ItemCheck fires before the item's state changes, so the clicked index takes e.NewValue
        // while every other index keeps its current state.
        prefs.SelectedProducts = Core.Catalog.Where((spec, i) => i == e.Index ? e.NewValue == CheckState.Checked : productList.GetItemChecked(i)).Select(spec => spec.Code).ToList();
        SessionVault.SavePrefs(prefs);
    }

    private void OnMonitorChanged(object sender, EventArgs e)
    {
        prefs.MonitorEnabled = monitorBox.Checked;
        SessionVault.SavePrefs(prefs);
        monitorTimer.Enabled = prefs.MonitorEnabled;
        UpdateRuntime();
    }

    private void OnLanguageChanged(object sender, EventArgs e)
    {
        prefs.Lang = langBox.SelectedIndex == 0 ? "zh" : "en";
        // Core.Zh must change before the redraws below, because T reads it.
        Core.Zh = prefs.Lang == "zh";
        SessionVault.SavePrefs(prefs);
        ApplyTexts();
        FillProducts();
        Rescan();
        ShowAccount();
    }

    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ExitHub()
    {
        exiting = true;
        tray.Visible = false;
        Application.Exit();
    }

    /// <summary>
    /// A user close hides the window to the tray. A close from ExitHub, or for any reason other
    /// than the user, goes through.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) components.Dispose();
        base.Dispose(disposing);
    }
}
