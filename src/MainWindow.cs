/*
 * Hosts the main bandwidth-manager window. It owns the rule stores, the quota ledger, the traffic
 * journal and the optional capture engine. A one-second timer samples processes and traffic on a
 * worker task and feeds the result into the shared TrafficTree. RenderRows then applies the
 * current rules to the tree and flattens it into the `visible` list, which the virtual grid reads
 * row by row. Every rule edit, whether from the grid, the operations window or a remote request,
 * goes through SaveRule or ApplyAdvanced. These persist the change, push it into a running engine
 * and re-render the grid. Two static harnesses drive the same window headlessly and write logs and
 * screenshots.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Security.Principal;
using Application = System.Windows.Forms.Application;
using Control = System.Windows.Forms.Control;
using FlowDirection = System.Windows.Forms.FlowDirection;

namespace ArusLimit;
internal sealed class MainWindow : Form
{
    /// <summary>
    /// These colours are shared with the nested RuleDialog, so both windows use the same dark
    /// palette.
    /// </summary>
    static readonly Color Background = Color.FromArgb(17, 23, 33), PanelColor = Color.FromArgb(27, 36, 49), Foreground = Color.FromArgb(231, 239, 248), Muted = Color.FromArgb(153, 173, 193), Accent = Color.FromArgb(43, 113, 206);
    /// <summary>
    /// The stores, ledger and journal live for the whole window. The engine reads them, and
    /// OperationsWindow receives the same instances, so both windows see the same rule and history
    /// state.
    /// </summary>
    readonly RuleStore store = new();
    readonly AdvancedStore advanced = new();
    readonly QuotaLedger quotas = new();
    readonly TrafficJournal journal = new();
    readonly RemoteUsers remoteUsers = new();
    /// <summary>
    /// Holds at most one operations window; OpenOperations reuses it until it is disposed.
    /// </summary>
    OperationsWindow? operations;
    readonly DataGridView grid = new VirtualTrafficGrid();
    readonly TextBox search = new();
    readonly Label status = new(), totals = new(), queue = new();
    readonly Button power = new();
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    /// <summary>
    /// Null means capture is stopped. Rate, byte and drop columns show "-" while it is null, and
    /// Tick uses reference equality on this field to drop results that a start or stop has made
    /// stale.
    /// </summary>
    LimiterEngine? engine;
    /// <summary>
    /// refreshing stops a second Tick from overlapping a slow one. closing is set first in
    /// FormClosing so later ticks and renders do nothing. expandAll flips the meaning of the
    /// expanded set. updatingTree silences SelectionChanged while rows are rebuilt.
    /// </summary>
    bool refreshing, closing, expandAll, updatingTree;
    /// <summary>
    /// -1 means no header has been clicked, so SortNodes uses its default order: nodes with rules
    /// first, then active ones, then by name.
    /// </summary>
    int sortColumn = -1;
    bool sortDescending = true;
    /// <summary>
    /// Maps each top-level application path to its latest download and upload rate. Tick replaces
    /// the whole dictionary on every sample, and the totals card and remote status both sum it.
    /// </summary>
    Dictionary<string,(double Down,double Up)> latestRates = new(StringComparer.OrdinalIgnoreCase);
    readonly TrafficTree tree = new();
    readonly PeerNames peerNames = new();
    /// <summary>
    /// Holds node ids that differ from the default chosen by expandAll. It lists open nodes when
    /// expandAll is false and closed nodes when it is true, so flipping expandAll and clearing this
    /// set resets every branch at once.
    /// </summary>
    readonly HashSet<string> expanded = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches executable icons by path. AppIcon empties the cache when it reaches 1024 entries, and
    /// the grid's Disposed handler disposes whatever is left.
    /// </summary>
    readonly Dictionary<string,Bitmap> icons = new(StringComparer.OrdinalIgnoreCase);
    readonly ComboBox treeFilter = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Label treeDetails = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    readonly ContextMenuStrip rowMenu = new();
    /// <summary>
    /// The flattened rows in display order. Grid row i is always visible[i], and every grid event
    /// handler bounds-checks against this list.
    /// </summary>
    List<TrafficNode> visible = new();
    ProcessIdentity[] runningProcesses = Array.Empty<ProcessIdentity>();
    /// <summary>
    /// Used instead of `expanded` while the search box has text. During a search every node is open
    /// unless its id is in this set.
    /// </summary>
    readonly HashSet<string> searchCollapsed = new(StringComparer.Ordinal);

    /// <summary>
    /// When benchmark is true the account button is not attached and the Shown handler neither
    /// starts the timer nor ticks, so a test harness can feed the tree by hand.
    /// </summary>
    public MainWindow(bool startAfterElevation, bool benchmark = false)
    {
        Text = "ArusLimit v2.6.0  •  Network bandwidth manager"; BackColor = Background; ForeColor = Foreground; Font = new Font("Segoe UI", 10f); StartPosition = FormStartPosition.CenterScreen; Size = new Size(1380, 800); MinimumSize = new Size(850, 520);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 6 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(root);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 510));
        var title = new Panel { Dock = DockStyle.Fill };
        title.Controls.Add(new Label { Text = "ArusLimit", Font = new Font("Segoe UI", 23f, FontStyle.Bold), AutoSize = true, Location = new Point(0, 0) });
        title.Controls.Add(new Label { Text = "Kontrol bandwidth per aplikasi Windows", ForeColor = Muted, AutoSize = true, Location = new Point(3, 45) });
        header.Controls.Add(title, 0, 0);
        // The one power button toggles capture, choosing the action from whether an engine
        // currently exists.
        StyleButton(power, "Mulai limiter", true); power.Anchor = AnchorStyles.Right; power.Click += (_, _) => { if (engine == null) StartEngine(); else StopEngine(); };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 10, 0, 0) };
        actions.Controls.Add(power);
        AddButton(actions, "Control Center", OpenOperations);
        var account = new Button(); StyleButton(account, "Masuk / Akun", false); account.Width = 175;
        actions.Controls.Add(account);
        // Account sign-in is attached only outside benchmark mode.
        if (!benchmark) LanriLix.DesktopAccount.Attach(this, account, "ArusLimit");
        header.Controls.Add(actions, 1, 0); root.Controls.Add(header, 0, 0);

        var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 }; for (int i = 0; i < 3; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        AddCard(cards, 0, "STATUS ENGINE", status); AddCard(cards, 1, "TRAFFIC TERPANTAU", totals); AddCard(cards, 2, "ANTREAN / DIAGNOSTIK", queue); root.Controls.Add(cards, 0, 1);

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 8, 0, 0) };
        search.Width = 230; search.PlaceholderText = "App / PID / IP / hostname / port"; search.BackColor = PanelColor; search.ForeColor = Foreground; search.BorderStyle = BorderStyle.FixedSingle; search.Margin = new Padding(0, 5, 12, 0);
        // A changed search term forgets the collapses from the previous search, so every new
        // search starts fully expanded.
        search.TextChanged += (_, _) => { searchCollapsed.Clear(); RenderRows(); };
        toolbar.Controls.Add(search);
        AddButton(toolbar, "Tambah EXE", AddExecutable); AddButton(toolbar, "Atur limit", EditSelected); AddButton(toolbar, "Toggle rule", ToggleSelected); AddButton(toolbar, "Hapus rule", RemoveSelected); AddButton(toolbar, "Expand All", () => SetAll(true)); AddButton(toolbar, "Collapse All", () => SetAll(false));
        root.Controls.Add(toolbar, 0, 2);

        var treeTools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        treeTools.Controls.Add(new Label { Text = "Units", AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 6, 12, 0) });
        var unitSelector = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 135, BackColor = PanelColor, ForeColor = Foreground };
        // The selector index is the RateUnit value cast to int, so the order of RateUnits.Labels
        // must match the enum order.
        unitSelector.Items.AddRange(RateUnits.Labels.Cast<object>().ToArray()); unitSelector.SelectedIndex = (int)RateUnits.Current;
        unitSelector.SelectedIndexChanged += (_, _) => {
            // Resetting SelectedIndex in the catch below fires this handler again. This guard
            // stops that second call from saving or rendering again.
            if (unitSelector.SelectedIndex == (int)RateUnits.Current) return;
            try { RateUnits.Save((RateUnit)unitSelector.SelectedIndex); }
            catch (Exception ex) { MessageBox.Show("Gagal menyimpan Units: " + ex.Message); unitSelector.SelectedIndex = (int)RateUnits.Current; return; }
            // Re-renders so the rate and limit columns switch to the new unit, and tells an open
            // operations window to do the same.
            RenderRows(); operations?.RefreshRateUnits();
        };
        treeTools.Controls.Add(unitSelector);
        treeTools.Controls.Add(new Label { Text = "Filter", AutoSize = true, ForeColor = Muted, Margin = new Padding(20, 6, 8, 0) }); treeTools.Controls.Add(treeFilter); treeTools.Controls.Add(new Label { Text = "  Tree rules: right-click  |  Host: verified PTR  |  Scroll right for endpoints", AutoSize = true, ForeColor = Muted, Margin = new Padding(8, 6, 0, 0) }); root.Controls.Add(treeTools, 0, 3);
        grid.Dock = DockStyle.Fill; grid.BackgroundColor = PanelColor; grid.BorderStyle = BorderStyle.None; grid.GridColor = Color.FromArgb(48,61,77); grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(38,50,66), ForeColor = Foreground, Font = new Font(Font, FontStyle.Bold) };
        grid.DefaultCellStyle = new DataGridViewCellStyle { BackColor = PanelColor, ForeColor = Foreground, Font = Font, SelectionBackColor = Color.FromArgb(43,77,113), SelectionForeColor = Color.White }; grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(30,40,54); grid.RowHeadersVisible = false; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = false; grid.ReadOnly = true; grid.MultiSelect = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.RowTemplate.Height = 34; grid.ColumnHeadersHeight = 38;
        // ConfigureTree runs after the general grid styling above. It overrides the column
        // auto-size mode and row height set there and adds the columns that RenderRows needs
        // before it does anything.
        ConfigureTree();
        root.Controls.Add(grid, 0, 4);
        treeDetails.ForeColor = Muted; root.Controls.Add(treeDetails, 0, 5);

        // If loading fails, the error is shown and the window still opens with whatever rules the
        // store holds.
        try { store.Load(); } catch (Exception ex) { MessageBox.Show("Gagal memuat rule: " + ex.Message); }
        UpdateStatus();
        timer.Tick += (_, _) => Tick();
        // Ticks once right away so the tree is filled before the first timer interval. A process
        // relaunched by the elevation path starts capture on its own.
        Shown += (_, _) => { if (benchmark) return; Tick(); timer.Start(); if (startAfterElevation) StartEngine(); };
        // closing is set before anything else, so a pending Tick, RenderRows and StopEngine's
        // status update all become no-ops while controls are torn down.
        FormClosing += (_, _) => { closing = true; timer.Stop(); operations?.Close(); StopEngine(); };
    }
    /// <summary>
    /// Width is the larger of a minimum and the measured text width plus 24 px. The minimum is 150
    /// for accent buttons and "Control Center" and 125 for the rest. Example: a plain button whose
    /// text measures 140 px gets 164 px.
    /// </summary>
    static void StyleButton(Button button, string text, bool accent = false) { button.Text = text; button.Size = new Size(Math.Max(accent || text == "Control Center" ? 150 : 125, TextRenderer.MeasureText(text, button.Font).Width + 24), 36); button.AutoEllipsis = true; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.BackColor = accent ? Accent : Color.FromArgb(45,60,78); button.ForeColor = Foreground; button.Cursor = Cursors.Hand; }
    /// <summary>
    /// The action is wrapped in a lambda, so it runs only on click, not when the button is built.
    /// </summary>
    static void AddButton(Control parent, string title, Action action) { var b = new Button(); StyleButton(b, title); b.Click += (_,_) => action(); parent.Controls.Add(b); }
    /// <summary>
    /// Each card is a panel with a small muted title at the top and the caller's live label below
    /// it. The caller keeps the label so it can update the value later.
    /// </summary>
    static void AddCard(TableLayoutPanel parent, int column, string title, Label value) { var p = new Panel { Dock = DockStyle.Fill, BackColor = PanelColor, Margin = new Padding(0,0,8,5) }; p.Controls.Add(new Label { Text = title, ForeColor = Muted, AutoSize = true, Location = new Point(12, 7), Font = new Font("Segoe UI", 9f) }); value.Location = new Point(12, 30); value.Size = new Size(400, 29); value.Font = new Font("Segoe UI", 11f, FontStyle.Bold); value.ForeColor = Foreground; p.Controls.Add(value); parent.Controls.Add(p, column, 0); }

    /// <summary>
    /// Checks the current process token for the built-in Administrators role.
    /// </summary>
    static bool IsAdmin() { using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
    void StartEngine()
    {
        // Calling this again while an engine exists does nothing.
        if (engine != null) return;
        // Network capture is the control plane. Never run it as a normal user.
        if (!IsAdmin())
        {
            try
            {
                // Relaunches this executable through the shell's "runas" verb with --elevated,
                // then closes this copy. If the elevation prompt is refused, Process.Start throws,
                // and the catch keeps the current window open.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", Arguments = "--elevated" });
                Close();
            }
            catch (Exception ex) { MessageBox.Show("Tidak dapat menjalankan sebagai Administrator: " + ex.Message); }
            return;
        }

        // The engine gets the current rule sets at construction. Later edits reach it only through
        // UpdateRules.
        var next = new LimiterEngine(store.Rules.Values, advanced.Rules, journal, quotas);
        // The field is assigned only after Start succeeds. On failure the half-started engine is
        // disposed and the field stays null, so the UI stays in the stopped state.
        try { next.Start(); engine = next; }
        catch (Exception ex) { next.Dispose(); MessageBox.Show(ex.Message, "Limiter gagal dimulai", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        // Clears samples from the previous state so rates are not computed across a start
        // boundary.
        tree.Reset(); latestRates.Clear();
        UpdateStatus();
    }
    void StopEngine()
    {
        // The field is cleared before Dispose, so any Tick already awaiting sees a different
        // reference and discards its result.
        var captured = engine;
        engine = null;
        captured?.Dispose();
        tree.Reset(); latestRates.Clear();
        // During shutdown the status labels are not touched.
        if (!closing) UpdateStatus();
    }
    void UpdateStatus()
    {
        status.Text = engine == null ? "Nonaktif" : "Aktif"; status.ForeColor = engine == null ? Muted : Color.FromArgb(104,220,172); power.Text = engine == null ? "Mulai limiter" : "Hentikan";
        // While stopped, the traffic and queue cards show a dash. While running, RenderRows fills
        // them on every render.
        if (engine == null) { totals.Text = "—"; queue.Text = "—"; }
    }

    /// <summary>
    /// Runs on the UI thread. The refreshing flag makes a tick that fires during a slow sample skip
    /// rather than queue behind it.
    /// </summary>
    async void Tick()
    {
        if (refreshing || closing) return;
        refreshing = true;
        try
        {
            // Captures the engine once, so the worker task and the staleness check below refer to
            // the same instance.
            LimiterEngine? captured = engine;
            var captureTask = Task.Run(() =>
            {
                // Process enumeration and the hierarchy snapshot run on the thread pool to keep
                // the UI responsive.
                ProcessIdentity[] running = TrafficTree.RunningProcesses();
                // Without an engine, the snapshot has no measured traffic and only lists active
                // connections from OwnerSnapshot, so the tree still shows applications and
                // connections.
                HierarchySnapshot current = captured?.Hierarchy() ?? new HierarchySnapshot(
                    Array.Empty<ConnectionTraffic>(), Array.Empty<ProcessTraffic>(), OwnerSnapshot.Read(false, false).Active(),
                    new Dictionary<string,(long Download,long Upload,long Dropped)>(StringComparer.OrdinalIgnoreCase));
                return (running, current);
            });
            (ProcessIdentity[] running, HierarchySnapshot current) = await captureTask;
            // The result is dropped if the window is closing or the engine was started or stopped
            // during the await, because it no longer matches the current engine.
            if (closing || !ReferenceEquals(captured, engine)) return;
            string? fault = engine?.Fault;
            // An engine fault stops capture before the message box, so later ticks do not reach
            // the faulted engine again.
            if (fault != null) { StopEngine(); status.Text = "Engine error"; MessageBox.Show(fault, "ArusLimit"); return; }
            runningProcesses = running;
            // Collects every application path that has a rule, so Sample can include ruled
            // applications. Advanced rules with the "*" application are left out.
            var appPaths = store.Rules.Keys.Concat(advanced.Rules.Where(r => r.Application != "*").Select(r => r.Application));
            tree.Sample(current, running, appPaths, Environment.TickCount64, captured != null);
            // Rates are keyed by root node path, ignoring case, for the totals card and the remote
            // "status" reply.
            latestRates = tree.Roots.ToDictionary(n => n.Path, n => (n.DownRate, n.UpRate), StringComparer.OrdinalIgnoreCase);
            RenderRows(false);
        }
        catch (Exception ex) { status.AccessibleDescription = ex.ToString(); status.Text = "Monitoring error"; }
        finally { refreshing = false; }
    }
    string? SelectedPath => SelectedNode?.Path;
    void RenderRows(bool sample = false)
    {
        // Does nothing during shutdown, or before ConfigureTree has created the columns.
        if (closing || grid.Columns.Count == 0) return;
        if (engine != null)
        {
            // The totals are sums of the per-application rates from the last sample, not a
            // separate engine counter.
            totals.Text = "DL " + FormatRate(latestRates.Values.Sum(x => x.Down)) + "  UL " + FormatRate(latestRates.Values.Sum(x => x.Up));
            queue.Text = $"{engine.LimitedPackets} limit | {engine.BlockedPackets} blok | {engine.QueueCount} antre";
            var storageError = engine.StorageError;
            // A storage error takes over the status card text while it lasts, and the detail goes
            // into the accessible description.
            if (storageError != null) { status.Text = "Storage error"; status.AccessibleDescription = storageError; } else UpdateStatus();
            queue.AccessibleDescription = $"{engine.CapturedPackets} captured; {engine.UnknownPackets} unknown; WFP {engine.FlowHits} hits/{engine.FlowEvents} events. {engine.FlowError}";
        }
        // Rule limits and access are applied to the tree on every render, so an edit shows up
        // without waiting for the next sample.
        tree.ApplyRules(store.Rules, advanced.Rules);
        RefreshVirtualRows();
    }
    /// <summary>
    /// Orders application paths for a given column. Columns 2 and 3 sort by rate. Columns 4 and 5
    /// sort by limit, with unlimited (0) always last in both directions: limits 0, 500 and 100 give
    /// 500, 100, 0 descending and 100, 500, 0 ascending. Any other column puts ruled paths first.
    /// Missing rates or rules count as 0.
    /// </summary>
    internal static IEnumerable<string> OrderApplications(IEnumerable<string> paths,
        IReadOnlyDictionary<string,LimitRule> rules, IReadOnlyDictionary<string,(double Down,double Up)> rates,
        int column, bool descending)
    {
        IOrderedEnumerable<string> ordered = column switch
        {
            2 => descending ? paths.OrderByDescending(path => rates.GetValueOrDefault(path).Down) : paths.OrderBy(path => rates.GetValueOrDefault(path).Down),
            3 => descending ? paths.OrderByDescending(path => rates.GetValueOrDefault(path).Up) : paths.OrderBy(path => rates.GetValueOrDefault(path).Up),
            4 => descending ? paths.OrderBy(path => (rules.GetValueOrDefault(path)?.DownloadKbps ?? 0) == 0).ThenByDescending(path => rules.GetValueOrDefault(path)?.DownloadKbps ?? 0) : paths.OrderBy(path => (rules.GetValueOrDefault(path)?.DownloadKbps ?? 0) == 0).ThenBy(path => rules.GetValueOrDefault(path)?.DownloadKbps ?? 0),
            5 => descending ? paths.OrderBy(path => (rules.GetValueOrDefault(path)?.UploadKbps ?? 0) == 0).ThenByDescending(path => rules.GetValueOrDefault(path)?.UploadKbps ?? 0) : paths.OrderBy(path => (rules.GetValueOrDefault(path)?.UploadKbps ?? 0) == 0).ThenBy(path => rules.GetValueOrDefault(path)?.UploadKbps ?? 0),
            _ => paths.OrderByDescending(rules.ContainsKey)
        };
        // Ties are broken by file name and then by full path, both ignoring case, so equal keys
        // keep a repeatable order.
        return ordered.ThenBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ThenBy(path => path, StringComparer.OrdinalIgnoreCase);
    }
    static string FormatRate(double value) => RateUnits.Format(value);
    static string FormatLimit(double value) => RateUnits.Limit(value);
    /// <summary>
    /// A chosen executable opens the legacy per-path rule dialog, even if that path is not running.
    /// </summary>
    void AddExecutable() { using var dialog = new OpenFileDialog { Filter = "Aplikasi Windows (*.exe)|*.exe", CheckFileExists = true }; if (dialog.ShowDialog(this) == DialogResult.OK) EditRule(dialog.FileName); }
    void EditSelected() { if (SelectedNode is { } selected) EditNode(selected); }
    void EditRule(string path)
    {
        // A path with no rule starts from 0/0 (unlimited), enabled.
        using var dialog = new RuleDialog(store.Rules.GetValueOrDefault(path) ?? new LimitRule(path,0,0,true));
        if (dialog.ShowDialog(this) == DialogResult.OK) SaveRule(path, dialog.Result);
    }
    void ToggleSelected() { if (SelectedNode is { } selected) ToggleNodeRules(selected); }
    void RemoveSelected() { if (SelectedNode is { } selected) RemoveNodeRules(selected); }
    /// <summary>
    /// A null rule deletes the path's legacy rule.
    /// </summary>
    void SaveRule(string path, LimitRule? rule)
    {
        var old = store.Rules.GetValueOrDefault(path);
        // The store is changed in memory first, because Save writes what the store holds.
        if (rule == null) store.Rules.Remove(path); else store.Rules[path] = rule;
        try { store.Save(); }
        catch (Exception ex)
        {
            // If saving fails, the previous entry, or its absence, is restored, so memory matches
            // what is on disk.
            if (old == null) store.Rules.Remove(path); else store.Rules[path] = old;
            MessageBox.Show("Gagal menyimpan rule: " + ex.Message); return;
        }
        // The engine is updated only after a successful save.
        engine?.UpdateRules(store.Rules.Values, advanced.Rules); RenderRows();
    }
    void OpenOperations()
    {
        if (operations is { IsDisposed:false }) { operations.Activate(); return; }
        // Passes delegates rather than values, so the operations window always reads the current
        // selection, rates, engine and legacy rules.
        operations = new OperationsWindow(advanced, quotas, journal, remoteUsers, () => SelectedPath, () => latestRates, ApplyAdvanced, HandleRemote, IsAdmin,
            () => engine, () => store.Rules.Values.ToArray());
        operations.Show(this);
    }
    /// <summary>
    /// Replace may throw. The grid callers catch that in ReplaceTreeRules and ToggleNodeRules, and
    /// the engine and grid are updated only when it succeeds.
    /// </summary>
    void ApplyAdvanced(List<NetworkRule> rules)
    {
        advanced.Replace(rules);
        engine?.UpdateRules(store.Rules.Values, advanced.Rules);
        RenderRows();
    }
    RemoteResponse HandleRemote(RemoteRequest request)
    {
        // Every remote command, including read-only ones, is refused unless this process is
        // elevated.
        if (!IsAdmin()) return new RemoteResponse(false, "Administrator required.");
        return request.Command switch
        {
            "status" => new RemoteResponse(true, $"{Environment.MachineName} | Engine {(engine == null ? "stopped" : "running")} | DL {FormatRate(latestRates.Values.Sum(x => x.Down))} | UL {FormatRate(latestRates.Values.Sum(x => x.Up))} | Blocked {engine?.BlockedPackets ?? 0} | Rules {advanced.Rules.Count}"),
            "rules" => new RemoteResponse(true, "Rules loaded.", Rules: advanced.Rules.ToList()),
            "connections" => new RemoteResponse(true, "Observed connections (latest 500)", Connections: engine?.ConnectionTraffic(500) ?? Array.Empty<ConnectionTraffic>()),
            "history" => QueryHistory(),
            "statistics" => new RemoteResponse(true, "Daily totals", Statistics: journal.Statistics(DateTime.Today.AddDays(1 - Math.Clamp(request.Days,1,365)), DateTime.Today.AddDays(1)).Take(1000).ToArray()),
            "replace" => ApplyRemote(),
            "start" => ApplyRemote(),
            "stop" => ApplyRemote(),
            _ => new RemoteResponse(false, "Unknown command.")
        };
        RemoteResponse QueryHistory()
        {
            // History covers the last Days×24 hours up to now, uses the request's search text or
            // empty, the "All" filter and a 500-row cap.
            var history = journal.Query(DateTime.Now.AddDays(-Math.Clamp(request.Days,1,365)), DateTime.Now, request.Search ?? "", "All", 500);
            return new RemoteResponse(true, $"{history.Count:N0} rows", History: history.Rows);
        }
        RemoteResponse ApplyRemote()
        {
            // Any command that is neither "replace" nor "start" falls through to stop, because
            // only these three are sent here.
            if (request.Command == "replace")
            {
                if (request.Rules == null) return new RemoteResponse(false, "Missing rules.");
                ApplyAdvanced(request.Rules);
                return new RemoteResponse(true, "Rules saved.", Rules: advanced.Rules.ToList());
            }
            if (request.Command == "start")
            {
                // Admin rights were already confirmed above, so StartEngine starts directly here,
                // and success is read back from the engine field.
                StartEngine();
                return new RemoteResponse(engine != null, engine != null ? "Engine started." : "Engine failed to start.");
            }
            StopEngine();
            return new RemoteResponse(true, "Engine stopped.");
        }
    }
    /// <summary>
    /// Maps the grid's current cell to its node. It gives null when there is no current cell or its
    /// row is beyond the visible list.
    /// </summary>
    TrafficNode? SelectedNode => grid.CurrentCell is { RowIndex: >= 0 } cell && cell.RowIndex < visible.Count ? visible[cell.RowIndex] : null;
    bool Searching => !string.IsNullOrWhiteSpace(search.Text);
    /// <summary>
    /// Three modes. While searching, a node is open unless it is in searchCollapsed. Otherwise
    /// `expanded` lists the exceptions to expandAll. Example: with expandAll true, an id found in
    /// `expanded` is collapsed.
    /// </summary>
    bool IsExpanded(TrafficNode n) => Searching ? !searchCollapsed.Contains(n.Id) : expandAll ? !expanded.Contains(n.Id) : expanded.Contains(n.Id);
    void SetExpanded(TrafficNode n, bool open)
    {
        // While searching, only the search-specific set changes, so normal expansion state comes
        // back when the search is cleared.
        if (Searching) { if (open) searchCollapsed.Remove(n.Id); else searchCollapsed.Add(n.Id); return; }
        // Only nodes whose state differs from expandAll are stored, which keeps the set small
        // after Expand All or Collapse All.
        if (open == expandAll) expanded.Remove(n.Id); else expanded.Add(n.Id);
    }
    void SetAll(bool open)
    {
        if (Searching)
        {
            searchCollapsed.Clear();
            // Collapsing during a search marks both application and process nodes, because an open
            // application would otherwise still show its processes.
            if (!open) foreach (var application in tree.Roots) { searchCollapsed.Add(application.Id); foreach (var process in application.Children) searchCollapsed.Add(process.Id); }
        }
        else { expandAll = open; expanded.Clear(); }
        RenderRows();
    }
    /// <summary>
    /// Leaf nodes cannot be toggled.
    /// </summary>
    void ToggleBranch(TrafficNode n) { if (n.Children.Count == 0) return; SetExpanded(n, !IsExpanded(n)); RenderRows(); }
    void ConfigureTree()
    {
        // In virtual mode the grid stores no values. Each visible cell is requested through
        // CellValueNeeded from the `visible` list.
        grid.VirtualMode = true;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; grid.RowTemplate.Height = 29; grid.AllowUserToResizeRows = false; grid.ShowCellToolTips = true; grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // The order of this column list sets the indexes used by CellValue, SortKey,
        // CellFormatting and the right-alignment list below. Sorting is programmatic, so header
        // clicks only reach the handler further down.
        foreach ((string h,int w) in new (string,int)[] { ("Application / Process / Connection",330),("PID / Count",112),("Download",116),("Upload",116),("Limit DL",110),("Limit UL",110),("Tree access",150),("Transferred",125),("Protocol",100),("Direction",116),("State",140),("Remote host (PTR)",240),("Remote IP",170),("Remote port",120),("Local IP",170),("Local port",105),("Dropped",100),("Executable path",360) })
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.Programmatic });
        // The name column stays in place while the wide endpoint columns scroll sideways.
        grid.Columns[0].Frozen = true;
        foreach (int right in new[] { 1,2,3,4,5,7,13,15,16 }) grid.Columns[right].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        grid.CellValueNeeded += (_, e) => { if (e.RowIndex >= 0 && e.RowIndex < visible.Count) e.Value = CellValue(visible[e.RowIndex], e.ColumnIndex); };
        // Connection rows (level 2) show PID, local endpoint, peer, host and state. Application
        // and process rows show their count with a label chosen by level.
        grid.CellToolTipTextNeeded += (_, e) => { if (e.RowIndex >= 0 && e.RowIndex < visible.Count) { var n=visible[e.RowIndex]; e.ToolTipText = n.Level != 2 ? $"{n.Path}{Environment.NewLine}{n.Count} {(n.Level == 0 ? "running processes" : "active connections")}{Environment.NewLine}{Bytes(n.Download)} DL / {Bytes(n.Upload)} UL" : $"{n.Path}{Environment.NewLine}PID {n.Owner.Pid} | {n.Connection?.LocalAddress}:{n.Connection?.LocalPort} -> {n.Name}{Environment.NewLine}{n.Host} | {n.State}{Environment.NewLine}{Bytes(n.Download)} DL / {Bytes(n.Upload)} UL"; } };
        grid.CellPainting += PaintTreeCell;
        // Only one colour rule applies per cell, in this order: direction colour in column 9, red
        // for "Block" in column 6, a highlight for a nonzero rate in columns 2 and 3, then muted
        // text for an inactive connection.
        grid.CellFormatting += (_, e) => { if (e.RowIndex < 0 || e.RowIndex >= visible.Count || e.CellStyle == null) return; var n=visible[e.RowIndex]; if (e.ColumnIndex == 9 && n.Outbound.HasValue) e.CellStyle.ForeColor = n.Outbound.Value ? Color.LightGreen : Color.Salmon; else if (e.ColumnIndex == 6 && n.Access == "Block") e.CellStyle.ForeColor = Color.Salmon; else if (e.ColumnIndex is 2 or 3 && (e.ColumnIndex == 2 ? n.DownRate : n.UpRate) > 0) e.CellStyle.ForeColor = Color.FromArgb(117,225,192); else if (n.Level == 2 && !n.Active) e.CellStyle.ForeColor = Muted; };
        // Clicking a new column sorts it descending. Clicking the same column again flips
        // direction. Only the sorted column shows a glyph.
        grid.ColumnHeaderMouseClick += (_, e) => { if (e.Button!=MouseButtons.Left || e.ColumnIndex<0) return; sortDescending=sortColumn!=e.ColumnIndex||!sortDescending; sortColumn=e.ColumnIndex; foreach (DataGridViewColumn c in grid.Columns) c.HeaderCell.SortGlyphDirection=c.Index==sortColumn?(sortDescending?SortOrder.Descending:SortOrder.Ascending):SortOrder.None; RenderRows(); };
        // The expander hit area is everything left of 28 + 22×level pixels in the name cell, so a
        // level-1 row toggles for clicks below 50 px. A right-click first moves the current cell
        // to that row, so SelectedNode and the menu actions refer to the row clicked.
        grid.CellMouseClick += (_, e) => { if (e.RowIndex < 0 || e.RowIndex >= visible.Count) return; var node=visible[e.RowIndex]; if (e.Button==MouseButtons.Left && e.ColumnIndex == 0 && e.X < 28 + node.Level * 22) ToggleBranch(node); if (e.Button == MouseButtons.Right) { grid.CurrentCell = grid.Rows[e.RowIndex].Cells[Math.Max(0,e.ColumnIndex)]; ShowRowMenu(node); } };
        // Double-clicking the name of a row with children toggles it. Anywhere else it opens the
        // limit editor for the selected row.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.RowIndex < visible.Count) { if (e.ColumnIndex==0 && visible[e.RowIndex].Children.Count>0) ToggleBranch(visible[e.RowIndex]); else EditSelected(); } };
        // Left and Right collapse and expand branch rows, and Enter edits. Handled keys are
        // suppressed so the grid does not also move its selection.
        grid.KeyDown += (_, e) => { if (SelectedNode is { } n) { if (e.KeyCode is Keys.Left or Keys.Right && n.Children.Count>0) { SetExpanded(n,e.KeyCode==Keys.Right); RenderRows(); e.SuppressKeyPress=e.Handled=true; } else if (e.KeyCode==Keys.Return) { EditSelected(); e.SuppressKeyPress=e.Handled=true; } } };
        // Details are refreshed only for user selection changes, not the ones RefreshVirtualRows
        // makes while rebuilding.
        grid.SelectionChanged += (_,_) => { if(!updatingTree) UpdateDetails(); }; grid.Disposed += (_,_) => { foreach(var icon in icons.Values) icon.Dispose(); icons.Clear(); rowMenu.Dispose(); };
        // The filter index order (0 all, 1 active, 2 with rules) is what Include in
        // RefreshVirtualRows switches on.
        treeFilter.Items.AddRange(new object[] { "All applications", "Active traffic", "With rules" }); treeFilter.SelectedIndex = 0; treeFilter.SelectedIndexChanged += (_,_) => RenderRows();
    }
    /// <summary>
    /// Also serves as the string sort key for columns that SortKey does not cover.
    /// </summary>
    string CellValue(TrafficNode n, int c) => c switch
    {
        0 => n.Name,
        1 => n.Level == 0 ? $"{n.Count} proc" : n.Level == 1 ? $"{(n.Owner.Pid > 0 ? n.Owner.Pid.ToString() : "-")} / {n.Count}" : $"{(n.Owner.Pid > 0 ? n.Owner.Pid.ToString() : "-")}",
        2 => engine == null ? "-" : RateUnits.Compact(n.DownRate),
        3 => engine == null ? "-" : RateUnits.Compact(n.UpRate),
        4 => n.CanRule ? FormatLimit(n.DownLimit) : "-",
        5 => n.CanRule ? FormatLimit(n.UpLimit) : "-",
        6 => n.CanRule ? n.Access + n.AccessSource : "-",
        7 => engine == null ? "-" : Bytes(n.Download + n.Upload),
        8 => n.Connection is { } connection ? connection.Protocol == 6 ? "TCP" : "UDP" : "",
        9 => n.Connection == null ? "" : n.Outbound switch { true => "↗ Outbound", false => "↙ Inbound", _ => "Unknown" },
        10 => n.State,
        11 => n.Host,
        12 => n.Connection?.RemoteAddress ?? "",
        13 => n.Connection is { RemotePort: > 0 } connection ? connection.RemotePort.ToString() : "",
        14 => n.Connection?.LocalAddress ?? "",
        15 => n.Connection?.LocalPort.ToString() ?? "",
        16 => engine == null ? "-" : n.Dropped.ToString("N0"),
        17 => n.Path,
        _ => ""
    };
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TiB, then prints up to two
    /// decimals. Example: 1536 gives "1.5 KiB". Values of 1024 TiB and more stay in TiB.
    /// </summary>
    static string Bytes(long value) { double v = value; string[] u = { "B", "KiB", "MiB", "GiB", "TiB" }; int i = 0; while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; } return $"{v:0.##} {u[i]}"; }
    /// <summary>
    /// Returns a cached bitmap, extracting the icon on the first request for each path.
    /// </summary>
    Bitmap AppIcon(string path)
    {
        if (icons.TryGetValue(path, out var existing)) return existing;
        Bitmap bitmap;
        try
        {
            using var icon = Icon.ExtractAssociatedIcon(path);
            bitmap = icon?.ToBitmap() ?? SystemIcons.Application.ToBitmap();
        }
        catch { bitmap = SystemIcons.Application.ToBitmap(); }
        // When 1024 icons are cached, all of them are disposed and the cache starts again empty.
        if (icons.Count >= 1024) { foreach (var cached in icons.Values) cached.Dispose(); icons.Clear(); }
        icons[path] = bitmap;
        return bitmap;
    }
    /// <summary>
    /// Draws the name column by hand: 22 px of indent per level, connector lines for child rows, an
    /// expander triangle, an icon or direction mark, then the name with an ellipsis. Every other
    /// column uses default painting.
    /// </summary>
    void PaintTreeCell(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.Graphics == null || e.CellStyle == null || e.RowIndex < 0 || e.RowIndex >= visible.Count || e.ColumnIndex != 0) return;
        var n = visible[e.RowIndex]; e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
        // The drawing x starts 8 px into the cell plus 22 px per level, and the text is centred on
        // the row. Example: a level-2 row starts at CellBounds.X + 52. Selected rows draw in
        // white.
        int x = e.CellBounds.X + 8 + n.Level * 22, y = e.CellBounds.Y + e.CellBounds.Height / 2; var color = (e.State & DataGridViewElementStates.Selected) != 0 ? Color.White : n.Level == 0 ? Foreground : Muted;
        using var pen = new Pen(Color.FromArgb(74,92,112)); if (n.Level > 0) e.Graphics.DrawLine(pen, x - 11, y - 14, x - 11, y); if (n.Level>0) e.Graphics.DrawLine(pen,x-11,y,x-2,y);
        // A downward triangle marks an open branch and a right-pointing one a closed branch.
        // Leaves get no triangle.
        if (n.Children.Count > 0) { using var brush = new SolidBrush(color); Point[] arrow = IsExpanded(n) ? new[] { new Point(x,y-3),new Point(x+10,y-3),new Point(x+5,y+3) } : new[] { new Point(x+2,y-5),new Point(x+2,y+5),new Point(x+8,y) }; e.Graphics.FillPolygon(brush, arrow); }
        x += 16;
        // Applications and processes show their executable icon. Connections show an arrow
        // coloured by direction, or a dot when direction is unknown.
        if (n.Level < 2) e.Graphics.DrawImage(AppIcon(n.Path), x, y - 9, 18, 18);
        else {
            using var brush = new SolidBrush(n.Outbound switch { true => Color.LightGreen, false => Color.Salmon, _ => Muted });
            if (n.Outbound is { } outbound) { Point[] arrow = outbound ? new[] { new Point(x+2,y+6),new Point(x+12,y-5),new Point(x+6,y-5),new Point(x+12,y-5),new Point(x+12,y+1) } : new[] { new Point(x+2,y-6),new Point(x+12,y+5),new Point(x+6,y+5),new Point(x+12,y+5),new Point(x+12,y-1) }; using var linePen=new Pen(brush,2); e.Graphics.DrawLines(linePen,arrow); }
            else e.Graphics.FillEllipse(brush,x+4,y-4,8,8);
        }
        x += 24;
        TextRenderer.DrawText(e.Graphics, n.Name, e.CellStyle.Font ?? Font, new Rectangle(x, e.CellBounds.Top, Math.Max(0, e.CellBounds.Right - x - 3), e.CellBounds.Height), color, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // Marking the cell handled stops the grid from drawing its own text on top.
        e.Handled = true;
    }
    /// <summary>
    /// Numeric key for the numeric columns. Column 1 uses the process count for applications and
    /// the PID below that. Columns not listed return 0.
    /// </summary>
    double SortKey(TrafficNode n) => sortColumn switch { 1 => n.Level==0?n.Count:n.Owner.Pid, 2 => n.DownRate, 3 => n.UpRate, 4 => n.DownLimit, 5 => n.UpLimit, 7 => n.Download+n.Upload, 13 => n.Connection?.RemotePort ?? 0, 15 => n.Connection?.LocalPort ?? 0, 16 => n.Dropped, _ => 0 };
    /// <summary>
    /// Numeric columns sort by SortKey. For the limit columns 4 and 5 a 0 limit sorts last in
    /// either direction. Other clicked columns sort by their display text, and with no sort column
    /// the order is nodes with rules, then active ones, then by name. Every branch ends on Id, so
    /// siblings with equal keys keep a stable order between refreshes.
    /// </summary>
    IEnumerable<TrafficNode> SortNodes(IEnumerable<TrafficNode> rows) => sortColumn is >=1 and <=5 or 7 or 13 or 15 or 16
        ? (sortDescending ? rows.OrderBy(n => sortColumn is 4 or 5 && SortKey(n)==0).ThenByDescending(SortKey) : rows.OrderBy(n => sortColumn is 4 or 5 && SortKey(n)==0).ThenBy(SortKey)).ThenBy(n=>n.Name, StringComparer.OrdinalIgnoreCase).ThenBy(n=>n.Id, StringComparer.Ordinal)
        : sortColumn >= 0
        ? (sortDescending ? rows.OrderByDescending(n => CellValue(n, sortColumn), StringComparer.OrdinalIgnoreCase) : rows.OrderBy(n => CellValue(n, sortColumn), StringComparer.OrdinalIgnoreCase)).ThenBy(n=>n.Id, StringComparer.Ordinal)
        : rows.OrderByDescending(n=>n.HasRule).ThenByDescending(n=>n.Active).ThenBy(n=>n.Name, StringComparer.OrdinalIgnoreCase).ThenBy(n=>n.Id, StringComparer.Ordinal);
    /// <summary>
    /// Rebuilds `visible` from the tree while keeping the user's place. The selected node and the
    /// top row are remembered by id, the horizontal scroll by offset, and all are restored after
    /// the rebuild.
    /// </summary>
    void RefreshVirtualRows()
    {
        string? selected = SelectedNode?.Id;
        int oldTop = grid.FirstDisplayedScrollingRowIndex;
        string? anchor = oldTop >=0 && oldTop < visible.Count ? visible[oldTop].Id : null;
        int oldX = grid.HorizontalScrollingOffset;
        var next = new List<TrafficNode>();
        string term = search.Text.Trim();

        // Filter 1 keeps active nodes, filter 2 keeps nodes with rules, and filter 0 keeps
        // everything.
        bool Include(TrafficNode n) => treeFilter.SelectedIndex switch { 1 => n.Active, 2 => n.HasRule, _ => true };
        bool Matches(TrafficNode n) => term.Length == 0 || n.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase);
        // Returns true when this node matches both search and filter, or when any descendant does.
        // A search match passes down to all children. A filter pass passes down only under "With
        // rules", so a ruled application shows all its processes, while "Active traffic" tests
        // each child on its own.
        bool Show(TrafficNode n, bool parentSearch, bool parentFilter)
        {
            bool matched = parentSearch || Matches(n), filter = parentFilter || Include(n);
            return (matched && filter) || n.Children.Any(c => Show(c, matched, filter && treeFilter.SelectedIndex == 2));
        }
        void Add(TrafficNode n, bool parentSearch, bool parentFilter)
        {
            bool matched = parentSearch || Matches(n), filter = parentFilter || Include(n);
            // Same test as Show. A collapsed node whose match is only in hidden descendants is
            // still listed, so the user can expand to reach it.
            if (!(matched && filter) && !n.Children.Any(c => Show(c, matched, filter && treeFilter.SelectedIndex == 2))) return;
            next.Add(n);
            // Children are added only under expanded nodes, and each sibling group is sorted on
            // its own, so rows stay grouped under their parent.
            if (IsExpanded(n)) foreach (var c in SortNodes(n.Children)) Add(c, matched, filter && treeFilter.SelectedIndex == 2);
        }
        // Refreshes every endpoint's host from PeerNames with the second argument false. Only the
        // rows near the top of the view are asked with true, at the end of this method.
        foreach (var application in tree.Roots)
            foreach (var process in application.Children)
                foreach (var connection in process.Children)
                    if (connection.Connection is { RemotePort: > 0 } details) connection.Host = peerNames.Get(details.RemoteAddress, false);

        foreach (var root in SortNodes(tree.Roots)) Add(root,false,false);
        // Changing CurrentCell and RowCount below raises SelectionChanged. The flag stops
        // UpdateDetails from reading a half-restored selection.
        updatingTree=true;
        try
        {
            visible=next;
            // When the row count shrinks by more than 512, existing rows are cleared first and
            // RowCount is then set to the new size.
            if (grid.RowCount!=visible.Count) { if (grid.RowCount - visible.Count > 512) grid.Rows.Clear(); grid.RowCount=visible.Count; }
            if (visible.Count>0)
            {
                // Reselects by id, so the selection follows its node even when sorting or
                // expansion moved its index.
                int reselect = selected == null ? -1 : visible.FindIndex(n => n.Id==selected);
                if (reselect >= 0 && grid.CurrentCell?.RowIndex!=reselect) grid.CurrentCell=grid.Rows[reselect].Cells[Math.Max(0,grid.CurrentCell?.ColumnIndex??0)];
                // The old top row is restored by id when it is still shown. Otherwise the old
                // index is clamped into range. Example: oldTop 300, anchor gone, 120 rows now, so
                // the view scrolls to row 119.
                int restore = anchor == null ? -1 : visible.FindIndex(n => n.Id==anchor); if(restore<0) restore=Math.Clamp(oldTop,0,visible.Count-1); if(grid.FirstDisplayedScrollingRowIndex!=restore) grid.FirstDisplayedScrollingRowIndex=restore; if(grid.HorizontalScrollingOffset!=oldX) grid.HorizontalScrollingOffset=oldX;
            }
            grid.Invalidate();
        } finally { updatingTree=false; }
        // Runs once after the flag is cleared, so the details line matches the final selection.
        UpdateDetails();
        int first = Math.Max(0,grid.FirstDisplayedScrollingRowIndex);
        // Up to 64 rows from the first displayed row get PeerNames.Get with true.
        foreach (var visibleNode in visible.Skip(first).Take(64)) if (visibleNode.Connection is { RemotePort: > 0 } details) visibleNode.Host = peerNames.Get(details.RemoteAddress, true);
    }
    void UpdateDetails()
    {
        var n = SelectedNode;
        // With nothing selected, the line shows overall counts and usage hints. Otherwise it shows
        // the selected node in the same form as its tooltip.
        treeDetails.Text = n == null ? $"{tree.Roots.Count:N0} applications | {visible.Count:N0} visible rows | click triangle to expand | right-click rules" : n.Level != 2 ? $"{n.Path}  |  {n.Count} {(n.Level == 0 ? "running processes" : "active connections")}  |  {Bytes(n.Download)} DL / {Bytes(n.Upload)} UL" : $"{n.Path}  |  PID {n.Owner.Pid}  |  {n.Connection?.LocalAddress}:{n.Connection?.LocalPort}  ↔  {n.Name}  |  {n.State}  |  {Bytes(n.Download)} DL / {Bytes(n.Upload)} UL";
    }
    void ShowRowMenu(TrafficNode n)
    {
        // The menu is rebuilt on each right-click, so labels and enabled states match the clicked
        // node.
        rowMenu.Items.Clear();
        if (n.Children.Count>0) AddItem(IsExpanded(n)?"Collapse":"Expand",()=>ToggleBranch(n));
        // Rule items stay visible but are disabled for nodes that cannot carry rules.
        AddItem($"Set {n.Scope.ToString().ToLowerInvariant()} bandwidth limit",()=>EditNode(n), n.CanRule);
        AddItem("Block connection",()=>SetAccess(n,RuleAction.Block), n.CanRule);
        AddItem("Allow connection",()=>SetAccess(n,RuleAction.Allow), n.CanRule);
        AddItem("Inherit access",()=>SetAccess(n,null), n.CanRule);
        AddItem("Remove local rules",()=>RemoveNodeRules(n), n.CanRule && n.HasRule);
        rowMenu.Items.Add(new ToolStripSeparator());
        AddItem("Copy executable path",()=>Clipboard.SetText(n.Path));
        // Copying the remote IP is offered only for connections with a remote port.
        if (n.Connection is { } c && c.RemotePort>0) AddItem("Copy remote IP",()=>Clipboard.SetText(c.RemoteAddress));
        rowMenu.Show(Cursor.Position);
        void AddItem(string title, Action action, bool enabled = true) { var item = rowMenu.Items.Add(title); item.Enabled=enabled; item.Click += (_,_)=>action(); }
    }
    void EditNode(TrafficNode n)
    {
        if (!n.CanRule) return;
        // The dialog starts from the first enabled-or-not Limit rule that matches this node, then
        // from the legacy path rule for application rows, then from 0/0 enabled.
        var network = advanced.Rules.FirstOrDefault(r => n.Matches(r) && r.Action == RuleAction.Limit);
        var legacy = n.Level == 0 ? store.Rules.GetValueOrDefault(n.Path) : null;
        using var dialog = new RuleDialog(new LimitRule(n.Path, network?.DownloadKbps ?? legacy?.DownloadKbps ?? 0, network?.UploadKbps ?? legacy?.UploadKbps ?? 0, network?.Enabled ?? legacy?.Enabled ?? true), n.Level == 0 ? n.Name : $"{n.Scope}: {n.Name} (PID {n.Owner.Pid})");
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // An existing Limit rule is copied with the new values through a with-expression, keeping
        // its other fields. Otherwise the node builds a fresh draft.
        var draft = network ?? n.Draft(RuleAction.Limit);
        // The old legacy rule for this path is deleted only after the tree rule is applied, so a
        // failed apply never loses both.
        if (ReplaceTreeRules(n, r => r.Action == RuleAction.Limit, draft with { DownloadKbps=dialog.Result.DownloadKbps, UploadKbps=dialog.Result.UploadKbps, Enabled=dialog.Result.Enabled }) && legacy != null) SaveRule(n.Path,null);
    }
    /// <summary>
    /// A null action removes the node's Block and Allow rules, so access falls back to whatever
    /// applies from above.
    /// </summary>
    void SetAccess(TrafficNode n, RuleAction? action)
    {
        if (!n.CanRule) return;
        ReplaceTreeRules(n, r => r.Action is RuleAction.Block or RuleAction.Allow,
            action is { } value ? n.Draft(value) : null);
    }
    bool ReplaceTreeRules(TrafficNode n, Func<NetworkRule,bool> remove, NetworkRule? add)
    {
        try
        {
            // Drops only rules that both match this node and pass the remove filter. Every rule
            // for other nodes, and other rule kinds on this node, is kept.
            var rules = advanced.Rules.Where(r => !n.Matches(r) || !remove(r)).ToList();
            if (add != null) rules.Add(add);
            ApplyAdvanced(rules);
            // Returns false when the apply throws, after showing the error, so callers can skip
            // follow-up changes.
            return true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Rule error"); return false; }
    }
    void RemoveNodeRules(TrafficNode n)
    {
        // The legacy path rule is also deleted for application rows, but only after the tree rules
        // are removed.
        if (ReplaceTreeRules(n, _ => true, null) && n.Level == 0 && store.Rules.ContainsKey(n.Path)) SaveRule(n.Path,null);
    }
    void ToggleNodeRules(TrafficNode n)
    {
        var matches = advanced.Rules.Where(n.Matches).ToArray();
        if (matches.Length > 0)
        {
            // If any matching rule is enabled, all of them are disabled. If none are, all are
            // enabled. Example: one enabled and one disabled rule both become disabled.
            bool enable = !matches.Any(r => r.Enabled);
            try { ApplyAdvanced(advanced.Rules.Select(r => n.Matches(r) ? r with { Enabled=enable } : r).ToList()); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
        // The legacy rule for an application row is flipped on its own, so it can end in a
        // different state from the tree rules.
        if (n.Level == 0 && store.Rules.TryGetValue(n.Path,out var existing)) SaveRule(n.Path,existing with { Enabled=!existing.Enabled });
    }
    /// <summary>
    /// Opens a real window, filters it to one executable, checks collapse and refresh behaviour,
    /// writes a text log and two screenshots to the folder, and returns 0 only when every check
    /// passes. With active set, it also runs capture with no rules and requires measured traffic.
    /// </summary>
    internal static int CaptureTreeEvidence(string folder, bool active = false)
    {
        Directory.CreateDirectory(folder); using var form = new MainWindow(false);
        int exit = 1; string stem = active ? "tree-chrome-active" : "tree-chrome", log = Path.Combine(folder, stem + ".txt");
        form.Shown += async (_, _) => { try {
            // Active mode needs elevation and starts an engine with empty rule lists. It assigns
            // the engine to the form directly and resets the tree, as StartEngine does.
            if (active) { if (!IsAdmin()) throw new InvalidOperationException("Administrator required."); var capture = new LimiterEngine(Array.Empty<LimitRule>(), Array.Empty<NetworkRule>()); try { capture.Start(); form.engine = capture; } catch { capture.Dispose(); throw; } form.tree.Reset(); form.UpdateStatus(); File.WriteAllText(Path.Combine(folder,"tree-active-ready.txt"),"Capture started"); }
            // Setting the search text renders right away. The delay lets several timer ticks fill
            // the tree with live processes.
            form.search.Text="chrome.exe"; await Task.Delay(3500);
            var process = form.visible.ToArray().FirstOrDefault(n => n.Level == 0 && n.Name.Equals("chrome.exe", StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Chrome is not running or inaccessible.");
            // Checks that only application rows remain after collapsing, then checks again after
            // later ticks, to show the collapse survives refreshes.
            form.SetExpanded(process,false); form.RenderRows(); bool collapsed = form.visible.All(n => n.Level == 0); await Task.Delay(1200); bool stable = form.visible.All(n => n.Level == 0);
            // Active capture waits longer so connections build up measurable bytes.
            form.SetAll(true); await Task.Delay(active ? 12000 : 1500);
            // Re-applies the search and the "All" filter and expands everything. In active mode it
            // also sorts by download rate, largest first.
            form.search.Text="chrome.exe"; form.treeFilter.SelectedIndex=0; if(active) { form.sortColumn=2; form.sortDescending=true; } form.SetAll(true);
            var nodes = form.visible.ToArray(); var peers = nodes.Where(n=>n.Level==2 && n.Connection?.RemotePort>0).ToArray();
            // Counts visible rows through the grid itself, not the `visible` list.
            int rowCount = form.grid.Rows.GetRowCount(DataGridViewElementStates.Visible);
            var lines = new List<string> { active ? "Live WinDivert capture; temporary empty rules; measured IP bytes." : "Live Windows IP Helper inventory; capture engine inactive; bandwidth values unavailable.", $"VirtualMode={form.grid.VirtualMode}; visible rows={rowCount}; applications={nodes.Count(n=>n.Level==0)}; processes={nodes.Count(n=>n.Level==1)}; peers={peers.Length}", $"Collapse={collapsed}; stable across refresh={stable}; icons cached={form.icons.Count}; unique peer IPs={peers.Select(n=>n.Connection!.Value.RemoteAddress).Distinct().Count()}", $"Chrome bytes DL={nodes.Where(n=>n.Level==0).Sum(n=>n.Download)} UL={nodes.Where(n=>n.Level==0).Sum(n=>n.Upload)}; captured={form.engine?.CapturedPackets}; errors={form.engine?.Errors}; fault={form.engine?.Fault}" };
            lines.AddRange(peers.Select(n=>$"PID={n.Owner.Pid} {n.State} {n.Connection!.Value.LocalAddress}:{n.Connection.Value.LocalPort} -> {n.Name} PTR={n.Host} DL={n.Download} UL={n.Upload} DLrate={n.DownRate:F2} ULrate={n.UpRate:F2} direction={n.Outbound}"));
            File.WriteAllLines(log,lines); form.grid.Refresh();
            using var evidence = new Bitmap(form.Width,form.Height); form.DrawToBitmap(evidence,new Rectangle(Point.Empty,form.Size)); evidence.Save(Path.Combine(folder,stem + ".png"),ImageFormat.Png);
            // Scrolls right by 900 px and captures again, so the endpoint columns appear in the
            // second image.
            form.grid.HorizontalScrollingOffset=900; form.grid.Refresh(); form.DrawToBitmap(evidence,new Rectangle(Point.Empty,form.Size)); evidence.Save(Path.Combine(folder,stem + "-endpoints.png"),ImageFormat.Png);
            // Passes only when collapse held, virtual mode is on, at least one peer row exists and
            // an icon was loaded. Active mode also needs a connection with bytes and no engine
            // fault.
            exit = collapsed && stable && form.grid.VirtualMode && peers.Length>0 && form.icons.Count>0 && (!active || (nodes.Any(n=>n.Level==2 && n.Download+n.Upload>0) && form.engine?.Fault==null)) ? 0 : 1;
        } catch (Exception ex) { File.WriteAllText(log, ex.ToString()); } finally { form.Close(); } };
        // Blocks until the Shown handler closes the form, then returns the exit code it set.
        Application.Run(form); return exit;
    }
    internal static int TestVirtualTree(string folder)
    {
        // Benchmark mode stops the timer and account code from touching the synthetic tree.
        using var form = new MainWindow(false,true);
        var log = new List<string>{"Synthetic workload for UI scalability only; no real network traffic is asserted."};
        // L rewrites the whole log on each call, so progress stays on disk even if a later step
        // hangs. Check logs PASS or FAIL and throws on the first failure.
        string logPath=Path.Combine(folder,"tree-virtual-test.txt");void L(string s){log.Add(s);File.WriteAllLines(logPath,log);}
        void Check(bool condition,string name){L((condition?"PASS ":"FAIL ")+name);if(!condition)throw new InvalidOperationException(name);}
        int exit=1;
        form.Shown+=(_,_)=>{
            try
            {
                string current=Environment.ProcessPath!;
                var running=new List<ProcessIdentity>();var usage=new List<ProcessTraffic>();var active=new List<ConnectionTraffic>();
                var appCounters=new Dictionary<string,(long Download,long Upload,long Dropped)>(StringComparer.OrdinalIgnoreCase);
                // 100 processes with 500 loopback connections each, all fed through one hand-built
                // snapshot.
                for(int p=0;p<100;p++)
                {
                    // p % 10 spreads the processes over 10 executable paths, giving 10
                    // applications of 10 processes each.
                    string path=Path.Combine(Path.GetDirectoryName(current)!,$"benchmark-{p%10:D2}.exe");
                    int pid=10000+p;running.Add(new ProcessIdentity(pid,path,null,null,null,null,1,null));
                    long sentApp=0,receivedApp=0;
                    for(int c=0;c<500;c++)
                    {
                        long sent=c*100L+p,received=c*10L;sentApp+=sent;receivedApp+=received;
                        active.Add(new ConnectionTraffic(path,6,"127.0.0.1",10000+c,"127.0.0.1",20000+c,sent,received,0,DateTime.Now,pid,1,true));
                    }
                    usage.Add(new ProcessTraffic(path,pid,1,sentApp,receivedApp,0));
                    var counters=appCounters.GetValueOrDefault(path);appCounters[path]=(counters.Download+sentApp,counters.Upload+receivedApp,0);
                }
                // The snapshot has no OS active-connection list. All connections come from the
                // traffic list.
                var snapshot=new HierarchySnapshot(active.ToArray(),usage.ToArray(),Array.Empty<ActiveConnection>(),appCounters);
                long before=GC.GetTotalMemory(true);var sw=Stopwatch.StartNew();
                form.tree.Sample(snapshot,running.ToArray(),Array.Empty<string>(),1000,true);L($"Sample: {sw.ElapsedMilliseconds} ms");
                form.SetAll(true);L($"Expanded: {sw.ElapsedMilliseconds} ms");
                form.grid.Refresh();long after=GC.GetTotalMemory(true);
                L($"Initial sample/expand/paint: {sw.ElapsedMilliseconds} ms; visible={form.visible.Count}; memory delta={(after-before)/1048576.0:F2} MiB");
                // 10 applications + 100 processes + 50,000 connections gives the 50,110 rows
                // expected when everything is expanded.
                Check(form.visible.Count==50110 && form.grid.VirtualMode,"50,110 virtual rows");
                int backedRows=0;for(int i=0;i<form.grid.RowCount;i++)if(form.grid.Rows.SharedRow(i).Index==-1)backedRows++;
                // Counts rows the grid still holds as shared, which shows that virtual mode is not
                // creating a row object per line.
                log.Add($"Shared DataGridView rows: {backedRows}/{form.grid.RowCount}");Check(backedRows>form.grid.RowCount*0.95,"row sharing above 95%");
                form.grid.CurrentCell=form.grid.Rows[25000].Cells[0];L("Selected row 25000");form.grid.FirstDisplayedScrollingRowIndex=24995;L("Scrolled row 24995");
                string selected=form.SelectedNode!.Id,anchor=form.visible[form.grid.FirstDisplayedScrollingRowIndex].Id;
                sw.Restart();form.tree.Sample(snapshot,running.ToArray(),Array.Empty<string>(),2000,true);form.RenderRows();form.grid.Refresh();log.Add($"Full snapshot refresh and paint: {sw.ElapsedMilliseconds} ms");
                // After a fresh sample and render, the same node must still be selected and the
                // same node must still be at the top.
                Check(form.SelectedNode?.Id==selected && form.visible[form.grid.FirstDisplayedScrollingRowIndex].Id==anchor,"selection and scroll anchor retained");
                form.sortColumn=13;form.sortDescending=true;form.RenderRows();var process=form.visible.First(n=>n.Level==1);
                var siblings=form.visible.Skip(form.visible.IndexOf(process)+1).Take(500).ToArray();
                // Sorting column 13 descending must list the first process's 500 connections by
                // remote port from 20499 down to 20000.
                Check(siblings.Select(n=>n.Connection!.Value.RemotePort).SequenceEqual(Enumerable.Range(20000,500).Reverse()),"numeric sibling sorting");
                sw.Restart();form.search.Text="127.0.0.1 20499";
                // Only the connection with remote port 20499 in each process matches. Its process
                // and application ancestors are kept, giving 100 + 100 + 10 = 210 rows.
                Check(form.visible.Count==210 && form.visible.Count(n=>n.Level==2)==100,"search retains matching ancestor branches");
                log.Add($"Search: {sw.ElapsedMilliseconds} ms");form.search.Clear();form.SetAll(false);
                // Collapse All after the search is cleared leaves only the 10 application rows.
                Check(form.visible.Count==10,"collapse all");
                form.tree.Sample(snapshot,running.ToArray(),Array.Empty<string>(),3000,true);form.RenderRows();Check(form.visible.Count==10,"collapse retained on refresh");
                form.SetAll(true);Check(form.visible.Count==50110,"expand all restores rows");
                exit=0;
            }
            catch(Exception ex){log.Add(ex.ToString());}
            finally { File.WriteAllLines(logPath,log);form.Close(); }
        };
        Application.Run(form);return exit;
    }
    /// <summary>
    /// Modal editor for one download and upload limit plus an enabled flag. Each rate input chooses
    /// its own unit.
    /// </summary>
    sealed class RuleDialog : Form
    {
        readonly RateInput down, up;
        readonly CheckBox enabled = new() { Text = "Aktifkan rule", AutoSize = true };
        readonly string path;
        /// <summary>
        /// Builds a new rule from the current inputs on each read, keeping the path of the rule the
        /// dialog opened with.
        /// </summary>
        public LimitRule Result => new(path, down.Kbps, up.Kbps, enabled.Checked);
        public RuleDialog(LimitRule rule, string? caption = null)
        {
            path = rule.Path;
            Text = "Pengaturan bandwidth"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ClientSize = new Size(450, 255); BackColor = Background; ForeColor = Foreground; Font = new Font("Segoe UI", 10f);
            Controls.Add(new Label { Text = caption ?? Path.GetFileName(path), Font = new Font(Font, FontStyle.Bold), Location = new Point(20, 17), Size = new Size(410,25), AutoEllipsis = true });
            Controls.Add(new Label { Text = "0 = tanpa batas; pilih satuan tiap arah.", ForeColor = Muted, Location = new Point(20, 45), AutoSize = true });
            down = new RateInput(rule.DownloadKbps); SetupNumber(down, "Download", 82);
            up = new RateInput(rule.UploadKbps); SetupNumber(up, "Upload", 120);
            enabled.Checked = rule.Enabled; enabled.Location = new Point(20, 160); Controls.Add(enabled);
            // Because the buttons carry DialogResult values, clicking them closes the modal
            // dialog. AcceptButton and CancelButton also map Enter and Escape to them.
            var save = new Button { DialogResult = DialogResult.OK, Location = new Point(285, 205) }; StyleButton(save, "Simpan", true);
            var cancel = new Button { DialogResult = DialogResult.Cancel, Location = new Point(150, 205) }; StyleButton(cancel, "Batal");
            Controls.Add(save); Controls.Add(cancel); AcceptButton = save; CancelButton = cancel;
        }
        void SetupNumber(RateInput input, string title, int y) { Controls.Add(new Label { Text = title, AutoSize = true, Location = new Point(20, y + 3) }); input.Location = new Point(140, y); input.Size=new Size(285,30); Controls.Add(input); }
    }
    /// <summary>
    /// Double buffering the grid reduces flicker from the custom name-cell painting and the
    /// frequent redraws.
    /// </summary>
    sealed class VirtualTrafficGrid : DataGridView { public VirtualTrafficGrid() => DoubleBuffered = true; }
}
