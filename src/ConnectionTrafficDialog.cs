/*
 * Shows a grid of connections from the read callback that refreshes once per second, with per-row
 * rates computed against the previous refresh, a text filter, and a chart that follows one chosen
 * connection. Each refresh stores its full result keyed by connection, plus the elapsed time, as
 * the baseline for the next refresh. Toolbar buttons act on the selected row, either passing a new
 * rule to the edit callback or opening lookup tools.
 */
using System.Diagnostics;
namespace ArusLimit;

internal sealed class ConnectionTrafficDialog: Form
{
    private readonly Func<ConnectionTraffic[]> read;
    private readonly Action<NetworkRule> edit;
    private readonly DataGridView grid = new() { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, RowHeadersVisible=false, MultiSelect=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill };
    private readonly RateChart chart = new() { Dock=DockStyle.Bottom, Height=220 };
    private readonly TextBox search = new() { Width=260, PlaceholderText="Aplikasi / IP / port" };
    private readonly System.Windows.Forms.Timer timer = new() { Interval=1000 };
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private Dictionary<TrafficConnectionKey, ConnectionTraffic> previous = [];
    private TrafficConnectionKey? tracked;
    private double last;
    public ConnectionTrafficDialog(Func<ConnectionTraffic[]> read, Action<NetworkRule> edit)
    {
        this.read = read; this.edit = edit; Text = "ArusLimit — Live connection traffic"; Width=1250; Height=760; StartPosition=FormStartPosition.CenterParent;
        var bar = new FlowLayoutPanel { Dock=DockStyle.Top, Height=42, AutoScroll=true, WrapContents=false };
        bar.Controls.Add(search);
        // Each time a connection is picked, charting starts again from an empty chart.
        Button(bar, "Chart selected connection", () => { var c=Selected(); if (c!=null){tracked=Key(c);chart.Clear();}});
        // Rows without a known application are skipped; protocol 6 becomes TCP and anything else
        // becomes UDP.
        Button(bar, "Create connection rule", () => { var c=Selected(); if (c==null||c.Application=="(unknown)")return; edit(new NetworkRule{Name="Connection "+c.RemoteAddress,Application=c.Application,Protocol=c.Protocol==6?RuleProtocol.TCP:RuleProtocol.UDP,LocalAddress=c.LocalAddress,LocalPort=c.LocalPort,RemoteAddress=c.RemoteAddress,RemotePort=c.RemotePort,Priority=10});});
        Button(bar, "GeoIP / reputation", () => { var c=Selected(); if(c!=null) using(var dialog=new NetworkToolsDialog(c.Application=="(unknown)"?null:c.Application,c.RemoteAddress)) dialog.ShowDialog(this); });
        foreach(var column in new[]{"Application","Protocol","Local","Remote","DL rate","UL rate","DL bytes","UL bytes","Dropped","Last seen"}) grid.Columns.Add(column,column);
        Controls.Add(grid);
        Controls.Add(chart);
        Controls.Add(bar);
        timer.Tick += (_,_) => RefreshRows(); Shown+=(_,_)=>{RefreshRows();timer.Start();}; FormClosed+=(_,_)=>{timer.Stop();timer.Dispose();};
    }
    /// <summary>
    /// Any exception from a button action is shown in a message box instead of escaping the click
    /// handler.
    /// </summary>
    private static void Button(FlowLayoutPanel bar, string text, Action action) { var button=new Button{Text=text, AutoSize=true}; button.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(ex.Message);}}; bar.Controls.Add(button); }
    private static TrafficConnectionKey Key(ConnectionTraffic row) => row.Key;
    private ConnectionTraffic? Selected() => grid.CurrentRow?.Tag as ConnectionTraffic;
    private void RefreshRows()
    {
        var seconds=clock.Elapsed.TotalSeconds-last; var rows=read(); var dictionary=rows.ToDictionary(Key);
        (double DL,double UL) Rate(ConnectionTraffic row){if(last==0||seconds<=0||!previous.TryGetValue(Key(row),out var old))return(0,0);return(Math.Max(0,row.Download-old.Download)*.008/seconds,Math.Max(0,row.Upload-old.Upload)*.008/seconds);}
        // A tracked connection that has vanished still adds a zero point, so the chart keeps
        // moving.
        if(tracked is {} k){ var point=dictionary.TryGetValue(k,out var r)?Rate(r):(0,0); chart.Add(point.DL,point.UL);}
        // Rows.Clear drops the selection, so its key is saved here and reselected below; with
        // nothing selected, the tracked connection is reselected instead.
        var keep=Selected() is {} selected?Key(selected):tracked;
        grid.SuspendLayout();
        try
        {
            grid.Rows.Clear();
            // The filter matches case-insensitively against the application and both endpoints,
            // but not the protocol.
            foreach (var row in rows.Where(x=>$"{x.Application} {x.LocalAddress}:{x.LocalPort} {x.RemoteAddress}:{x.RemotePort}".Contains(search.Text,StringComparison.OrdinalIgnoreCase)))
            {
                var rate=Rate(row);
                var index=grid.Rows.Add(row.Application,row.Protocol==6?"TCP":"UDP",$"{row.LocalAddress}:{row.LocalPort}",$"{row.RemoteAddress}:{row.RemotePort}",RateUnits.Format(rate.DL),RateUnits.Format(rate.UL),row.Download,row.Upload,row.Dropped,row.LastSeen.ToString("HH:mm:ss"));
                grid.Rows[index].Tag=row; if(keep is {} current && current==Key(row))grid.CurrentCell=grid.Rows[index].Cells[0];
            }
        }
        finally{grid.ResumeLayout();}
        previous=dictionary;last=clock.Elapsed.TotalSeconds;
    }
}
