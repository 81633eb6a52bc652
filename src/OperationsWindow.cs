/*
 * Builds the dark-themed control-center form and its tabbed pages for rules, live traffic,
 * history, statistics, per-application info, remote access, active connections, firewall prompts
 * and the background service. The constructor stores the injected stores and delegates, runs every
 * Build method to create a page, then fills the rules and users grids. A one-second UI timer adds
 * a summed rate sample to the chart and refreshes the Connections and Firewall pages while they
 * are visible; switching tabs triggers the slower loads. Slow reads run through Task.Run behind
 * per-page busy flags and check a shared disposed flag before touching controls. Every rule change
 * passes the full new list to the apply delegate and then redraws the rules grid from the store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ArusLimit;

/// <summary>
/// Keeps no rule list of its own: it reads rules from AdvancedStore and writes them only through
/// the apply delegate, so what the grid shows is always whatever the store holds after apply
/// returns.
/// </summary>
internal sealed class OperationsWindow : Form
{
    /// <summary>
    /// Shared palette. Every control built here takes its colours from these fields, and
    /// ColorColumn maps cell text onto the green, red, cyan, amber and muted entries.
    /// </summary>
    internal static readonly Color UiBackground = Color.FromArgb(17, 23, 33);
    internal static readonly Color UiSurface = Color.FromArgb(27, 36, 49);
    internal static readonly Color UiRaised = Color.FromArgb(38, 50, 66);
    internal static readonly Color UiBorder = Color.FromArgb(48, 61, 77);
    internal static readonly Color UiSelection = Color.FromArgb(43, 77, 113);
    internal static readonly Color UiText = Color.FromArgb(231, 239, 248);
    internal static readonly Color UiMuted = Color.FromArgb(153, 173, 193);
    internal static readonly Color UiAccent = Color.FromArgb(43, 113, 206);
    internal static readonly Color UiCyan = Color.FromArgb(75, 210, 237);
    internal static readonly Color UiAmber = Color.FromArgb(250, 182, 92);
    internal static readonly Color UiGreen = Color.FromArgb(102, 215, 157);
    internal static readonly Color UiRed = Color.FromArgb(255, 125, 135);

    private readonly AdvancedStore advanced;
    private readonly QuotaLedger quotas;
    private readonly TrafficJournal journal;
    private readonly RemoteUsers users;
    /// <summary>
    /// Returns the path of the currently selected application, or null when there is none. It
    /// supplies the default application for new rules, the traffic and connection filters, the
    /// history search and the App Info page.
    /// </summary>
    private readonly Func<string?> selected;
    /// <summary>
    /// Per-application download and upload rates keyed by application. The timer sums every entry
    /// whose key contains the traffic filter text.
    /// </summary>
    private readonly Func<Dictionary<string, (double Download, double Upload)>> rates;
    /// <summary>
    /// Receives the complete replacement rule list, never a delta, so a caller that drops a rule
    /// from the list removes it.
    /// </summary>
    private readonly Action<List<NetworkRule>> apply;
    /// <summary>
    /// Handles remote requests. HandleRemote always calls it on the UI thread, and the rules grid
    /// is redrawn after each call.
    /// </summary>
    private readonly Func<RemoteRequest, RemoteResponse> remoteHandler;
    private readonly Func<bool> isAdmin;
    /// <summary>
    /// May return null when no engine is running. Every use goes through ?. and falls back to an
    /// empty list, so pages stay empty instead of failing.
    /// </summary>
    private readonly Func<LimiterEngine?> currentEngine;
    /// <summary>
    /// Supplies the basic limit rules that are sent together with the advanced rules when the
    /// desktop rule set is pushed to the service.
    /// </summary>
    private readonly Func<LimitRule[]> currentBasic;
    /// <summary>
    /// Set while a connection snapshot is being read. The one-second timer calls RefreshActive on
    /// every tick, so this keeps a slow snapshot from overlapping the next one.
    /// </summary>
    private bool refreshingConnections;

    /// <summary>
    /// The column order here must match the argument order of Rows.Add in RefreshActive.
    /// </summary>
    private readonly DataGridView activeGrid = Grid("Application", "PID", "Protocol", "Local", "Remote", "State", "Windows SID", "Package", "Windows services");
    private readonly DataGridView askGrid = Grid("Time", "Application", "Remote", "Protocol", "Rule");
    private readonly TextBox activeSearch = new() { Width = 250, PlaceholderText = "Aplikasi / IP / PID / SID" };
    /// <summary>
    /// Later code addresses columns by index: 2 is compacted to a file name, 5 and 9 are coloured,
    /// 0, 5 and 9 are centred, and 6, 7 and 8 get tooltips.
    /// </summary>
    private readonly DataGridView rulesGrid = Grid("Priority", "Name", "Application", "Proto / dir", "Destination", "Action", "Limit DL / UL", "Quota", "Schedule", "Status");
    /// <summary>
    /// Value labels for the summary cards. Cards sets their style, and RefreshRules only updates
    /// their text.
    /// </summary>
    private readonly Label ruleTotal = new(), ruleActive = new(), ruleScheduled = new(), ruleDisabled = new();
    private readonly Label trafficDown = new(), trafficUp = new(), trafficPeakDown = new(), trafficPeakUp = new();
    /// <summary>
    /// Column 0 gets a date format, and columns 7 to 10 are right-aligned in BuildHistory, so
    /// inserting a column shifts those indices.
    /// </summary>
    private readonly DataGridView logGrid = Grid("Time", "Application", "Protocol", "Local", "Remote", "Decision", "Rule", "Download", "Upload", "Packets", "Drop");
    private readonly DataGridView statGrid = Grid("Date", "Application", "Download", "Upload", "Total", "Drop");
    private readonly DataGridView infoGrid = Grid("Time", "Protocol", "Local", "Remote", "Decision", "DL", "UL");
    private readonly DataGridView userGrid = Grid("User", "Role");
    private readonly Label historyStatus = new() { AutoSize = true }, infoText = new() { Dock = DockStyle.Top, Height = 95 }, remoteStatus = new() { AutoSize = true };
    private readonly TextBox historySearch = new() { Width = 200, PlaceholderText = "Aplikasi / IP / rule" };
    /// <summary>
    /// The number of calendar days, today included, that RefreshHistory covers. The Statistics page
    /// reuses the same value.
    /// </summary>
    private readonly NumericUpDown historyDays = new() { Minimum = 1, Maximum = 365, Value = 7, Width = 60 };
    /// <summary>
    /// Items are added in BuildHistory. The selected text is passed straight to the journal query
    /// as the decision filter.
    /// </summary>
    private readonly ComboBox decisionFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 125 };
    /// <summary>
    /// An empty filter matches every application, because string.Contains with an empty string is
    /// always true.
    /// </summary>
    private readonly TextBox chartApp = new() { Width = 300, PlaceholderText = "Kosong = semua aplikasi" };
    private readonly Label historyCount = new() { Text = "—" }, historyDown = new() { Text = "—" }, historyUp = new() { Text = "—" };
    private readonly RateChart chart = new() { Dock = DockStyle.Fill, ShowCurrentValues = false };
    /// <summary>
    /// Pages are added in the order the Build methods run in the constructor, and the tab handler
    /// relies on that order through the literal indices 0, 2, 3 and 4.
    /// </summary>
    private readonly ControlCenterTabs tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread and may touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    /// <summary>
    /// Assigned in BuildActive and BuildAsk and compared against SelectedTab. This keeps these two
    /// pages from depending on their tab index.
    /// </summary>
    private Panel? activePage, askPage;
    /// <summary>
    /// Null whenever no listener is running. Start TLS refuses to create a second one, and
    /// HandleRemote rejects requests while it is null.
    /// </summary>
    private RemoteServer? server;
    /// <summary>
    /// reading guards RefreshHistory against overlapping loads, and the fixture polls it to wait
    /// for a load to finish. disposed is set on FormClosing, and every continuation after an await
    /// checks it before touching controls.
    /// </summary>
    private bool reading, disposed;

    public OperationsWindow(AdvancedStore advanced, QuotaLedger quotas, TrafficJournal journal, RemoteUsers users, Func<string?> selected, Func<Dictionary<string, (double Download, double Upload)>> rates, Action<List<NetworkRule>> apply, Func<RemoteRequest, RemoteResponse> remoteHandler, Func<bool> isAdmin, Func<LimiterEngine?> currentEngine, Func<LimitRule[]> currentBasic)
    {
        this.advanced = advanced; this.quotas = quotas; this.journal = journal; this.users = users; this.selected = selected; this.rates = rates; this.apply = apply; this.remoteHandler = remoteHandler; this.isAdmin = isAdmin;
        this.currentEngine = currentEngine;
        this.currentBasic = currentBasic;
        Text = "ArusLimit — Network Control Center"; Size = new Size(1350, 800); MinimumSize = new Size(900, 620); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        BackColor = UiBackground; ForeColor = UiText; AutoScaleMode = AutoScaleMode.Dpi;
        // The outer layout has two rows: a fixed 66-pixel heading and the tab control, which takes
        // the rest of the height.
        TableLayoutPanel shell = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(18, 10, 18, 14)
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.Controls.Add(Heading("Control Center", "Network rules, live traffic & connection analytics", 20), 0, 0);
        shell.Controls.Add(tabs, 0, 1);
        Controls.Add(shell);
        // The call order decides the tab order. StyleInputs has to run last, because it walks the
        // control tree once and does not style inputs added afterwards.
        BuildRules(); BuildChart(); BuildHistory(); BuildStats(); BuildInfo(); BuildRemote(); BuildActive(); BuildAsk(); BuildService(); StyleInputs(tabs);
        RefreshRules(); RefreshUsers();
        timer.Tick += (_, _) =>
        {
            // Only keys that contain the filter text are summed. For keys ending in browser.exe
            // and sync.exe with the filter "browser", only the first entry is added to the sample.
            var rows = rates().Where(x => x.Key.Contains(chartApp.Text, StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).ToArray();
            // Exactly one chart sample is added per tick, so the chart's sample count equals the
            // number of seconds it has been running since it was last cleared.
            chart.Add(rows.Sum(x => x.Download), rows.Sum(x => x.Upload));
            UpdateTrafficCards();
            // The task is discarded on purpose: RefreshActive guards itself with
            // refreshingConnections and catches its own exceptions.
            if (tabs.SelectedTab == activePage) _ = RefreshActive();
            if (tabs.SelectedTab == askPage) RefreshAsk();
        };
        // Tabs 2 and 3 (History and Statistics) share one load, 4 loads App Info, and 0 redraws
        // the rules. The two pages stored by reference are matched by object instead.
        tabs.SelectedIndexChanged += (_, _) => { if (tabs.SelectedIndex is 2 or 3) _ = RefreshHistory(); if (tabs.SelectedIndex == 4) _ = RefreshInfo(); if (tabs.SelectedIndex == 0) RefreshRules(); if (tabs.SelectedTab == activePage) _ = RefreshActive(); if (tabs.SelectedTab == askPage) RefreshAsk(); };
        timer.Start();
        // disposed is set before the timer stops and the listener is disposed, so work still
        // awaiting elsewhere sees it and leaves the controls alone.
        FormClosing += (_, _) => { disposed = true; timer.Stop(); server?.Dispose(); };
        FormClosed += (_, _) => timer.Dispose();
    }

    /// <summary>
    /// Creates a read-only grid with single full-row selection and no sorting, so rows stay in the
    /// order the refresh methods add them. The headers also fix the column indices that later code
    /// uses.
    /// </summary>
    internal static DataGridView Grid(params string[] columns)
    {
        DataGridView grid = new();
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.BackgroundColor = UiSurface;
        grid.ForeColor = UiText;
        grid.BorderStyle = BorderStyle.None;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.EnableHeadersVisualStyles = false;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.GridColor = UiBorder;
        grid.ColumnHeadersHeight = 38;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.AllowUserToResizeRows = false;
        grid.ScrollBars = ScrollBars.Both;
        grid.DefaultCellStyle = new()
        {
            BackColor = UiSurface,
            ForeColor = UiText,
            SelectionBackColor = UiSelection,
            SelectionForeColor = Color.White,
            Font = new Font("Segoe UI", 10F),
            Padding = new Padding(4, 0, 4, 0)
        };
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(30, 40, 54);
        grid.ColumnHeadersDefaultCellStyle = new()
        {
            BackColor = UiRaised,
            ForeColor = UiMuted,
            SelectionBackColor = UiRaised,
            SelectionForeColor = UiText,
            Padding = new Padding(4, 0, 4, 0),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            WrapMode = DataGridViewTriState.False
        };
        grid.RowTemplate.Height = 34;
        // The minimum width of 65 is only a default. ConfigureColumns overwrites both weight and
        // minimum on the grids it is given.
        foreach (var column in columns) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = column, MinimumWidth = 65, SortMode = DataGridViewColumnSortMode.NotSortable });
        return grid;
    }

    /// <summary>
    /// Builds the Service page. All of its buttons share one local busy flag, so a click made while
    /// another request is still in flight is dropped, not queued.
    /// </summary>
    private void BuildService()
    {
        var page = Page("Service");
        var bar = Bar();
        var status = new Label { AutoSize = true, Text = "Service terpisah; jalankan UI sebagai Administrator." };
        var split = new SplitContainer { Size = new Size(900, 500), Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 250 };
        var apps = new ListBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(28, 40, 55), ForeColor = Color.White };
        var prompts = Grid("Application", "Remote", "Rule");
        split.Panel1.Controls.Add(apps); split.Panel2.Controls.Add(prompts);
        bool busy = false;
        // Sends one request over ServicePipe and reports the reply. Only a successful status reply
        // repopulates the application list and the prompt grid.
        async Task Service(ServiceRequest request)
        {
            // The busy check comes before the admin check, so a non-admin click during a request
            // is ignored silently.
            if (busy) return;
            if (!isAdmin()) { status.Text = "Buka ArusLimit sebagai Administrator untuk kontrol service."; return; }
            busy = true;
            try
            {
                var reply = await ServicePipe.Send(request);
                // The continuation resumes on the UI thread. It returns if the form closed while
                // the pipe call was pending.
                if (disposed) return; status.Text = reply.Message;
                if (request.Command == "status" && reply.Ok)
                {
                    apps.Items.Clear(); apps.Items.AddRange(reply.Applications ?? []);
                    prompts.Rows.Clear();
                    // Each prompt row keeps the prompt Id as its Tag. Resolve reads that Tag back
                    // to name the prompt in the resolve request.
                    foreach (var prompt in reply.Prompts ?? []) prompts.Rows[prompts.Rows.Add(prompt.Application, prompt.Remote, prompt.Rule)].Tag = prompt.Id;
                }
            }
            catch (Exception ex) { if (!disposed) status.Text = ex.Message; }
            finally { busy = false; }
        }
        Button(bar, "Refresh", () => _ = Service(new("status", null, null)));
        Button(bar, "Start capture", () => _ = Service(new("start", null, null)));
        Button(bar, "Stop capture", () => _ = Service(new("stop", null, null)));
        // Asks for confirmation, then sends the basic rules together with a new array copied from
        // the current advanced rules. The service's whole rule set is replaced by these.
        Button(bar, "Kirim rule lokal", () => { if (MessageBox.Show("Ganti seluruh rule service dengan rule desktop saat ini?", "Service", MessageBoxButtons.YesNo) == DialogResult.Yes) _ = Service(new("replace", new ServiceRules(currentBasic(), [.. advanced.Rules]))); });
        // Does nothing unless a row is selected and its Tag holds a string prompt Id.
        void Resolve(bool allow) { if (prompts.SelectedRows.Count > 0 && prompts.SelectedRows[0].Tag is string id) _ = Service(new("resolve", null, id, allow)); }
        Button(bar, "Allow prompt", () => Resolve(true));
        Button(bar, "Block prompt", () => Resolve(false));
        // DemandAdmin throws for non-admin users. The Button wrapper turns that into a message box
        // before any dialog opens.
        Button(bar, "Service Remote", () => { DemandAdmin(); using var dialog = new ServiceRemoteDialog(); dialog.ShowDialog(this); });
        Button(bar, "Service rules & traffic", () => { DemandAdmin(); using var dialog = new RemoteClientDialog(true); dialog.ShowDialog(this); });
        var footer = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 35 }; footer.Controls.Add(status);
        // Body first, then the bar and the status footer, with the bar ending up topmost (see
        // AddContents).
        AddContents(page, split, bar, footer);
    }

    /// <summary>
    /// Creates a page panel and registers it with the tab control in call order.
    /// </summary>
    private Panel Page(string title)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiBackground, ForeColor = UiText, Padding = new Padding(0, 14, 0, 0) };
        tabs.AddPage(title, panel);
        return panel;
    }

    internal static FlowLayoutPanel Bar()
    {
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 52,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(0, 5, 0, 0),
            BackColor = UiBackground,
            Margin = Padding.Empty
        };
    }

    /// <summary>
    /// Every click runs inside try/catch and shows the exception message, so actions may report
    /// refusals by throwing. Work started with "_ =" only throws here up to its first await, which
    /// is why those methods catch their own exceptions. UseMnemonic is off so an ampersand in a
    /// title is shown as written.
    /// </summary>
    internal static void Button(FlowLayoutPanel bar, string title, Action action, bool primary = false, bool danger = false)
    {
        var button = new Button
        {
            Text = title,
            AutoSize = true,
            MinimumSize = new Size(80, 36),
            BackColor = primary ? UiAccent : UiRaised,
            ForeColor = danger ? UiRed : UiText,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Padding = new Padding(10, 0, 10, 0),
            Margin = new Padding(0, 0, 8, 0),
            UseVisualStyleBackColor = false,
            UseMnemonic = false
        };
        button.FlatAppearance.BorderColor = primary ? UiAccent : UiBorder;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(53, 130, 227) : UiSelection;
        button.FlatAppearance.MouseDownBackColor = UiSelection;
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exception) { MessageBox.Show(exception.Message, "ArusLimit"); }
        };
        bar.Controls.Add(button);
    }

    private static Label LabelFor(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = UiMuted,
            Margin = new Padding(0, 9, 8, 0)
        };
    }

    /// <summary>
    /// The fill body is added first so that docking lays it out last and it takes the space that
    /// remains. The bars are added in reverse so the first bar in the list is docked first and sits
    /// at the top edge.
    /// </summary>
    private static void AddContents(Panel page, Control body, params Control[] bars)
    {
        page.Controls.Add(body);
        foreach (var bar in bars.Reverse()) page.Controls.Add(bar);
    }

    /// <summary>
    /// Builds the Rules page: summary cards, toolbar, rule grid and footer, stacked by Arrange. A
    /// height of 0 gives the grid all remaining space.
    /// </summary>
    private void BuildRules()
    {
        var page = Page("Rules"); var bar = Bar();
        Button(bar, "+ Tambah rule", () => EditRule(null), true);
        Button(bar, "Edit", () => { if (SelectedRule() is { } rule) EditRule(rule); });
        // Flips Enabled on a copy made with "with" and sends the whole list, so the toggle goes
        // through the same apply path as an edit.
        Button(bar, "Aktif / nonaktif", () => { if (SelectedRule() is { } rule) ReplaceRules(advanced.Rules.Select(x => x.Id == rule.Id ? x with { Enabled = !x.Enabled } : x).ToList()); });
        // The last two arguments give a normal background with red text for this destructive
        // action. The rule is removed by filtering on its Id.
        Button(bar, "Hapus", () => { if (SelectedRule() is { } rule && MessageBox.Show("Hapus " + rule.Name + "?", "Rule", MessageBoxButtons.YesNo) == DialogResult.Yes) ReplaceRules(advanced.Rules.Where(x => x.Id != rule.Id).ToList()); }, false, true);
        Button(bar, "Refresh kuota", RefreshRules);
        // Both arrays must have exactly one entry per column (ten here). ConfigureColumns indexes
        // them by column position and throws if either is shorter.
        ConfigureColumns(rulesGrid, [74, 170, 120, 108, 130, 74, 175, 155, 125, 100], [74, 155, 110, 108, 125, 72, 165, 145, 125, 100]);
        CompactApplication(rulesGrid, 2);
        CenterColumns(rulesGrid, 0, 5, 9);
        ColorColumn(rulesGrid, 5, 9);
        EmptyGrid(rulesGrid, "Belum ada network rule", "Klik + Tambah rule untuk mengatur filter, limit, atau kuota.");
        var footer = Footer("Prioritas terkecil menang. Rule pertama yang cocok mengalahkan limit aplikasi. Kuota dihitung dari total byte IP.");
        Arrange(page, (Heading("Rules & quotas", "Kelola prioritas, filter koneksi, bandwidth limit dan jadwal.", 19), 60), (Cards(("TOTAL RULES", ruleTotal, UiText), ("ACTIVE", ruleActive, UiGreen), ("SCHEDULED", ruleScheduled, UiAmber), ("DISABLED", ruleDisabled, UiMuted)), 82), (bar, 51), (rulesGrid, 0), (footer, 30));
        rulesGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && SelectedRule() is { } rule) EditRule(rule); };
    }
    /// <summary>
    /// Resolves the current row's Guid Tag against the live store. It returns null when there is no
    /// row or the rule no longer exists.
    /// </summary>
    private NetworkRule? SelectedRule() => rulesGrid.CurrentRow?.Tag is Guid id ? advanced.Rules.FirstOrDefault(x => x.Id == id) : null;
    /// <summary>
    /// Edits a copy and stores it only on OK. A new draft defaults to the selected application, or
    /// "*", and is named after the next count, so with 3 rules it is "Rule 4".
    /// </summary>
    private void EditRule(NetworkRule? existing)
    {
        // "existing with { }" makes a copy, so a cancelled dialog leaves the stored rule
        // unchanged.
        var draft = existing is null ? new NetworkRule { Application = selected() ?? "*", Name = "Rule " + (advanced.Rules.Count + 1) } : existing with { };
        using var dialog = new NetworkRuleDialog(draft);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Dropping any rule with the draft's Id and then appending the draft makes one path serve
        // both edit and add. Position in the list does not matter, because RefreshRules sorts by
        // priority.
        var list = advanced.Rules.Where(x => x.Id != draft.Id).Append(draft).ToList();
        ReplaceRules(list);
    }
    /// <summary>
    /// The grid is redrawn from the store after apply, so it shows what apply actually kept rather
    /// than the list that was passed in.
    /// </summary>
    private void ReplaceRules(List<NetworkRule> list)
    {
        apply(list);
        RefreshRules();
    }
    /// <summary>
    /// Redraws every value formatted through RateUnits after the unit setting changes.
    /// </summary>
    internal void RefreshRateUnits()
    {
        RefreshRules();
        UpdateTrafficCards();
        chart.Invalidate();
    }
    /// <summary>
    /// Rebuilds the rule grid from scratch, sorted by priority and then name, and refreshes the
    /// four counters. It remembers the selected rule Id so the selection survives the rebuild.
    /// </summary>
    private void RefreshRules()
    {
        var selectedRuleId = rulesGrid.CurrentRow?.Tag as Guid?;
        var now = DateTime.Now;
        var rules = advanced.Rules.OrderBy(x => x.Priority).ThenBy(x => x.Name).ToArray();
        ruleTotal.Text = rules.Length.ToString("N0");
        // An enabled rule counts as Active when Active(now) is true and as Scheduled otherwise. A
        // disabled rule counts only as Disabled, so the three counts add up to the total.
        ruleActive.Text = rules.Count(x => x.Enabled && x.Active(now)).ToString("N0");
        ruleScheduled.Text = rules.Count(x => x.Enabled && !x.Active(now)).ToString("N0");
        ruleDisabled.Text = rules.Count(x => !x.Enabled).ToString("N0");
        rulesGrid.Rows.Clear();
        foreach (var rule in rules)
        {
            // The quota ledger is queried only for rules that have a quota. All others show
            // "Unlimited".
            var used = rule.QuotaBytes > 0 ? quotas.Used(rule, now) : 0;
            var quota = rule.QuotaBytes > 0 ? Bytes(used) + " / " + Bytes(rule.QuotaBytes) : "Unlimited";
            // Bit d of Days stands for DayOfWeek d, with 0 meaning Sunday. All seven bits give
            // "Every day"; Days = 0b0000110 sets bits 1 and 2 and gives "Mon, Tue".
            var days = rule.Days == 0b1111111 ? "Every day" : string.Join(", ", Enumerable.Range(0, 7).Where(day => (rule.Days & (1 << day)) != 0).Select(day => ((DayOfWeek)day).ToString()[..3]));
            // When Start equals End the cell shows only the days; otherwise it shows only the time
            // window. The tooltip set below shows both.
            var schedule = rule.Start == rule.End ? days : rule.Start + "–" + rule.End;
            // A zero rate limit is shown as ∞, and remote port 0 as "*". The Status text follows
            // the same Active, Scheduled and Disabled split as the counters.
            var row = rulesGrid.Rows.Add(rule.Priority, rule.Name, rule.Application, $"{rule.Protocol} / {rule.Direction}", rule.RemoteAddress + ":" + (rule.RemotePort == 0 ? "*" : rule.RemotePort.ToString()), rule.Action, (rule.DownloadKbps == 0 ? "∞" : RateUnits.Limit(rule.DownloadKbps)) + " / " + (rule.UploadKbps == 0 ? "∞" : RateUnits.Limit(rule.UploadKbps)), quota, schedule, rule.Enabled ? (rule.Active(now) ? "Active" : "Scheduled") : "Disabled");
            rulesGrid.Rows[row].Cells[6].ToolTipText = "DL: " + RateUnits.Limit(rule.DownloadKbps) + " | UL: " + RateUnits.Limit(rule.UploadKbps);
            rulesGrid.Rows[row].Cells[7].ToolTipText = rule.QuotaBytes > 0 ? quota + $" ({rule.QuotaPeriod})" : quota;
            rulesGrid.Rows[row].Cells[8].ToolTipText = days + $", {rule.Start}–{rule.End}";
            // The Guid Tag is what SelectedRule and the selection restore rely on.
            rulesGrid.Rows[row].Tag = rule.Id;
            // Putting the current cell on the name column restores the earlier selection by Id.
            if (Equals(selectedRuleId, rule.Id)) rulesGrid.CurrentCell = rulesGrid.Rows[row].Cells[1];
        }
        // Forces a repaint so EmptyGrid's placeholder appears or disappears when the row count
        // crosses zero.
        rulesGrid.Invalidate();
    }
    /// <summary>
    /// Builds the Traffic page. The chart is sampled by the constructor's timer, and the filter
    /// text chooses which applications' rates are summed.
    /// </summary>
    private void BuildChart()
    {
        var page = Page("Traffic"); var bar = Bar();
        bar.Controls.Add(LabelFor("Aplikasi:"));
        bar.Controls.Add(chartApp);
        // Copies the selected path into the filter and clears the chart, so old samples for a
        // different filter do not mix with new ones.
        Button(bar, "Aplikasi terpilih", () => { chartApp.Text = selected() ?? ""; chart.Clear(); UpdateTrafficCards(); });
        Button(bar, "Semua aplikasi", () => { chartApp.Clear(); chart.Clear(); UpdateTrafficCards(); });
        // Every keystroke in the filter clears the chart history and peak.
        chartApp.TextChanged += (_, _) => { chart.Clear(); UpdateTrafficCards(); };
        var footer = Footer("Interval sampel: 1 detik  |  Rentang: 2 menit  |  Unit mengikuti pengaturan jendela utama.");
        Arrange(page, (Heading("Live traffic", "Pantau kecepatan download dan upload dalam 120 detik terakhir.", 19), 60), (Cards(("DOWNLOAD NOW", trafficDown, UiCyan), ("UPLOAD NOW", trafficUp, UiAmber), ("PEAK DOWNLOAD", trafficPeakDown, UiCyan), ("PEAK UPLOAD", trafficPeakUp, UiAmber)), 82), (bar, 51), (chart, 0), (footer, 30));
        UpdateTrafficCards();
    }
    /// <summary>
    /// Builds the History page. Its controls provide the period, free text and decision filters
    /// that RefreshHistory reads.
    /// </summary>
    private void BuildHistory()
    {
        var page = Page("History");
        var controls = Bar();
        controls.Controls.Add(LabelFor("Hari:"));
        controls.Controls.Add(historyDays);
        controls.Controls.Add(LabelFor("Cari:"));
        controls.Controls.Add(historySearch);
        // These strings are passed to the journal as the decision filter, and several of them
        // match the colour names in ColorColumn.
        decisionFilter.Items.AddRange(["All", "Allowed", "Limited", "Priority", "Blocked", "Quota", "Quota throttled", "Quota exceeded", "Ask denied", "Queue drop", "Send error"]);
        decisionFilter.SelectedIndex = 0;
        controls.Controls.Add(decisionFilter);
        Button(controls, "Refresh", () => _ = RefreshHistory(), true);
        Button(controls, "Aplikasi terpilih", () => { historySearch.Text = selected() ?? ""; _ = RefreshHistory(); });
        ConfigureColumns(logGrid, [145, 120, 82, 143, 163, 124, 122, 112, 105, 74, 60], [136, 110, 82, 138, 155, 115, 115, 108, 102, 72, 60]);
        CompactApplication(logGrid, 1);
        CenterColumns(logGrid, 2, 5);
        ColorColumn(logGrid, 5);
        // Right-aligns the Download, Upload, Packets and Drop columns.
        foreach (int column in new[] { 7, 8, 9, 10 }) logGrid.Columns[column].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // The format takes effect because RefreshHistory stores the record time itself in column
        // 0, not preformatted text.
        logGrid.Columns[0].DefaultCellStyle.Format = "dd MMM HH:mm";
        EmptyGrid(logGrid, "Tidak ada riwayat koneksi", "Ubah periode atau filter, lalu klik Refresh.");
        historyStatus.Text = "Pilih periode dan filter untuk menampilkan riwayat.";
        StyleFooter(historyStatus);
        // Enter starts a refresh. SuppressKeyPress keeps the key from also being handled by the
        // text box.
        historySearch.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = RefreshHistory(); } };
        Arrange(page, (Heading("Connection history", "Telusuri koneksi yang tercatat, keputusan rule dan volume data.", 19), 60), (Cards(("MATCHING RECORDS", historyCount, UiText), ("TOTAL DOWNLOAD", historyDown, UiCyan), ("TOTAL UPLOAD", historyUp, UiAmber)), 82), (controls, 51), (logGrid, 0), (historyStatus, 30));
    }
    /// <summary>
    /// Statistics has no period control of its own. Its buttons set historyDays and call
    /// RefreshHistory, which fills both grids, so History and Statistics always cover the same
    /// period.
    /// </summary>
    private void BuildStats()
    {
        var page = Page("Statistics"); var bar = Bar();
        Button(bar, "Refresh (periode History)", () => _ = RefreshHistory());
        Button(bar, "7 hari", () => { historyDays.Value = 7; _ = RefreshHistory(); });
        Button(bar, "30 hari", () => { historyDays.Value = 30; _ = RefreshHistory(); });
        Button(bar, "365 hari", () => { historyDays.Value = 365; _ = RefreshHistory(); });
        AddContents(page, statGrid, bar);
    }
    /// <summary>
    /// Loads history records and daily statistics for the chosen period on a worker thread, then
    /// fills the History and Statistics grids and cards. A call made while a load is running
    /// returns at once.
    /// </summary>
    private async Task RefreshHistory()
    {
        if (reading || disposed) return;
        reading = true;
        historyStatus.Text = "Memuat riwayat koneksi...";
        try
        {
            var end = DateTime.Now;
            // start is midnight of (days − 1) days before today. With 7 days at Wednesday 15:00 it
            // is the previous Thursday 00:00; with 1 day it is today's midnight.
            var start = end.Date.AddDays(1 - (double)historyDays.Value);
            // Control values are read here on the UI thread, before Task.Run, because the worker
            // must not touch controls.
            var search = historySearch.Text;
            var decision = decisionFilter.Text;
            // The query is capped at 5000 rows. Query.Count and the byte totals can therefore
            // describe more records than the grid shows, which the status line states.
            var loaded = await Task.Run(() => (Query: journal.Query(start, end, search, decision, 5000), Days: journal.Statistics(start, end)));
            // The form may have closed during the await. In that case nothing is written to the
            // disposed controls.
            if (disposed) return;
            logGrid.Rows.Clear();
            foreach (var r in loaded.Query.Rows)
            {
                var row = logGrid.Rows.Add(r.Time, r.Application, r.Protocol, r.Local, r.Remote, r.Decision, r.Rule, Bytes(r.Download), Bytes(r.Upload), r.Packets, r.Dropped);
                logGrid.Rows[row].Cells[0].ToolTipText = r.Time.ToString("dd MMM yyyy HH:mm:ss");
            }
            historyStatus.Text = $"{loaded.Query.Count:N0} records; tampil {loaded.Query.Rows.Length:N0} terbaru. DL {Bytes(loaded.Query.Download)} • UL {Bytes(loaded.Query.Upload)}";
            historyCount.Text = loaded.Query.Count.ToString("N0");
            historyDown.Text = Bytes(loaded.Query.Download);
            historyUp.Text = Bytes(loaded.Query.Upload);
            logGrid.Invalidate();
            statGrid.Rows.Clear();
            // Total is computed here as download plus upload for each day and application row.
            foreach (var r in loaded.Days) statGrid.Rows.Add(r.Date.ToString("yyyy-MM-dd"), r.Application, Bytes(r.Download), Bytes(r.Upload), Bytes(r.Download + r.Upload), r.Dropped);
        }
        catch (Exception ex) { if (!disposed) historyStatus.Text = ex.Message; }
        finally { reading = false; }
    }
    /// <summary>
    /// AddContents puts the toolbar at the top and the description label below it, with the grid
    /// filling the rest.
    /// </summary>
    private void BuildInfo()
    {
        var page = Page("App Info"); var bar = Bar();
        Button(bar, "Refresh aplikasi terpilih", () => _ = RefreshInfo());
        Button(bar, "Network Tools", () => { using var dialog = new NetworkToolsDialog(selected()); dialog.ShowDialog(this); });
        AddContents(page, infoGrid, bar, infoText);
    }
    /// <summary>
    /// Builds the Connections page. Its rule buttons turn the selected connection's owner into a
    /// prefilled draft rule that is saved only when the dialog returns OK.
    /// </summary>
    private void BuildActive()
    {
        activePage = Page("Connections"); var bar = Bar();
        bar.Controls.Add(activeSearch);
        Button(bar, "Refresh", () => _ = RefreshActive());
        Button(bar, "Live traffic / chart", () =>
        {
            // The dialog pulls traffic from the current engine, or an empty list when none is
            // running. Its rule callback appends the draft only when the editor returns OK.
            using var dialog = new ConnectionTrafficDialog(
                () => currentEngine()?.ConnectionTraffic(1000) ?? [],
                draft =>
                {
                    using var editor = new NetworkRuleDialog(draft);
                    if (editor.ShowDialog(this) == DialogResult.OK)
                        ReplaceRules([.. advanced.Rules, draft]);
                });
            dialog.ShowDialog(this);
        });
        Button(bar, "Aplikasi terpilih", () => { activeSearch.Text = selected() ?? ""; _ = RefreshActive(); });
        // Drafts a priority 10 Block rule for the selected connection. Protocol 6 maps to TCP and
        // anything else to UDP. A wildcard local address becomes "*", and a missing remote becomes
        // "*" with port 0, which the rule grid shows as "*".
        Button(bar, "Rule koneksi", () =>
        {
            if (activeGrid.CurrentRow?.Tag is not ActiveConnection row) return;
            var draft = new NetworkRule
            {
                Name = "Connection " + row.Owner.Pid,
                Application = row.Owner.Path ?? "*",
                Protocol = row.Protocol == 6 ? RuleProtocol.TCP : RuleProtocol.UDP,
                LocalAddress = row.Local.Address.Equals(IPAddress.Any) || row.Local.Address.Equals(IPAddress.IPv6Any) ? "*" : row.Local.Address.ToString(),
                LocalPort = row.Local.Port,
                RemoteAddress = row.Remote?.Address.ToString() ?? "*",
                RemotePort = row.Remote?.Port ?? 0,
                Action = RuleAction.Block,
                Priority = 10
            };
            using var dialog = new NetworkRuleDialog(draft);
            // Appends without checking for an existing rule with the same Id, unlike EditRule.
            if (dialog.ShowDialog(this) == DialogResult.OK) ReplaceRules([.. advanced.Rules, draft]);
        });
        Button(bar, "Rule akun", () =>
        {
            // Does nothing when the owner has no known Windows user SID.
            if (activeGrid.CurrentRow?.Tag is not ActiveConnection row || row.Owner.UserSid is null) return;
            var draft = new NetworkRule { Name = "Windows user " + row.Owner.UserSid, WindowsUserSid = row.Owner.UserSid };
            using var dialog = new NetworkRuleDialog(draft);
            if (dialog.ShowDialog(this) == DialogResult.OK) ReplaceRules([.. advanced.Rules, draft]);
        });
        Button(bar, "Rule package", () =>
        {
            if (activeGrid.CurrentRow?.Tag is not ActiveConnection row || row.Owner.PackageFamily is null) return;
            var draft = new NetworkRule { Name = row.Owner.PackageFamily, PackageFamily = row.Owner.PackageFamily };
            using var dialog = new NetworkRuleDialog(draft);
            if (dialog.ShowDialog(this) == DialogResult.OK) ReplaceRules([.. advanced.Rules, draft]);
        });
        Button(bar, "Rule service", () =>
        {
            // When the owner has no ServiceName, a message is shown and no draft is created.
            if (activeGrid.CurrentRow?.Tag is not ActiveConnection row || row.Owner.ServiceName is null)
            {
                MessageBox.Show("Pilih koneksi dengan satu service Windows yang teridentifikasi.");
                return;
            }
            var draft = new NetworkRule { Name = row.Owner.ServiceName, WindowsService = row.Owner.ServiceName };
            using var dialog = new NetworkRuleDialog(draft);
            if (dialog.ShowDialog(this) == DialogResult.OK) ReplaceRules([.. advanced.Rules, draft]);
        });
        AddContents(activePage, activeGrid, bar);
    }
    /// <summary>
    /// Reads a fresh ownership snapshot on a worker thread, filters it, sorts it by path and then
    /// PID, and rebuilds the grid. The row Tags hold the snapshot objects that the rule buttons
    /// use.
    /// </summary>
    private async Task RefreshActive()
    {
        if (refreshingConnections || disposed) return;
        refreshingConnections = true;
        try
        {
            var search = activeSearch.Text;
            // The filter matches the search text against one joined string of path, PID, SID,
            // package, hosted services and both endpoints. An empty search keeps every row.
            var rows = await Task.Run(() => OwnerSnapshot.Read(wantGeneral: true, wantServices: true).Active().Where(x => $"{x.Owner.Path} {x.Owner.Pid} {x.Owner.UserSid} {x.Owner.PackageFamily} {x.Owner.HostedServices} {x.Local} {x.Remote}".Contains(search, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Owner.Path).ThenBy(x => x.Owner.Pid).ToArray());
            if (disposed) return;
            var selected = activeGrid.CurrentRow?.Tag as ActiveConnection;
            activeGrid.Rows.Clear();
            foreach (var r in rows)
            {
                // Shows "(unknown)" when the owning path is null and "—" for connections without a
                // remote endpoint.
                var row = activeGrid.Rows.Add(r.Owner.Path ?? "(unknown)", r.Owner.Pid, r.Protocol == 6 ? "TCP" : "UDP", new IPEndPoint(r.Local.Address, r.Local.Port), r.Remote is { } remote ? new IPEndPoint(remote.Address, remote.Port).ToString() : "—", r.State, r.Owner.UserSid, r.Owner.PackageFamily, r.Owner.HostedServices);
                activeGrid.Rows[row].Tag = r;
                // The current cell is restored only for the row where == reports the new snapshot
                // entry equal to the one that was selected.
                if (r == selected) activeGrid.CurrentCell = activeGrid.Rows[row].Cells[0];
            }
        }
        catch (Exception ex) { if (!disposed) activeSearch.PlaceholderText = ex.Message; }
        finally { refreshingConnections = false; }
    }
    /// <summary>
    /// Builds the Firewall page for pending Ask decisions. RefreshAsk fills it from the engine on
    /// each timer tick while the tab is visible.
    /// </summary>
    private void BuildAsk()
    {
        askPage = Page("Firewall"); var bar = Bar();
        Button(bar, "Allow session", () => ResolvePrompt(true));
        Button(bar, "Block session", () => ResolvePrompt(false));
        // Clears the current engine's firewall session decisions and redraws. Without an engine it
        // only redraws.
        Button(bar, "Reset session decisions", () => { currentEngine()?.Firewall.Clear(); RefreshAsk(); });
        Button(bar, "Refresh", () => RefreshAsk());
        var note = new Label { Dock = DockStyle.Top, Height = 32, Text = "Action Ask menahan traffic dengan menolak paket sampai keputusan dibuat. Aplikasi mungkin perlu mencoba ulang." };
        AddContents(askPage, askGrid, bar, note);
    }
    /// <summary>
    /// Resolves the prompt whose Id is stored in the current row's Tag, then redraws, so the
    /// resolved prompt drops out if Pending no longer lists it.
    /// </summary>
    private void ResolvePrompt(bool allow)
    {
        if (askGrid.CurrentRow?.Tag is string id) currentEngine()?.Firewall.Resolve(id, allow);
        RefreshAsk();
    }
    /// <summary>
    /// Rebuilds the grid from the engine's pending prompts and restores the selection by prompt Id.
    /// With no engine the grid is left empty.
    /// </summary>
    private void RefreshAsk()
    {
        var selected = askGrid.CurrentRow?.Tag as string;
        askGrid.Rows.Clear();
        foreach (var prompt in currentEngine()?.Firewall.Pending() ?? [])
        {
            var row = askGrid.Rows.Add(prompt.FirstSeen, prompt.Application, new IPEndPoint(prompt.Connection.Remote.Address, prompt.Connection.Remote.Port), prompt.Connection.Protocol == 6 ? "TCP" : "UDP", prompt.Rule);
            askGrid.Rows[row].Tag = prompt.Id;
            if (prompt.Id == selected) askGrid.CurrentCell = askGrid.Rows[row].Cells[0];
        }
    }
    /// <summary>
    /// Shows file details, running PIDs and the last hour of journal records for the selected
    /// application. Without a selection only the hint text is set.
    /// </summary>
    private async Task RefreshInfo()
    {
        var path = selected();
        if (path is null) { infoText.Text = "Pilih aplikasi pada jendela utama."; return; }
        try
        {
            // Version and size are read only when the file exists; otherwise both show "—".
            var file = new FileInfo(path); var version = file.Exists ? System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? "—" : "—";
            // Scans every running process off the UI thread and collects the PIDs whose resolved
            // path equals the selection, ignoring case. Each Process object is disposed after the
            // check.
            var pids = await Task.Run(() => { var result = new List<int>(); foreach (var process in System.Diagnostics.Process.GetProcesses()) using (process) if (string.Equals(OwnerSnapshot.ProcessPath(process.Id), path, StringComparison.OrdinalIgnoreCase)) result.Add(process.Id); return result.ToArray(); });
            // Journal rows are kept only when Application equals the path exactly, ignoring case.
            // The text search alone is not used as the match.
            var rows = await Task.Run(() => journal.Query(DateTime.Now.AddHours(-1), DateTime.Now, path, "All", 1000).Rows.Where(x => x.Application.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray());
            if (disposed) return;
            infoText.Text = $"{path}\nVersion: {version} | Size: {(file.Exists ? Bytes(file.Length) : "—")} | Running PID: {string.Join(", ", pids)}\nKoneksi terpantau selama 1 jam terakhir (bukan status socket aktif).";
            infoGrid.Rows.Clear();
            foreach (var r in rows) infoGrid.Rows.Add(r.Time, r.Protocol, r.Local, r.Remote, r.Decision, Bytes(r.Download), Bytes(r.Upload));
        }
        catch (Exception ex) { if (!disposed) infoText.Text = ex.Message; }
    }
    /// <summary>
    /// Builds the Remote page with token user management and the TLS listener controls. Creating or
    /// revoking tokens and starting the listener all require an administrator.
    /// </summary>
    private void BuildRemote()
    {
        var page = Page("Remote");
        var userBar = Bar();
        var name = new TextBox { Width = 110, PlaceholderText = "Nama user" };
        var role = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
        role.Items.AddRange(Enum.GetNames<RemoteRole>()); role.SelectedIndex = 0;
        userBar.Controls.Add(name); userBar.Controls.Add(role);
        // Creates a token for the trimmed name and chosen role and shows it once in a dialog, then
        // reloads the user list.
        Button(userBar, "Buat token", () => { DemandAdmin(); var token = users.Create(name.Text.Trim(), Enum.Parse<RemoteRole>(role.Text)); using var dialog = new SecretDialog("Token (salin sekarang; hanya hash disimpan)", token); dialog.ShowDialog(this); RefreshUsers(); });
        // Revokes by the name in column 0 of the selected row.
        Button(userBar, "Cabut akses", () => { DemandAdmin(); if (userGrid.CurrentRow?.Cells[0].Value is string selected) { users.Remove(selected); RefreshUsers(); } });

        var listenerBar = Bar();
        var address = new TextBox { Width = 130, Text = "127.0.0.1" };
        // The port is limited to 1024–65535 and defaults to 48732.
        var port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = 48732, Width = 75 };
        listenerBar.Controls.Add(LabelFor("Bind IP"));
        listenerBar.Controls.Add(address);
        listenerBar.Controls.Add(port);
        // Refuses while a listener exists. IPAddress.Parse throws on text that is not an address,
        // and the Button wrapper reports it. The new server gets the user store and HandleRemote,
        // and its certificate fingerprint is shown right away.
        Button(listenerBar, "Start TLS", () => { DemandAdmin(); if (server is not null) throw new InvalidOperationException("Stop listener first."); server = new RemoteServer(IPAddress.Parse(address.Text), (int)port.Value, users, HandleRemote); remoteStatus.Text = $"Listening {address.Text}:{port.Value}; verify fingerprint:"; using var dialog = new SecretDialog("SHA-256 fingerprint (bagikan melalui kanal tepercaya)", server.Fingerprint); dialog.ShowDialog(this); });
        Button(listenerBar, "Fingerprint", () => { if (server is null) throw new InvalidOperationException("Listener inactive."); using var dialog = new SecretDialog("TLS SHA-256 fingerprint", server.Fingerprint); dialog.ShowDialog(this); });
        // Disposing and clearing server makes HandleRemote reject any request still queued.
        Button(listenerBar, "Stop TLS", () => { server?.Dispose(); server = null; remoteStatus.Text = "Listener inactive."; });
        Button(listenerBar, "Connect remote", () => { using var dialog = new RemoteClientDialog(false); dialog.ShowDialog(this); });

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 55 };
        remoteStatus.Text = "Listener inactive. Viewer = baca; Operator = kontrol engine dan rule. Hanya Administrator lokal mengelola token.";
        remoteStatus.MaximumSize = new Size(1100, 0);
        footer.Controls.Add(remoteStatus);
        // Same docking rule as AddContents: the grid goes first to fill, userBar is added after
        // listenerBar so it sits above it, and the footer docks at the bottom.
        page.Controls.Add(userGrid); page.Controls.Add(listenerBar); page.Controls.Add(userBar); page.Controls.Add(footer);
    }
    /// <summary>
    /// Throws rather than returning false, so callers running inside Button abort and the message
    /// is shown in a box.
    /// </summary>
    private void DemandAdmin() { if (!isAdmin()) throw new UnauthorizedAccessException("Jalankan ArusLimit sebagai Administrator."); }
    private void RefreshUsers()
    {
        userGrid.Rows.Clear();
        foreach (var user in users.List()) userGrid.Rows.Add(user.Name, user.Role);
    }
    /// <summary>
    /// Moves a remote request onto the UI thread with BeginInvoke and completes a task with the
    /// response. The task never faults: every failure becomes a RemoteResponse with false and the
    /// exception message.
    /// </summary>
    private Task<RemoteResponse> HandleRemote(RemoteRequest request)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline inside TrySetResult on the UI thread.
        TaskCompletionSource<RemoteResponse> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            BeginInvoke(new Action(() =>
            {
                try
                {
                    // Checked on the UI thread, so a request queued before Stop TLS or before
                    // closing still gets the "Listener stopped." answer.
                    if (disposed || server is null) { result.TrySetResult(new RemoteResponse(false, "Listener stopped.")); return; }
                    var response = remoteHandler(request);
                    // Redrawn after every request, because a remote request may have changed the
                    // rules.
                    RefreshRules();
                    result.TrySetResult(response);
                }
                catch (Exception exception) { result.TrySetResult(new RemoteResponse(false, exception.Message)); }
            }));
        }
        catch (Exception exception) { result.TrySetResult(new RemoteResponse(false, exception.Message)); }
        return result.Task;
    }
    /// <summary>
    /// Formats with 1024-based units and two decimals in the current culture. 1023 gives "1023 B",
    /// 1536 gives "1.50 KiB", and 1,572,864 gives "1.50 MiB". Values below 1024, including
    /// negatives, are printed as whole bytes.
    /// </summary>
    internal static string Bytes(long bytes) => bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1024D / 1024 / 1024:N2} GiB" : bytes >= 1024L * 1024 ? $"{bytes / 1024D / 1024:N2} MiB" : bytes >= 1024 ? $"{bytes / 1024D:N2} KiB" : $"{bytes} B";
    /// <summary>
    /// Stacks a bold title and a muted description in a 68/32 percent split of the row height
    /// Arrange gives it.
    /// </summary>
    private static Control Heading(string title, string description, int size = 19)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            ColumnCount = 1,
            RowCount = 2
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 68F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 32F));
        layout.Controls.Add(new Label
        {
            Text = title,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Font = new Font("Segoe UI", size, FontStyle.Bold),
            ForeColor = UiText,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            UseMnemonic = false
        }, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = description,
            Dock = DockStyle.Fill,
            Margin = new Padding(1, 0, 0, 0),
            Font = new Font("Segoe UI", 9.5F),
            ForeColor = UiMuted,
            AutoEllipsis = true,
            UseMnemonic = false
        }, 0, 1);
        return layout;
    }
    /// <summary>
    /// Lays out equal-width cards with a gap after every card but the last. The passed value labels
    /// are restyled in place, so later refresh code only changes their Text.
    /// </summary>
    private static Control Cards(params (string Title, Label Value, Color Color)[] items)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 8),
            ColumnCount = items.Length,
            RowCount = 1
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / items.Length));
            var card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiSurface,
                Padding = new Padding(12, 6, 12, 6),
                Margin = new Padding(0, 0, i == items.Length - 1 ? 0 : 10, 0),
                ColumnCount = 1,
                RowCount = 2
            };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
            card.Controls.Add(new Label
            {
                Text = item.Title,
                ForeColor = UiMuted,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            }, 0, 0);
            // Rows of four or more cards use a smaller value font than rows of three.
            item.Value.Font = new Font("Segoe UI", items.Length >= 4 ? 13.5F : 16F, FontStyle.Bold);
            item.Value.ForeColor = item.Color;
            item.Value.AutoEllipsis = true;
            item.Value.Dock = DockStyle.Fill;
            item.Value.Margin = Padding.Empty;
            item.Value.TextAlign = ContentAlignment.MiddleLeft;
            card.Controls.Add(item.Value, 0, 1);
            layout.Controls.Add(card, i, 0);
        }
        return layout;
    }
    /// <summary>
    /// Stacks the sections top to bottom in one column. A Height of 0 means a percent row that
    /// takes the leftover space; any other value is a fixed pixel height. Every section is forced
    /// to Dock Fill in its cell.
    /// </summary>
    private static void Arrange(Panel page, params (Control Content, int Height)[] sections)
    {
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            ColumnCount = 1,
            RowCount = sections.Length
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var i = 0; i < sections.Length; i++)
        {
            var section = sections[i];
            layout.RowStyles.Add(section.Height == 0
                ? new RowStyle(SizeType.Percent, 100F)
                : new RowStyle(SizeType.Absolute, section.Height));
            section.Content.Dock = DockStyle.Fill;
            layout.Controls.Add(section.Content, 0, i);
        }
        page.Controls.Add(layout);
    }
    private static void StyleFooter(Label label)
    {
        // AutoSize is off so the label keeps the size of its layout cell and AutoEllipsis can trim
        // long text.
        label.AutoSize = false;
        label.ForeColor = UiMuted;
        label.Font = new Font("Segoe UI", 9F);
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.AutoEllipsis = true;
        label.Margin = new Padding(0, 4, 0, 0);
    }
    private static Label Footer(string text)
    {
        Label label = new() { Text = text };
        StyleFooter(label);
        return label;
    }
    /// <summary>
    /// Recursively restyles every TextBox, ComboBox and NumericUpDown under parent. Drop-down-list
    /// combos are owner-drawn, since their list and edit box do not follow BackColor on their own.
    /// </summary>
    private static void StyleInputs(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            if (control is TextBox or ComboBox or NumericUpDown)
            {
                control.BackColor = UiSurface;
                control.ForeColor = UiText;
                control.Margin = new Padding(0, 5, 10, 0);
                if (control is TextBox textBox) textBox.BorderStyle = BorderStyle.FixedSingle;
                if (control is ComboBox combo)
                {
                    combo.FlatStyle = FlatStyle.Flat;
                    if (combo.DropDownStyle == ComboBoxStyle.DropDownList)
                    {
                        combo.DrawMode = DrawMode.OwnerDrawFixed;
                        combo.DrawItem += (_, e) =>
                        {
                            // The selection colour is used only for highlighted items in the open
                            // list, not for the closed edit portion.
                            using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 &&
                                                             (e.State & DrawItemState.ComboBoxEdit) == 0
                                ? UiSelection
                                : UiSurface);
                            e.Graphics.FillRectangle(brush, e.Bounds);
                            // Index −1 means the closed edit area with no item being drawn, so the
                            // combo's current Text is painted instead.
                            string text = e.Index < 0 ? combo.Text : combo.GetItemText(combo.Items[e.Index]) ?? "";
                            TextRenderer.DrawText(e.Graphics, text, combo.Font,
                                Rectangle.Inflate(e.Bounds, -3, 0), UiText,
                                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                        };
                    }
                }
                if (control is NumericUpDown upDown) upDown.BorderStyle = BorderStyle.FixedSingle;
            }
            if (control.HasChildren) StyleInputs(control);
        }
    }
    /// <summary>
    /// Applies fill weights and minimum widths by column position. Both arrays need at least as
    /// many entries as the grid has columns.
    /// </summary>
    private static void ConfigureColumns(DataGridView grid, int[] weights, int[] minimums)
    {
        for (var i = 0; i < grid.Columns.Count; i++)
        {
            grid.Columns[i].FillWeight = weights[i];
            grid.Columns[i].MinimumWidth = minimums[i];
        }
    }
    private static void CenterColumns(DataGridView grid, params int[] columns)
    {
        foreach (var column in columns)
        {
            grid.Columns[column].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.Columns[column].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }
    }
    /// <summary>
    /// Shows only the file name for values containing a backslash and puts the full path in the
    /// tooltip. "C:\Program Files\Example Browser\browser.exe" is shown as "browser.exe", while "*"
    /// is left as is. Only the displayed value changes, not the cell's stored value.
    /// </summary>
    private static void CompactApplication(DataGridView grid, int column)
    {
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex != column || e.Value is not string path || !path.Contains('\\')) return;
            grid.Rows[e.RowIndex].Cells[column].ToolTipText = path;
            e.Value = System.IO.Path.GetFileName(path);
            e.FormattingApplied = true;
        };
    }
    /// <summary>
    /// Colours cells in the given columns by their exact text, so rule actions, rule states and
    /// history decisions share one scheme. Unknown text keeps the normal text colour.
    /// </summary>
    private static void ColorColumn(DataGridView grid, params int[] columns)
    {
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || !columns.Contains(e.ColumnIndex)) return;
            var text = e.Value?.ToString() ?? "";
            e.CellStyle.ForeColor = text switch
            {
                "Allow" or "Allowed" or "Active" => UiGreen,
                "Block" or "Blocked" or "Quota exceeded" or "Ask denied" or "Queue drop" or "Send error" => UiRed,
                "Limit" or "Limited" or "Priority" or "Quota throttled" => UiCyan,
                "Quota" or "Scheduled" or "Ask" => UiAmber,
                "Ignore" or "Disabled" => UiMuted,
                _ => UiText
            };
        };
    }
    /// <summary>
    /// Paints a centred title and description over the grid while it has no rows. The texts sit on
    /// either side of the midpoint of the area below the headers.
    /// </summary>
    private static void EmptyGrid(DataGridView grid, string title, string description)
    {
        grid.Paint += (_, e) =>
        {
            if (grid.Rows.Count != 0) return;
            var headers = grid.ColumnHeadersHeight;
            // top is the vertical midpoint below the headers. With a client height of 100 and
            // 38-pixel headers it is 38 + 31 = 69.
            var top = headers + Math.Max(0, grid.ClientSize.Height - headers) / 2;
            // Skips drawing when the midpoint is less than 26 pixels below the headers. A height
            // of 80 gives 59, which is below 64, so nothing is drawn.
            if (top < headers + 26) return;
            using var titleFont = new Font("Segoe UI", 13F, FontStyle.Bold);
            using var detailFont = new Font("Segoe UI", 10F);
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            TextRenderer.DrawText(e.Graphics, title, titleFont, new Rectangle(10, top - 30, Math.Max(1, grid.ClientSize.Width - 20), 30), UiText, flags);
            TextRenderer.DrawText(e.Graphics, description, detailFont, new Rectangle(10, top, Math.Max(1, grid.ClientSize.Width - 20), 26), UiMuted, flags);
        };
    }
    /// <summary>
    /// The cards always show the chart's own latest and peak samples, so they change whenever the
    /// chart is filled or cleared.
    /// </summary>
    private void UpdateTrafficCards()
    {
        var current = chart.Latest;
        var peak = chart.Peak;
        trafficDown.Text = RateUnits.Compact(current.Download);
        trafficUp.Text = RateUnits.Compact(current.Upload);
        trafficPeakDown.Text = RateUnits.Compact(peak.Download);
        trafficPeakUp.Text = RateUnits.Compact(peak.Upload);
    }

    /// <summary>
    /// Runs the window against throwaway stores with synthetic rules and journal records, saves
    /// screenshots of several pages into folder, and writes a PASS or FAIL log there. It returns 0
    /// only when every check passes. The temporary stores are deleted afterwards.
    /// </summary>
    internal static int CaptureDesignEvidence(string folder)
    {
        // A GUID-named folder under the temp path keeps each run's stores apart from each other
        // and from real data.
        var testFolder = Path.Combine(Path.GetTempPath(), "ArusLimit-design-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(testFolder);
        var log = Path.Combine(folder, "control-center-test.txt");
        try
        {
            var advanced = new AdvancedStore(Path.Combine(testFolder, "rules.json"));
            var quotas = new QuotaLedger(Path.Combine(testFolder, "quota.json"));
            var journal = new TrafficJournal(Path.Combine(testFolder, "history"));
            var users = new RemoteUsers(Path.Combine(testFolder, "users.json"));
            var browser = @"C:\Program Files\Example Browser\browser.exe";
            var sync = @"C:\Program Files\Example Sync\sync.exe";
            var update = @"C:\Program Files\Example Update\update.exe";
            // The schedule rule allows only tomorrow's weekday bit ((today + 1) mod 7, so Saturday
            // gives bit 0 for Sunday), and the updater is disabled. Together with the two
            // always-on rules this gives the 2 Active, 1 Scheduled, 1 Disabled that the checks
            // below expect.
            advanced.Replace(
            [
                new NetworkRule { Priority = 10, Name = "Block test endpoint", Application = browser, Protocol = RuleProtocol.TCP, RemoteAddress = "192.0.2.10", RemotePort = 443, Action = RuleAction.Block },
                new NetworkRule { Priority = 20, Name = "Browser bandwidth", Application = browser, DownloadKbps = 12000, UploadKbps = 4000, QuotaMiB = 1024 },
                new NetworkRule { Priority = 30, Name = "Sync schedule", Application = sync, Days = 1 << ((int)DateTime.Now.DayOfWeek + 1) % 7, Action = RuleAction.Limit, DownloadKbps = 2000 },
                new NetworkRule { Priority = 40, Name = "Updater", Application = update, Enabled = false, Action = RuleAction.Allow }
            ]);
            // Twelve TCP connections, each recorded once with false and once with true. Decisions
            // cycle Blocked, Limited, Allowed and applications alternate; the checks below expect
            // 12 history rows from these 24 records.
            for (var i = 0; i < 12; i++)
            {
                var key = new ConnectionKey(6, new Endpoint(IPAddress.Parse("192.0.2.1"), (ushort)(50_000 + i)), new Endpoint(IPAddress.Parse($"198.51.100.{10 + i}"), 443));
                var decision = i % 3 == 0 ? "Blocked" : i % 3 == 1 ? "Limited" : "Allowed";
                var application = i % 2 == 0 ? browser : sync;
                journal.Record(application, key, false, 1_000_000 + i * 40_000, decision, "Example rule", decision != "Blocked");
                journal.Record(application, key, true, 200_000 + i * 10_000, decision, "Example rule", decision != "Blocked");
            }
            // Flushed before the window opens so the History load triggered later finds the
            // records.
            journal.Flush();
            // Stub delegates: the browser is always selected, no live rates, rules applied
            // straight to the store, non-admin, no engine and no basic rules.
            using var window = new OperationsWindow(advanced, quotas, journal, users, () => browser, () => [], advanced.Replace, _ => new RemoteResponse(false, "Fixture"), () => false, () => null, () => []);
            // Starts as failure, so any path that never reaches the checks returns 1.
            var result = 1;
            // Activate the Rules page first, then inspect Traffic and History at
            // the exact minimum supported 900×620 window size before exiting.
            window.Shown += async (_, _) =>
            {
                try
                {
                    // Without this the timer would keep adding zero samples from the empty rates
                    // delegate, pushing out the synthetic curve and failing the Latest.Download
                    // check.
                    window.timer.Stop();
                    // 120 samples fill the chart's two-minute range, one per second.
                    for (var i = 0; i < 120; i++)
                        window.chart.Add(6500 + 3800 * Math.Sin(i * 0.17) + 1200 * Math.Cos(i * 0.57),
                            1800 + 850 * Math.Cos(i * 0.13));
                    window.UpdateTrafficCards();
                    await Task.Delay(150);
                    Capture("control-center-rules");
                    window.tabs.SelectedIndex = 1;
                    await Task.Delay(100);
                    Capture("control-center-traffic");
                    // Selecting History starts RefreshHistory through the tab handler, which sets
                    // reading before its first await, so polling reading waits for the load.
                    window.tabs.SelectedIndex = 2;
                    while (window.reading) await Task.Delay(50);
                    Capture("control-center-history");
                    // Shrinks the window to its minimum size so the following captures check the
                    // smallest layout.
                    window.Size = window.MinimumSize;
                    await Task.Delay(150);
                    Capture("control-center-history-minimum");
                    window.tabs.SelectedIndex = 0;
                    Capture("control-center-rules-minimum");
                    window.tabs.SelectedIndex = 1;
                    Capture("control-center-traffic-minimum");
                    // Passes only with all 4 rules and 12 history rows shown, the expected counter
                    // values, the Traffic tab still selected, a non-zero latest sample, and a
                    // chart taller than 100 pixels at minimum size.
                    var passed = window.rulesGrid.Rows.Count == 4 && window.logGrid.Rows.Count == 12 &&
                        window.ruleActive.Text == "2" && window.ruleScheduled.Text == "1" && window.ruleDisabled.Text == "1" &&
                        window.tabs.SelectedIndex == 1 && window.chart.Latest.Download > 0 && window.chart.Height > 100;
                    File.WriteAllText(log, "Synthetic fixture only; no live engine or user data.\n" +
                        $"Rules={window.rulesGrid.Rows.Count}; History={window.logGrid.Rows.Count}; Active={window.ruleActive.Text}; Scheduled={window.ruleScheduled.Text}; Disabled={window.ruleDisabled.Text}; Minimum chart height={window.chart.Height}\n" + (passed ? "PASS" : "FAIL"));
                    result = passed ? 0 : 1;
                    // Forces layout and paint so the bitmap reflects the tab and size just set,
                    // then saves the whole window as a PNG.
                    void Capture(string name)
                    {
                        window.PerformLayout();
                        window.Refresh();
                        using var image = new Bitmap(window.Width, window.Height);
                        window.DrawToBitmap(image, new Rectangle(Point.Empty, window.Size));
                        image.Save(Path.Combine(folder, name + ".png"));
                    }
                }
                catch (Exception exception)
                {
                    File.WriteAllText(log, exception.ToString());
                }
                finally
                {
                    // Closing the window ends Application.Run, which returns control to the code
                    // below.
                    window.Close();
                }
            };
            // Blocks on this thread's message loop until the Shown handler closes the window.
            Application.Run(window);
            return result;
        }
        catch (Exception exception)
        {
            File.WriteAllText(log, exception.ToString());
            return 1;
        }
        finally
        {
            // Cleanup is best effort. Files still locked or inaccessible are left behind rather
            // than changing the result.
            try { Directory.Delete(testFolder, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
