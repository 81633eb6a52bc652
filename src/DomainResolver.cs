/*
 * Keeps the addresses behind domain rules current and stores the user's answers for unknown
 * connections. DomainResolver starts a background loop when constructed. The loop resolves the
 * enabled rules' domains, swaps in a new host-to-address map and raises Version only when the
 * contents change, so callers can poll Version. It reruns every 30 seconds, or sooner after
 * SetDomains, until Dispose cancels it. InteractiveFirewall queues unanswered connections as
 * prompts and keeps each allow or block answer.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MaxMind.GeoIP2;

namespace ArusLimit;

internal sealed class DomainResolver : IDisposable
{
    readonly Task worker;
    long version;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Holds at most one signal, so several SetDomains calls during a pass cause only one early
    /// rerun.
    /// </summary>
    readonly SemaphoreSlim changed = new(0, 1);
    string[] domains = [];
    Dictionary<string, HashSet<IPAddress>> addresses = new(StringComparer.OrdinalIgnoreCase);
    public long Version => Interlocked.Read(ref version);
    public DomainResolver() => worker = Task.Run(Loop);
    static string Normalize(string host) => host.TrimEnd('.').ToLowerInvariant();
    public void SetDomains(IEnumerable<NetworkRule> rules)
    {
        // Names are trimmed of a trailing dot and lowercased, so "Example.com." and "example.com"
        // resolve once; "*" is skipped.
        string[] next = rules.Where(x => x.Enabled && x.RemoteDomain != "*").Select(x => Normalize(x.RemoteDomain)).Distinct().ToArray();
        Volatile.Write(ref domains, next);
        if (changed.CurrentCount == 0) try { changed.Release(); } catch (SemaphoreFullException) { }
    }
    /// <summary>
    /// The host is normalized the same way the loop stored it, so a lookup ignores case and a
    /// trailing dot.
    /// </summary>
    public bool Matches(string host, IPAddress address) => Volatile.Read(ref addresses).TryGetValue(Normalize(host), out HashSet<IPAddress>? set) && set.Contains(PacketParser.Normalize(address));
    async Task Loop()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var next = new ConcurrentDictionary<string, HashSet<IPAddress>>(StringComparer.OrdinalIgnoreCase);
                // Up to eight lookups run at once, each capped at four seconds. A host whose
                // lookup fails is absent from the new map and matches nothing until a later pass
                // succeeds.
                await Parallel.ForEachAsync(Volatile.Read(ref domains), new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = stop.Token }, async (host, ct) =>
                {
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(4));
                    try { next[host] = (await Dns.GetHostAddressesAsync(host, timeout.Token)).Select(PacketParser.Normalize).ToHashSet(); }
                    catch (Exception x) when (x is SocketException or OperationCanceledException or ArgumentException) { }
                });
                Dictionary<string, HashSet<IPAddress>> old = Volatile.Read(ref addresses);
                if (old.Count != next.Count || next.Any(x => !old.TryGetValue(x.Key, out HashSet<IPAddress>? set) || !set.SetEquals(x.Value)))
                {
                    Volatile.Write(ref addresses, new Dictionary<string, HashSet<IPAddress>>(next, StringComparer.OrdinalIgnoreCase));
                    Interlocked.Increment(ref version);
                }
                await changed.WaitAsync(TimeSpan.FromSeconds(30), stop.Token);
            }
            catch (OperationCanceledException) { break; }
        }
    }
    public void Dispose() { stop.Cancel(); try { worker.GetAwaiter().GetResult(); } catch (OperationCanceledException) { } stop.Dispose(); changed.Dispose(); }
}

internal sealed record FirewallPrompt(string Id, string Application, ConnectionKey Connection, string Rule, DateTime FirstSeen);

internal sealed class InteractiveFirewall
{
    readonly ConcurrentDictionary<string,bool> answers = new();
    readonly ConcurrentDictionary<string,FirewallPrompt> requests = new();
    /// <summary>
    /// The local port is left out of the key, so repeat connections to one remote endpoint share
    /// one prompt and one answer. Uppercasing the path merges paths that differ only in case.
    /// </summary>
    static string Key(string rule,string? path,ConnectionKey key)=>$"{rule}|{path?.ToUpperInvariant()}|{key.Protocol}|{key.Remote.Address}|{key.Remote.Port}";
    public bool Allowed(PolicyDecision decision,string? path,ConnectionKey key)
    {
        string id=Key(decision.Id,path,key);
        if(answers.TryGetValue(id,out var value))return value;
        // Once 500 prompts are pending, new ones are dropped. TryAdd keeps the first FirstSeen.
        if(requests.Count<500)requests.TryAdd(id,new FirewallPrompt(id,path??"(unknown)",key,decision.Name,DateTime.Now));
        // Unanswered connections are denied. This second lookup picks up an answer that Resolve
        // stored in the meantime.
        return answers.TryGetValue(id,out value)&&value;
    }
    public FirewallPrompt[] Pending()=>requests.Values.OrderBy(x=>x.FirstSeen).ToArray();
    /// <summary>
    /// Ids that are not pending are ignored. Reaching 10000 answers discards them all, so those
    /// connections prompt again.
    /// </summary>
    public void Resolve(string id,bool allow){if(!requests.ContainsKey(id))return;if(answers.Count>=10000)answers.Clear();answers[id]=allow;requests.TryRemove(id,out _);}
    public void Clear(){answers.Clear();requests.Clear();}
}

internal sealed record CapacityResult(double DownloadMbps, double? UploadMbps, long DownloadBytes, long UploadBytes);
internal sealed record ReputationResult(string Sha256,int? Malicious,int? Suspicious,int? Harmless,int? Undetected,string Message);
