/*
 * Controls and dialogs of the Control Center, drawn in OperationsWindow's dark palette. RateChart
 * plots the last 120 download and upload samples in Kbit/s with axis labels in the current rate
 * unit. ControlCenterTabs shows one page at a time under a strip of tab buttons. NetworkRuleDialog
 * edits a NetworkRule in place through a property grid and closes on OK only when the rule
 * validates. SecretDialog shows a token or fingerprint once, selectable and copyable.
 */
using System.Drawing.Drawing2D;
using static ArusLimit.OperationsWindow;

namespace ArusLimit;

internal sealed class RateChart : Control
{
    /// <summary>
    /// At most 120 samples are kept; the oldest drops off when a new one arrives.
    /// </summary>
    private const int Capacity = 120;
    private readonly List<(double Download, double Upload)> samples = [];

    /// <summary>When set, the latest download and upload are written in the top-left corner.</summary>
    public bool ShowCurrentValues { get; set; } = true;
    /// <summary>
    /// An empty chart reports (0, 0) for both Latest and Peak.
    /// </summary>
    public (double Download, double Upload) Latest => samples.Count == 0 ? (0, 0) : samples[samples.Count - 1];
    /// <summary>
    /// The two peaks are taken separately over the kept samples, so they can come from different
    /// moments.
    /// </summary>
    public (double Download, double Upload) Peak => samples.Count == 0 ? (0, 0) : (samples.Max(x => x.Download), samples.Max(x => x.Upload));

    public RateChart()
    {
        DoubleBuffered = true;
        BackColor = UiSurface;
        ForeColor = UiMuted;
        MinimumSize = new Size(200, 120);
    }

    public void Add(double download, double upload)
    {
        // Negative rates are clamped to zero, so a line never goes below the plot.
        samples.Add((Math.Max(0, download), Math.Max(0, upload)));
        if (samples.Count > Capacity) samples.RemoveAt(0);
        Invalidate();
    }

    public void Clear() { samples.Clear(); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var font = new Font("Segoe UI", 8.5F);
        // Left margin 78 holds the axis labels. Width loses 78 left and 14 right, height loses 14
        // top and 26 for the time labels, and both are floored at 1 for tiny sizes.
        var plot = new Rectangle(78, 14, Math.Max(1, Width - 92), Math.Max(1, Height - 40));
        // The scale top is 110% of the larger peak, with a floor of 1 so an all-zero chart still
        // scales. Peaks of 800 and 200 give 880, labelled 0, 220, 440, 660 and 880.
        var peak = Math.Max(1, Math.Max(Peak.Download, Peak.Upload)) * 1.1;
        using var grid = new Pen(UiBorder);
        using var text = new SolidBrush(UiMuted);
        // Four horizontal lines labelled from 0 to the top of the scale.
        for (var i = 0; i <= 4; i++)
        {
            // Integer arithmetic: with a height of 100 the lines fall at offsets 0, 25, 50, 75 and
            // 100.
            var y = plot.Bottom - plot.Height * i / 4;
            g.DrawLine(grid, plot.Left, y, plot.Right, y);
            // Labels are raised 8 px to sit roughly centred on their grid line.
            g.DrawString(RateUnits.Format(peak * i / 4), font, text, 4, y - 8);
        }
        g.DrawString("-2 menit", font, text, plot.Left, plot.Bottom + 6);
        g.DrawString("sekarang", font, text, plot.Right - 52, plot.Bottom + 6);
        Series(x => x.Download, UiCyan);
        Series(x => x.Upload, UiAmber);
        if (ShowCurrentValues)
            g.DrawString($"DL {RateUnits.Format(Latest.Download)}  UL {RateUnits.Format(Latest.Upload)}", font, text, plot.Left + 6, plot.Top + 2);

        void Series(Func<(double Download, double Upload), double> value, Color color)
        {
            // DrawLines needs at least two points, so a series with one sample draws nothing.
            if (samples.Count < 2) return;
            // Samples are right-aligned across 120 slots, so the newest is always at plot.Right.
            // With 30 samples the first sits in slot 90 of 0..119, at Left + Width*90/119.
            var points = samples.Select((s, i) => new PointF(plot.Left + plot.Width * (i + Capacity - samples.Count) / (float)(Capacity - 1),
                plot.Bottom - (float)(plot.Height * value(s) / peak))).ToArray();
            using var pen = new Pen(color, 2);
            g.DrawLines(pen, points);
        }
    }

    /// <summary>
    /// Plot geometry depends on size, so any resize redraws the chart.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
}

internal sealed class ControlCenterTabs : Control
{
    /// <summary>
    /// The content panel is added before the strip. Docking then lets the strip take the top 42 px
    /// first, and content fills the rest.
    /// </summary>
    private readonly FlowLayoutPanel strip = new() { Dock = DockStyle.Top, Height = 42, WrapContents = false, AutoScroll = true, BackColor = UiBackground, Padding = new Padding(0, 4, 0, 0) };
    private readonly Panel content = new() { Dock = DockStyle.Fill, BackColor = UiBackground };
    private readonly List<(Button Tab, Panel Page)> pages = [];
    /// <summary>
    /// Stays -1 until the first page is added; SelectedTab is null until then.
    /// </summary>
    private int selected = -1;

    public event EventHandler? SelectedIndexChanged;

    public ControlCenterTabs()
    {
        BackColor = UiBackground;
        Controls.Add(content);
        Controls.Add(strip);
    }

    public Panel? SelectedTab => selected >= 0 ? pages[selected].Page : null;

    public int SelectedIndex
    {
        get => selected;
        set
        {
            // An index outside the added pages throws. Reselecting the current page is ignored and
            // raises no event.
            if (value < 0 || value >= pages.Count) throw new ArgumentOutOfRangeException(nameof(value));
            if (value == selected) return;
            Show(value);
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void AddPage(string title, Panel page)
    {
        var index = pages.Count;
        var tab = new Button { Text = title, AutoSize = true, MinimumSize = new Size(80, 34), FlatStyle = FlatStyle.Flat, ForeColor = UiMuted, BackColor = UiBackground, Margin = new Padding(0, 0, 4, 0), UseMnemonic = false, Cursor = Cursors.Hand };
        tab.FlatAppearance.BorderSize = 0;
        tab.FlatAppearance.MouseOverBackColor = UiRaised;
        // Each tab captures its own index. A click goes through the setter, so user selection
        // raises SelectedIndexChanged.
        tab.Click += (_, _) => SelectedIndex = index;
        strip.Controls.Add(tab);
        // Pages start hidden; only Show makes a page visible.
        page.Visible = false;
        content.Controls.Add(page);
        pages.Add((tab, page));
        // The first page is shown without raising SelectedIndexChanged.
        if (selected < 0) Show(0);
    }

    private void Show(int index)
    {
        selected = index;
        // Every tab and page is restyled, so exactly one page is visible and one tab highlighted.
        for (var i = 0; i < pages.Count; i++)
        {
            pages[i].Page.Visible = i == index;
            pages[i].Tab.BackColor = i == index ? UiRaised : UiBackground;
            pages[i].Tab.ForeColor = i == index ? UiText : UiMuted;
        }
        // Brings the page to the top of the content panel's z-order.
        pages[index].Page.BringToFront();
    }
}

internal sealed class NetworkRuleDialog : Form
{
    private readonly NetworkRule rule;
    private readonly Label message = new() { Dock = DockStyle.Fill, ForeColor = UiRed, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };

    /// <summary>Edits draft itself; the caller uses the same object after OK.</summary>
    public NetworkRuleDialog(NetworkRule draft)
    {
        // The grid edits this same object, so changes land on draft as they are typed, before OK
        // or Cancel.
        rule = draft;
        Text = "Network rule — " + draft.Name; StartPosition = FormStartPosition.CenterParent; Size = new Size(620, 720); MinimumSize = new Size(480, 420);
        BackColor = UiBackground; ForeColor = UiText; Font = new Font("Segoe UI", 10F);
        var properties = new PropertyGrid
        {
            Dock = DockStyle.Fill, SelectedObject = draft, ToolbarVisible = false, PropertySort = PropertySort.NoSort,
            ViewBackColor = UiSurface, ViewForeColor = UiText, LineColor = UiRaised, CategoryForeColor = UiMuted, HelpBackColor = UiRaised, HelpForeColor = UiText
        };
        var ok = new Button { Text = "Simpan", AutoSize = true, MinimumSize = new Size(96, 34), FlatStyle = FlatStyle.Flat, BackColor = UiAccent, ForeColor = UiText };
        var cancel = new Button { Text = "Batal", AutoSize = true, MinimumSize = new Size(96, 34), FlatStyle = FlatStyle.Flat, BackColor = UiRaised, ForeColor = UiText, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            // DialogResult is set, closing the form, only after Validate passes. An
            // ArgumentException shows its message in red and keeps the dialog open; other
            // exceptions are not caught here.
            try { rule.Validate(); DialogResult = DialogResult.OK; }
            catch (ArgumentException error) { message.Text = error.Message; }
        };
        // The message column takes the spare width and the two button columns size to their
        // buttons.
        var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 48, ColumnCount = 3, Padding = new Padding(8, 6, 8, 6) };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bar.Controls.Add(message, 0, 0); bar.Controls.Add(cancel, 1, 0); bar.Controls.Add(ok, 2, 0);
        Controls.Add(properties);
        Controls.Add(bar);
        // Enter triggers OK's validation and Escape cancels.
        AcceptButton = ok; CancelButton = cancel;
    }
}

internal sealed class SecretDialog : Form
{
    public SecretDialog(string title, string secret)
    {
        Text = title; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(640, 150); BackColor = UiBackground; ForeColor = UiText; Font = new Font("Segoe UI", 10F);
        // UseMnemonic is off so an ampersand in the title shows as typed.
        Controls.Add(new Label { Text = title, Location = new Point(16, 14), Size = new Size(608, 24), ForeColor = UiMuted, UseMnemonic = false });
        // Read-only but selectable; the monospace font keeps each character of a token or
        // fingerprint distinct.
        var value = new TextBox { Text = secret, ReadOnly = true, Location = new Point(16, 44), Width = 608, Font = new Font(FontFamily.GenericMonospace, 10F), BackColor = UiSurface, ForeColor = UiText, BorderStyle = BorderStyle.FixedSingle };
        var copy = new Button { Text = "Salin", Location = new Point(408, 96), Size = new Size(104, 34), FlatStyle = FlatStyle.Flat, BackColor = UiAccent, ForeColor = UiText };
        var close = new Button { Text = "Tutup", Location = new Point(520, 96), Size = new Size(104, 34), FlatStyle = FlatStyle.Flat, BackColor = UiRaised, ForeColor = UiText, DialogResult = DialogResult.OK };
        // The caption change confirms the copy; the clipboard holds the full secret.
        copy.Click += (_, _) => { Clipboard.SetText(secret); copy.Text = "Tersalin"; };
        Controls.AddRange([value, copy, close]);
        // Enter and Escape both close the dialog with DialogResult.OK.
        AcceptButton = close; CancelButton = close;
        // Waiting for Shown lets focus and selection apply to the visible box, so the secret is
        // ready for keyboard copy.
        Shown += (_, _) => { value.Focus(); value.SelectAll(); };
    }
}
