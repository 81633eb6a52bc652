using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;

namespace ArusLimit;

sealed class TrafficTree
{
    readonly Dictionary<TrafficProcessKey, (long down, long up)> processPrevious = new();
    readonly Dictionary<TrafficConnectionKey, (long down, long up)> connectionPrevious = new();
    readonly Dictionary<string, (long down, long up)> applicationPrevious = new(StringComparer.OrdinalIgnoreCase);
    long lastSample;
    public List<TrafficNode> Roots { get; private set; } = [];

    public void Reset() { processPrevious.Clear(); connectionPrevious.Clear(); applicationPrevious.Clear(); lastSample = 0; }
    public void Sample(HierarchySnapshot snapshot, ProcessIdentity[] running, IEnumerable<string> rulePaths, long now, bool measured)
    {
        double seconds = lastSample == 0 || !measured ? 0 : Math.Max(.001,(now-lastSample)/1000d);
        var apps = new Dictionary<string,TrafficNode>(StringComparer.OrdinalIgnoreCase);
        var procs = new Dictionary<TrafficProcessKey,TrafficNode>();
        var conns = new Dictionary<TrafficConnectionKey,TrafficNode>();
        foreach(string path in rulePaths) App(path,apps);
        foreach(var p in running) { string path = p.Path??"(unknown)"; Proc(path,TrafficProcessKey.Create(path,p.Pid,p.StartTicks),apps,procs).Running=true; }
        foreach(var p in snapshot.Processes)
        {
            var n=Proc(p.Application,p.Key,apps,procs);
            n.Download=p.Download; n.Upload=p.Upload; n.Dropped=p.Dropped;
            var old=processPrevious.GetValueOrDefault(p.Key); (n.DownRate,n.UpRate)=Rates(p.Download,p.Upload,old,seconds);
        }
        foreach(var connection in snapshot.Connections)
        {
            var n=Conn(connection.Application,connection.Key,apps,procs,conns); n.Download=connection.Download; n.Upload=connection.Upload; n.Dropped=connection.Dropped; n.Outbound=connection.InitiatedOutbound;
            var old=connectionPrevious.GetValueOrDefault(connection.Key); (n.DownRate,n.UpRate)=Rates(connection.Download,connection.Upload,old,seconds);
        }
        foreach(var active in snapshot.Active)
        {
            string path=active.Owner.Path??"(unknown)"; var owner=TrafficProcessKey.Create(path,active.Owner.Pid,active.Owner.StartTicks);
            var key=new TrafficConnectionKey(owner,active.Protocol,active.Local.Address.ToString(),active.Local.Port,active.Remote?.Address.ToString()??"",active.Remote?.Port??0);
            var n=Conn(path,key,apps,procs,conns);
            if(!n.Active||n.State=="Observed TCP") n.State=active.State; n.Active=true; n.Outbound??=active.InitiatedOutbound??active.Owner.InitiatedOutbound; Proc(path,owner,apps,procs).Running=true;
        }
        foreach(var proc in procs.Values) { proc.Count=proc.Children.Count(c=>c.Active&&c.Connection is {RemotePort:>0}); proc.Active=proc.Count>0||proc.DownRate>0||proc.UpRate>0; proc.State=proc.Running?"Running":"Exited / recent"; }
        foreach(var app in snapshot.Applications)
        {
            var n=App(app.Key,apps); n.Download=app.Value.Download;n.Upload=app.Value.Upload;n.Dropped=app.Value.Dropped;
            var old=applicationPrevious.GetValueOrDefault(app.Key); (n.DownRate,n.UpRate)=Rates(app.Value.Download,app.Value.Upload,old,seconds);
        }
        foreach(var app in apps.Values) { app.Count=app.Children.Count(p=>p.Running); app.Active=app.Children.Any(p=>p.Active)||app.DownRate>0||app.UpRate>0; app.State=app.Count>0?"Running":"Inactive"; }
        Roots=[..apps.Values];
        processPrevious.Clear(); connectionPrevious.Clear(); applicationPrevious.Clear();
        foreach(var p in snapshot.Processes) processPrevious[p.Key]=(p.Download,p.Upload);
        foreach(var connection in snapshot.Connections) connectionPrevious[connection.Key]=(connection.Download,connection.Upload);
        foreach(var app in snapshot.Applications) applicationPrevious[app.Key]=(app.Value.Download,app.Value.Upload);
        lastSample=measured?now:0;
    }
    public static ProcessIdentity[] RunningProcesses()
    {
        var list=new List<ProcessIdentity>();
        foreach(var p in Process.GetProcesses()) using(p) { string? path=OwnerSnapshot.ProcessPath(p.Id); if(path!=null) list.Add(new ProcessIdentity(p.Id,path,null,null,null,null,OwnerSnapshot.StartTicks(p.Id))); }
        return [..list];
    }
    public void ApplyRules(IReadOnlyDictionary<string,LimitRule> basic,IReadOnlyList<NetworkRule> rules)
    {
        var now=DateTime.Now; var byPath=rules.Where(r=>r.Scope!=TrafficScope.Both).ToLookup(r=>r.Application,StringComparer.OrdinalIgnoreCase);
        foreach(var n in Roots) Walk(n);
        void Walk(TrafficNode n)
        {
            var match=byPath[n.Path].Where(n.Applies).ToArray(); n.HasRule=match.Any(n.Matches)||n.Level==0&&basic.ContainsKey(n.Path);
            var limit=basic.GetValueOrDefault(n.Path); n.DownLimit=limit?.Rate(false)??0; n.UpLimit=limit?.Rate(true)??0;
            foreach(var rule in match.Where(r=>r.Action==RuleAction.Limit&&r.Active(now)))
            {
                if(rule.Direction!=RuleDirection.Upload)n.DownLimit=Limit(n.DownLimit,rule.DownloadKbps); if(rule.Direction!=RuleDirection.Download)n.UpLimit=Limit(n.UpLimit,rule.UploadKbps);
            }
            var visible=match.Where(r=>r.Active(now)&&r.Action is RuleAction.Allow or RuleAction.Block).OrderByDescending(r=>r.Scope).ThenBy(r=>r.Priority).ThenBy(r=>r.Id).FirstOrDefault();
            n.Access=visible?.Action==RuleAction.Block?"Block":"Allow"; n.AccessSource=visible is null?"":visible.Scope!=n.Scope?$" ({visible.Scope})":" (local)";
            foreach(var c in n.Children) Walk(c);
        }
    }
    static TrafficNode App(string path,Dictionary<string,TrafficNode> apps)=>apps.TryGetValue(path,out var n)?n:apps[path]=new(){Id=TrafficNode.AppId(path),Path=path,Name=Path.GetFileName(path),Level=0};
    static TrafficNode Proc(string path,TrafficProcessKey owner,Dictionary<string,TrafficNode> apps,Dictionary<TrafficProcessKey,TrafficNode> procs)
    {
        if(procs.TryGetValue(owner,out var n)) return n;
        procs[owner]=n=new(){Id=TrafficNode.ProcessId(owner),Path=path,Name=owner.Pid==0?"Unattributed process":Path.GetFileName(path),Level=1,Owner=owner}; App(path,apps).Children.Add(n); return n;
    }
    static TrafficNode Conn(string path,TrafficConnectionKey key,Dictionary<string,TrafficNode> apps,Dictionary<TrafficProcessKey,TrafficNode> procs,Dictionary<TrafficConnectionKey,TrafficNode> connections)
    {
        if(connections.TryGetValue(key,out var n)) return n;
        string address=key.RemotePort==0?"Listening / bound socket":$"{(key.RemoteAddress.Contains(':')?"["+key.RemoteAddress+"]":key.RemoteAddress)}:{key.RemotePort}";
        connections[key]=n=new(){Id=TrafficNode.ConnectionId(key),Path=path,Name=address,Level=2,Owner=key.Owner,Connection=key,State="Recent / closed"}; Proc(path,key.Owner,apps,procs).Children.Add(n); return n;
    }
    static (double down,double up) Rates(long down,long up,(long down,long up) old,double seconds) => seconds==0?(0,0):(Math.Max(0,down-old.down)*.008/seconds,Math.Max(0,up-old.up)*.008/seconds);
    internal static double Limit(double a,double b)=>a<=0?b:b<=0?a:Math.Min(a,b);
}

/// <summary>Non-blocking reverse lookup cache for externally visible peers.</summary>
sealed class PeerNames
{
    readonly ConcurrentDictionary<string,(string name,long expiration)> cache=new();
    readonly ConcurrentDictionary<string,byte> pending=new();
    readonly SemaphoreSlim slots=new(4);
    public string Get(string ip,bool request)
    {
        if(string.IsNullOrEmpty(ip)||!IPAddress.TryParse(ip,out var address)||IPAddress.IsLoopback(address)) return "";
        if(cache.TryGetValue(ip,out var old)&&old.expiration>Environment.TickCount64) return old.name;
        if(!request||pending.Count>=32||!pending.TryAdd(ip,0)) return "";
        _=Task.Run(async()=>
        {
            await slots.WaitAsync();
            try
            {
                using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var entry=await Dns.GetHostEntryAsync(address).WaitAsync(timeout.Token); string name=entry.HostName;
                // Reverse records are untrusted text. Accept only a DNS name whose forward lookup returns
                // this observed peer address.
                var forward=await Dns.GetHostAddressesAsync(name,timeout.Token);
                if(Uri.CheckHostName(name.TrimEnd('.'))!=UriHostNameType.Dns||!forward.Any(a=>PacketParser.Normalize(a).Equals(PacketParser.Normalize(address)))) name="";
                cache[ip]=(name,Environment.TickCount64+300_000);
            }
            catch { cache[ip]=("",Environment.TickCount64+60_000); }
            finally { pending.TryRemove(ip,out _); slots.Release(); if(cache.Count>4096) cache.Clear(); }
        });
        return "";
    }
}
