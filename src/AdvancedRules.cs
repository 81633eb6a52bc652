/*
 * Picks one decision per connection from scheduled network rules and per-path basic limits, and
 * keeps the rule list and per-period quota usage in JSON files. Policy sorts and validates the
 * rules once, then works out which of them are active at most once per wall-clock minute. Decide
 * first takes the first matching filter rule (scope Both), or the basic rate, and then layers the
 * tree's application-, process- and connection-scoped rules on top. AdvancedStore and QuotaLedger save through
 * AppData. QuotaLedger locks its usage dictionary for every read, charge and save.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArusLimit;

internal readonly record struct ScopedRate(string Id, double Rate);

/// <summary>
/// HasLimit is true when there is a flat rate or at least one scoped rate, so scoped limits still
/// count when Rate is 0.
/// </summary>
internal readonly record struct PolicyDecision(string Id,string Name,double Rate,bool Block,NetworkRule? Quota,
 bool Ignore=false,bool Ask=false,bool QuotaThrottled=false,bool QuotaNotified=false,NetworkRule? PriorityRule=null,ScopedRate[]? ScopedRates=null)
{public bool HasLimit=>Rate>0||ScopedRates is {Length:>0};}

internal sealed class Policy
{
    private readonly Dictionary<string,LimitRule> basic;
    private readonly (NetworkRule Rule,IpRange Remote,IpRange Local)[] advanced;
    private readonly Func<string,IPAddress,bool> domainMatches;
    private (NetworkRule Rule,IpRange Remote,IpRange Local)[] active=[];
    private long activeMinute=long.MinValue;
    public Policy(IEnumerable<LimitRule> legacy,IEnumerable<NetworkRule> rules,Func<string,IPAddress,bool>? domainMatches=null)
    {
        this.domainMatches=domainMatches??((_,_)=>false);
        basic=legacy.ToDictionary(x=>x.Path,StringComparer.OrdinalIgnoreCase);
        // Sorting by Priority and then Id decides which rule wins the first-match search in
        // DecideLegacy. Each rule is validated, shallow-copied with `with{}`, and has its address
        // ranges parsed once here.
        advanced=rules.OrderBy(x=>x.Priority).ThenBy(x=>x.Id).Select(x=>{x.Validate();NetworkRule r=x with{};return(r,IpRange.Parse(r.RemoteAddress),IpRange.Parse(r.LocalAddress));}).ToArray();
        ValidatePools(advanced.Select(x=>x.Rule));
    }
    /// <summary>
    /// Priority rules are grouped by pool name, ignoring case, and every rule in a group must share
    /// one (download, upload) pair. For example, 100/50 and 100/60 in the same pool throw.
    /// </summary>
    public static void ValidatePools(IEnumerable<NetworkRule> rules)
    {foreach(var group in rules.Where(x=>x.Action==RuleAction.Priority).GroupBy(x=>x.BandwidthPool,StringComparer.OrdinalIgnoreCase))
    {if(group.Select(x=>(x.PoolDownloadKbps,x.PoolUploadKbps)).Distinct().Count()>1)throw new ArgumentException($"All rules in bandwidth pool {group.Key} must use the same capacities.");}}
    /// <summary>
    /// The minute number is ticks divided by TicksPerMinute. activeMinute starts at long.MinValue,
    /// so the first call always builds the active list.
    /// </summary>
    private void RefreshActive(DateTime now){long m=now.Ticks/TimeSpan.TicksPerMinute;if(activeMinute==m)return;active=advanced.Where(x=>x.Rule.Active(now)).ToArray();activeMinute=m;}
    /// <summary>
    /// The comma-joined Ids change whenever the set of active rules changes between minutes.
    /// </summary>
    public string ActiveSignature(DateTime now){RefreshActive(now);return string.Join(",",active.Select(x=>x.Rule.Id));}

    /// <param name="identity">Optional process identity; PID-scoped rules are skipped when it is null.</param>
    public PolicyDecision Decide(string? path,ConnectionKey key,bool outbound,DateTime now,ProcessIdentity? identity=null)
    {
        // DecideLegacy also refreshes the active list, which the loop below needs before it reads
        // it.
        PolicyDecision result=DecideLegacy(path,key,outbound,now,identity);
        if(result.Ignore||path==null)return result;
        List<ScopedRate>? scoped=null;NetworkRule? statefulRule=null;
        foreach(var entry in active)
        {
            NetworkRule r=entry.Rule;
            // Only the tree scopes (application, process, connection) are checked here, and they
            // need an exact path match: "*" is not a wildcard.
            if(r.Scope==TrafficScope.Both||!string.Equals(path,r.Application,StringComparison.OrdinalIgnoreCase))continue;
            if(r.Direction==RuleDirection.Download&&outbound||r.Direction==RuleDirection.Upload&&!outbound)continue;
            // Process-scoped rules match only when both the PID and the start ticks match, so a
            // new process that reuses the PID does not match.
            bool processScoped=r.Scope is TrafficScope.Process or TrafficScope.Connection;
            bool sameProcess=identity!=null&&identity.Pid==r.ProcessId&&identity.StartTicks==r.ProcessStartTicks;
            if(processScoped&&!sameProcess)continue;
            if(r.Scope==TrafficScope.Connection)
            {
                // 6 and 17 are the IP protocol numbers for TCP and UDP. Any protocol other than
                // TCP is compared as 17.
                byte protocol=r.Protocol==RuleProtocol.TCP?(byte)6:(byte)17;
                // Connection rules need exact ports, so a port of 0 here is not a wildcard.
                if(protocol!=key.Protocol||r.LocalPort!=key.Local.Port||r.RemotePort!=key.Remote.Port)continue;
                if(!entry.Local.Contains(key.Local.Address)||!entry.Remote.Contains(key.Remote.Address))continue;
            }
            // Every matching limit rule adds its own scoped rate, and rates of zero are dropped.
            if(r.Action==RuleAction.Limit)
            {
                double rate=outbound?r.UploadKbps:r.DownloadKbps;
                if(rate>0)(scoped??=[]).Add(new(r.Id.ToString(),rate));
            }
            else if(statefulRule==null||r.Scope>statefulRule.Scope)
                statefulRule=r;
        }
        // Of the scoped non-limit rules, only Block changes the result.
        bool block=statefulRule?.Action==RuleAction.Block;
        // The name becomes "Hierarchy limit" only when scoped rates exist and the legacy rate is
        // 0.
        var name=block?statefulRule!.Name:scoped?.Count>0&&result.Rate==0?"Hierarchy limit":result.Name;
        return result with{Block=result.Block||block,Name=name,ScopedRates=scoped?.ToArray()};
    }
    private PolicyDecision DecideLegacy(string? path,ConnectionKey key,bool outbound,DateTime now,ProcessIdentity? identity){
        RefreshActive(now);
        // A "*" application matches any path, including null.
        foreach(var entry in active){var r=entry.Rule;if(r.Scope!=TrafficScope.Both)continue;if(r.Application!="*"&&!string.Equals(path,r.Application,StringComparison.OrdinalIgnoreCase))continue;
        if(r.Protocol==RuleProtocol.TCP&&key.Protocol!=6)continue;
        if(r.Protocol==RuleProtocol.UDP&&key.Protocol!=17)continue;
            if(r is{Direction:RuleDirection.Download,Scope:TrafficScope.Both}&&outbound)continue;if(r.Direction==RuleDirection.Upload&&!outbound)continue;
            // A port of 0 matches any port.
            if(r.RemotePort!=0&&r.RemotePort!=key.Remote.Port)continue;
            if(!entry.Remote.Contains(key.Remote.Address))continue;if(r.LocalPort!=0&&r.LocalPort!=key.Local.Port)continue;if(!entry.Local.Contains(key.Local.Address))continue;
            // For each of these filters, "*" matches anything. A null identity fails any SID,
            // package or service filter that is not "*".
            if(r.RemoteDomain!="*"&&!domainMatches(r.RemoteDomain,key.Remote.Address))continue;
            if(r.WindowsUserSid!="*"&&!string.Equals(r.WindowsUserSid,identity?.UserSid,StringComparison.OrdinalIgnoreCase))continue;
            if(r.PackageFamily!="*"&&!string.Equals(r.PackageFamily,identity?.PackageFamily,StringComparison.OrdinalIgnoreCase))continue;
            if(r.WindowsService!="*"&&!string.Equals(r.WindowsService,identity?.ServiceName,StringComparison.OrdinalIgnoreCase))continue;
            // The first rule that passes every filter returns. It gives a rate only for Limit,
            // attaches a quota when QuotaBytes > 0 unless the action is Ignore, and sets
            // PriorityRule when the pool capacity for this direction is above 0.
            double rate=r.Action==RuleAction.Limit?outbound?r.UploadKbps:r.DownloadKbps:0;
            return new(r.Id.ToString(),r.Name,rate,r.Action==RuleAction.Block,r.QuotaBytes>0&&r.Action!=RuleAction.Ignore?r:null,r.Action==RuleAction.Ignore,r.Action==RuleAction.Ask,false,false,
                r.Action==RuleAction.Priority&&(outbound?r.PoolUploadKbps:r.PoolDownloadKbps)>0?r:null);}
        // With no matching rule, the basic limit for the path is used. The Id is the upper-cased
        // path, or "unknown".
        double b=path!=null&&basic.TryGetValue(path,out var l)?l.Rate(outbound):0;
        return new(path?.ToUpperInvariant()??"unknown","Application limit",b,false,null);
    }
}

internal static class AppData
{
    public static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ArusLimit");
    /// <summary>
    /// A missing file, or JSON that reads as null, gives the fallback.
    /// </summary>
    public static T Read<T>(string path,T fallback)=>File.Exists(path)?JsonSerializer.Deserialize<T>(File.ReadAllText(path))??fallback:fallback;
    /// <summary>
    /// The value is written to a ".tmp" file and then moved over the target, so the target is never
    /// left half-written.
    /// </summary>
    public static void Write<T>(string path,T value)
    {Directory.CreateDirectory(Path.GetDirectoryName(path)!);string tmp=path+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(value,new JsonSerializerOptions{WriteIndented=true}));File.Move(tmp,path,true);}
}

internal sealed class AdvancedStore
{
    private readonly string file;
    public List<NetworkRule> Rules{get;private set;}
    /// <summary>
    /// Loading validates the rules, so a bad saved file makes the constructor throw.
    /// </summary>
    public AdvancedStore(string? file=null){this.file=file??Path.Combine(AppData.Root,"network-rules.json");Rules=AppData.Read(this.file,new List<NetworkRule>());Validate(Rules);}  
    /// <summary>
    /// The list may hold at most 1000 rules, each with a unique Id, and it must pass the rule and
    /// pool checks.
    /// </summary>
    public static void Validate(List<NetworkRule> rules)
    {if(rules.Count>1000||rules.Select(x=>x.Id).Distinct().Count()!=rules.Count)throw new ArgumentException("Duplicate IDs or too many rules.");foreach(var r in rules)r.Validate();Policy.ValidatePools(rules);}  
    /// <summary>
    /// Rules are validated before they are written. Rules then holds shallow copies of the caller's
    /// list.
    /// </summary>
    public void Replace(List<NetworkRule> rules){Validate(rules);AppData.Write(file,rules);Rules=rules.Select(x=>x with{}).ToList();}
}

internal sealed class QuotaLedger
{
    private readonly string file;
    private readonly Dictionary<string,long> usage;
    private readonly object gate=new();
    public QuotaLedger(string? file=null)
    {this.file=file??Path.Combine(AppData.Root,"quota-usage.json");usage=AppData.Read(this.file,new Dictionary<string,long>());}
    /// <summary>
    /// The key holds the Id, the period and the bucket, so usage starts again from 0 in each new
    /// bucket.
    /// </summary>
    private static string Key(NetworkRule rule,DateTime now)=>$"{rule.Id:N}/{rule.QuotaPeriod}/{rule.Bucket(now)}";
    public long Used(NetworkRule rule,DateTime now){lock(gate)return usage.GetValueOrDefault(Key(rule,now));}
    /// <summary>
    /// For example, with quota 1000, used 900 and bytes 200, 900 &gt; 800 gives true.
    /// </summary>
    public bool WouldExceed(NetworkRule rule,DateTime now,int bytes)=>Used(rule,now)>rule.QuotaBytes-bytes;
    /// <summary>
    /// Only Block refuses a charge that would go over quota; Throttle and Notify record the overrun.
    /// Sums past long.MaxValue are refused.
    /// </summary>
    public bool TryCharge(NetworkRule rule,DateTime now,int bytes){lock(gate){string k=Key(rule,now);long u=usage.GetValueOrDefault(k);if(rule.QuotaAction==QuotaAction.Block&&u>rule.QuotaBytes-bytes)return false;if(u>long.MaxValue-bytes)return false;usage[k]=u+bytes;return true;}}
    /// <summary>
    /// Usage never goes below 0.
    /// </summary>
    public void Refund(NetworkRule rule,DateTime now,int bytes){lock(gate){string k=Key(rule,now);usage[k]=Math.Max(0,usage.GetValueOrDefault(k)-bytes);}}
    public void Save(){lock(gate)AppData.Write(file,usage);}
}
