/*
 * Captures non-loopback TCP and UDP packets through a WinDivert handle, finds the process that
 * owns each one, and asks the policy whether to drop it, forward it now or hold it. Held packets
 * go into one queue ordered by due time and arrival sequence, or into weighted pools keyed by pool
 * name and direction. A scheduler thread releases whichever head is due first and decides it again
 * before sending. Queues, rate clocks, schedule tracking and the policy share one lock object,
 * which is also the monitor that wakes the scheduler. Start must run once before packets flow, and
 * Dispose stops the worker threads and flushes storage.
 */
using System.Runtime.InteropServices;

namespace ArusLimit;

internal sealed class LimiterEngine : IDisposable
{
    private Policy policy;
    private LimitRule[] basicRules;
    private NetworkRule[] advancedRules;
    private string activeSignature;
    private long domainVersion;
    /// <summary>
    /// The receive path refuses to hold a packet once 8192 packets are queued or once its bytes
    /// would take the total past 32 MiB.
    /// </summary>
    private const int MaxQueueBytes = 32 * 1024 * 1024, MaxQueuePackets = 8192;
    private readonly TrafficJournal journal;
    private readonly QuotaLedger quotas;
    private readonly OwnerLookup owners = new();
    private readonly FlowOwners flowOwners = new();
    private readonly DomainResolver domains = new();
    public InteractiveFirewall Firewall { get; } = new();
    /// <summary>
    /// Keyed by rule or scope id plus direction, so upload and download are paced by separate
    /// clocks; Reschedule clears them all.
    /// </summary>
    private readonly Dictionary<(string Id, bool Outbound), RateClock> clocks = new();
    /// <summary>
    /// Due is in stopwatch seconds; Order is the arrival sequence, so packets with equal due times
    /// leave in the order they came.
    /// </summary>
    private readonly PriorityQueue<Pending, (double Due, long Order)> queue = new();
    /// <summary>
    /// Keys hold the upper-cased pool name, so names that differ only in case share one pool.
    /// </summary>
    private readonly Dictionary<(string Name, bool Outbound), WeightedPool<Pending>> pools = new();
    /// <summary>
    /// Count of packets held in pools, kept beside queue.Count so the packet cap and QueueCount can
    /// cover both.
    /// </summary>
    private int priorityQueued;
    private readonly object gate = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TrafficCounter> counters = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConnectionMeter connections = new();
    private readonly System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
    private readonly CancellationTokenSource cancellation = new();
    private IntPtr handle;
    private CaptureLease lease;
    private Thread receiver, sender, ownerWorker, storageWorker;
    private bool receiveFinished, disposed;
    /// <summary>
    /// order only grows and is taken under gate, so it gives every held packet a unique sequence
    /// number.
    /// </summary>
    private long order, unknown, errors, captured, limited, impostor, blocked;
    /// <summary>
    /// Bytes held across queue and pools: added on every enqueue, subtracted on every dequeue.
    /// </summary>
    private int queuedBytes;
    private volatile string fault;
    private volatile string storageError;
    /// <summary>
    /// Starting at MinValue makes the first CheckSchedule call evaluate the schedule.
    /// </summary>
    private long lastScheduleMinute = long.MinValue;
    private DateTime lastScheduleDay = DateTime.MinValue;

    public string Fault => fault;
    public string StorageError => storageError;
    public long UnknownPackets => Interlocked.Read(ref unknown);
    public long Errors => Interlocked.Read(ref errors);
    public long CapturedPackets => Interlocked.Read(ref captured);
    public long FlowEvents => flowOwners.Events;
    public long FlowHits => flowOwners.Hits;
    public string FlowError => flowOwners.Error;
    public long LimitedPackets => Interlocked.Read(ref limited);
    public long ImpostorPackets => Interlocked.Read(ref impostor);
    public long BlockedPackets => Interlocked.Read(ref blocked);
    public int QueueCount { get { lock (gate) return queue.Count + priorityQueued; } }
    public IReadOnlyDictionary<string, TrafficCounter> Counters => counters;
    public ConnectionTraffic[] ConnectionTraffic(int limit = 5000)
    {
        // connections is only changed under gate, from Record, so the snapshot is taken under the
        // same lock.
        lock (gate) return connections.Snapshot(DateTime.Now, limit);
    }

    /// <summary>
    /// Builds one view from up to 50000 connections, per-process totals, owners from both lookups
    /// and a case-insensitive copy of every counter's reading.
    /// </summary>
    public HierarchySnapshot Hierarchy()
    {
        lock (gate) return new(connections.Snapshot(DateTime.Now, 50000), connections.ProcessSnapshot(), owners.Active().Concat(flowOwners.Active()).ToArray(), counters.ToDictionary(x => x.Key, x => x.Value.Read(), StringComparer.OrdinalIgnoreCase));
    }
    public LimiterEngine(IEnumerable<LimitRule> source, IEnumerable<NetworkRule> advanced = null, TrafficJournal journal = null, QuotaLedger quotas = null)
    {
        basicRules = source.ToArray();
        advancedRules = (advanced ?? []).ToArray();
        policy = new(basicRules, advancedRules, domains.Matches);
        // Identity lookup is only turned on when an enabled rule narrows by user SID or package
        // family, since "*" matches anyone.
        owners.IncludeIdentity = advancedRules.Any(x => x.Enabled && (x.WindowsUserSid != "*" || x.PackageFamily != "*"));
        owners.IncludeServices = advancedRules.Any(x => x.Enabled && x.WindowsService != "*");
        domains.SetDomains(advancedRules);
        activeSignature = policy.ActiveSignature(DateTime.Now);
        this.journal = journal;
        // journal and quotas may be null; with no ledger, any packet whose decision carries a
        // quota rule is dropped as over quota.
        this.quotas = quotas;
    }

    /// <summary>
    /// A null advanced list keeps the current advanced rules. The new Policy is built before any
    /// field changes, so a throwing constructor leaves the old state in force.
    /// </summary>
    public void UpdateRules(IEnumerable<LimitRule> source, IEnumerable<NetworkRule> advanced = null)
    {
        lock (gate)
        {
            var sourceArray = source.ToArray();
            var advancedArray = (advanced ?? advancedRules).ToArray();
            // Element-wise equality skips the rebuild, which would otherwise clear firewall
            // answers and re-decide every held packet.
            if (basicRules.SequenceEqual(sourceArray) && advancedRules.SequenceEqual(advancedArray)) return;
            var next = new Policy(sourceArray, advancedArray, domains.Matches);
            basicRules = sourceArray;
            // Stores new record instances made with a with expression, so the kept array does not
            // hold the caller's objects.
            advancedRules = advancedArray.Select(x => x with { }).ToArray();
            policy = next;
            owners.IncludeIdentity = advancedArray.Any(x => x.Enabled && (x.WindowsUserSid != "*" || x.PackageFamily != "*"));
            owners.IncludeServices = advancedArray.Any(x => x.Enabled && x.WindowsService != "*");
            domains.SetDomains(advancedArray);
            // Earlier answers to ask prompts are discarded because they were given against the old
            // rules.
            Firewall.Clear();
            activeSignature = policy.ActiveSignature(DateTime.Now);
            // Held packets were admitted under the old policy, so every one of them is decided
            // again.
            Reschedule();
        }
    }

    /// <summary>
    /// Caller must hold gate. Real work happens at most once per wall-clock minute unless the
    /// domain resolver's version moves. For example, calls at 10:15:03 and 10:15:40 share a minute
    /// and the second returns at once; at 10:16:00 the signature is recomputed, and with no change
    /// of signature, domains or date nothing is rescheduled.
    /// </summary>
    private void CheckSchedule()
    {
        var now = DateTime.Now;
        var minute = now.Ticks / TimeSpan.TicksPerMinute;
        var domainRevision = domains.Version;
        if (minute == lastScheduleMinute && domainRevision == domainVersion) return;
        lastScheduleMinute = minute;
        var signature = policy.ActiveSignature(now);
        // A new calendar date forces a reschedule even when the active signature is unchanged.
        var day = now.Date != lastScheduleDay;
        lastScheduleDay = now.Date;
        if (signature == activeSignature && domainRevision == domainVersion && !day) return;
        activeSignature = signature;
        domainVersion = domainRevision;
        Reschedule();
    }

    /// <summary>
    /// Caller must hold gate. Takes every held packet from the queue and all pools, sorts them by
    /// their first sequence number and empties all structures, rate clocks included. Each packet is
    /// then decided again at the current time: blocked or over-quota packets are dropped, priority
    /// packets return to pools with their old sequence, and limited packets get a fresh due time
    /// from Reserve.
    /// </summary>
    private void Reschedule()
    {
        var held = queue.UnorderedItems.Select(x => (x.Element, x.Priority.Order)).Concat(pools.Values.SelectMany(x => x.Items())).OrderBy(x => x.Order).ToArray();
        queue.Clear();
        pools.Clear();
        priorityQueued = 0;
        queuedBytes = 0;
        clocks.Clear();
        var now = timer.Elapsed.TotalSeconds;
        foreach (var entry in held)
        {
            var packet = entry.Element;
            var decision = Decide(packet.Path, packet.Key, packet.Address.Outbound, packet.Identity, packet.Bytes.Length);
            // Packets with no limit keep due equal to now, so the scheduler sends them on its next
            // pass.
            var due = now;
            if (decision.Block || QuotaExceeded(decision, packet.Bytes.Length))
            {
                Drop(packet.Path, packet.Key, packet.Address, packet.Bytes.Length, decision.Block ? decision.Ask ? "Ask denied" : "Blocked" : "Quota", decision.Name, packet.Identity);
                continue;
            }
            if (decision.PriorityRule is not null)
            {
                if (!EnqueuePriority(packet, decision.PriorityRule, entry.Order, now)) Drop(packet.Path, packet.Key, packet.Address, packet.Bytes.Length, "Queue drop", decision.Name, packet.Identity);
                continue;
            }
            if (decision.HasLimit && !Reserve(decision, packet.Address.Outbound, packet.Bytes.Length, now, out due))
            {
                Drop(packet.Path, packet.Key, packet.Address, packet.Bytes.Length, "Queue drop", decision.Name, packet.Identity);
                continue;
            }
            // Storing the flag stops SendLoop from applying the quota throttle to this packet a
            // second time.
            queue.Enqueue(packet with { QuotaThrottled = decision.QuotaThrottled }, (due, entry.Order));
            queuedBytes += packet.Bytes.Length;
        }
        // Wakes the scheduler, because due times and queue heads may all have changed.
        Monitor.PulseAll(gate);
    }

    /// <summary>
    /// A pool's capacity is fixed when it is first created for a name and direction; later rules
    /// with that name use it until Reschedule clears the pools. The rule id and weight let the pool
    /// share capacity between rules. Counts change only when the pool accepts the packet.
    /// </summary>
    private bool EnqueuePriority(Pending packet, NetworkRule rule, long sequence, double now)
    {
        var outbound = packet.Address.Outbound;
        var key = (rule.BandwidthPool.ToUpperInvariant(), outbound);
        if (!pools.TryGetValue(key, out var pool)) pools.Add(key, pool = new(outbound ? rule.PoolUploadKbps : rule.PoolDownloadKbps));
        if (!pool.TryEnqueue(packet, rule.Id.ToString(), rule.BandwidthWeight, packet.Bytes.Length, sequence, now)) return false;
        priorityQueued++;
        queuedBytes += packet.Bytes.Length;
        return true;
    }

    /// <summary>
    /// With no scoped rates, one clock paces the packet, and a rate of zero or less passes at once
    /// with due equal to now. With scoped rates, every applicable clock is previewed, the latest
    /// due time wins and all clocks commit to it, so the packet waits for its strictest limit. For
    /// example, previews of 10.2 and 10.5 at now 10.0 commit both at 10.5; a preview of 41.0 is 31
    /// s ahead, so the packet is refused and no clock changes.
    /// </summary>
    private bool Reserve(PolicyDecision decision, bool outbound, int bytes, double now, out double due)
    {
        due = now;
        if (decision.ScopedRates is not { Length: > 0 })
        {
            if (decision.Rate <= 0) return true;
            // Quota-throttled packets use a clock id ending in "/quota", keeping their pacing
            // apart from the rule's normal clock.
            RateClock ruleClock = Clock(decision.QuotaThrottled ? decision.Id + "/quota" : decision.Id);
            return ruleClock.TryReserve(now, bytes, decision.Rate, out due);
        }
        var reserved = new List<RateClock>(decision.ScopedRates.Length + 1);
        if (decision.Rate > 0)
        {
            RateClock ruleClock = Clock(decision.QuotaThrottled ? decision.Id + "/quota" : decision.Id);
            due = Math.Max(due, ruleClock.Preview(now, bytes, decision.Rate));
            reserved.Add(ruleClock);
        }
        foreach (var scope in decision.ScopedRates)
        {
            RateClock scoped = Clock(scope.Id);
            due = Math.Max(due, scoped.Preview(now, bytes, scope.Rate));
            reserved.Add(scoped);
        }
        if (due - now > RateClock.MaxAhead) return false;
        foreach (var clock in reserved) clock.Commit(due);
        return true;

        // Creates clocks lazily, one for each id and direction pair.
        RateClock Clock(string id)
        {
            var key = (id, outbound);
            if (!clocks.TryGetValue(key, out var value)) clocks.Add(key, value = new());
            return value;
        }
    }


    /// <summary>
    /// Only the Block quota action drops a packet here; Throttle and Notify are applied in Decide
    /// instead.
    /// </summary>
    private bool QuotaExceeded(PolicyDecision decision, int length)
    {
        var rule = decision.Quota;
        return rule is not null && (quotas is null || (rule.QuotaAction == QuotaAction.Block && quotas.WouldExceed(rule, DateTime.Now, length)));
    }

    /// <summary>
    /// The policy result comes first; for ask rules the firewall's answer can add a block but never
    /// lifts one. When the quota would be exceeded, Throttle caps the rate at the throttle value,
    /// or uses that value alone when there is no rate: a rate of 500 with a throttle of 64 gives
    /// 64, and a rate of 0 gives 64. Notify only sets a flag.
    /// </summary>
    private PolicyDecision Decide(string path, ConnectionKey key, bool outbound, ProcessIdentity identity, int length)
    {
        var decision = policy.Decide(path, key, outbound, DateTime.Now, identity);
        if (decision.Ask) decision = decision with { Block = decision.Block || !Firewall.Allowed(decision, path, key) };
        var rule = decision.Quota;
        if (rule is not null && quotas?.WouldExceed(rule, DateTime.Now, length) == true)
        {
            if (rule.QuotaAction == QuotaAction.Throttle) decision = decision with { QuotaThrottled = true, Rate = decision.Rate <= 0 ? rule.QuotaThrottleKbps : Math.Min(decision.Rate, rule.QuotaThrottleKbps) };
            else if (rule.QuotaAction == QuotaAction.Notify) decision = decision with { QuotaNotified = true };
        }
        return decision;
    }

    /// <summary>
    /// The lease guards against a second start. Owners are refreshed before the handle opens so the
    /// first packets can be attributed. WinDivert reports failure as -1 or zero, and the Win32
    /// error is read before any other call can overwrite it.
    /// </summary>
    public void Start()
    {
        if (lease is not null) throw new InvalidOperationException("Capture already started.");
        lease = new();
        owners.Refresh(force: true, flowActiveMilliseconds: 200);
        flowOwners.Start();
        handle = Divert.WinDivertOpen("!loopback and (tcp or udp)", Divert.WINDIVERT_LAYER_NETWORK, 1000, 0);
        if (handle == new IntPtr(-1) || handle == IntPtr.Zero)
        {
            var code = Marshal.GetLastWin32Error();
            handle = IntPtr.Zero;
            throw new System.ComponentModel.Win32Exception(code, $"WinDivertOpen gagal ({code}): {new System.ComponentModel.Win32Exception(code).Message}");
        }
        // Driver-side queue: 8192 packets, 2000 ms and 16 MiB.
        Divert.WinDivertSetParam(handle, Divert.WINDIVERT_PARAM_QUEUE_LENGTH, 8192);
        Divert.WinDivertSetParam(handle, Divert.WINDIVERT_PARAM_QUEUE_TIME, 2000);
        Divert.WinDivertSetParam(handle, Divert.WINDIVERT_PARAM_QUEUE_SIZE, 16 * 1024 * 1024);
        ownerWorker = Worker(RefreshLoop, "ArusLimit owners");
        storageWorker = Worker(StorageLoop, "ArusLimit storage");
        sender = Worker(SendLoop, "ArusLimit scheduler");
        // The receiver starts last, so the scheduler and owner workers are already running when
        // packets arrive.
        receiver = Worker(ReceiveLoop, "ArusLimit capture");
    }

    private static Thread Worker(ThreadStart run, string name)
    {
        // Background threads do not keep the process alive if Dispose is never called.
        Thread thread = new(run) { IsBackground = true, Name = name };
        thread.Start();
        return thread;
    }

    /// <summary>
    /// Packets with no known owner are counted together under "(unknown)".
    /// </summary>
    private TrafficCounter Counter(string path) => counters.GetOrAdd(path ?? "(unknown)", _ => new());

    /// <summary>
    /// A successful flush clears the last storage error; a failure records its message and is not
    /// rethrown. The quota ledger is saved even when the journal fails.
    /// </summary>
    private void Flush()
    {
        try { try { journal?.Flush(); } finally { quotas?.Save(); } storageError = null; }
        catch (Exception ex) { storageError = ex.Message; }
    }

    /// <summary>
    /// Every 200 ms it refreshes the owner table and checks the schedule under gate. An error is
    /// recorded in fault and the loop keeps going; the wait ends early once cancellation is
    /// signalled.
    /// </summary>
    private void RefreshLoop()
    {
        while (!cancellation.IsCancellationRequested)
        {
            try { owners.Refresh(false, 200); lock (gate) CheckSchedule(); }
            catch (Exception ex) { fault = "Pemetaan proses: " + ex.Message; }
            cancellation.Token.WaitHandle.WaitOne(200);
        }
    }

    /// <summary>
    /// Flushes every 5 seconds until cancelled; Dispose does the final flush after this thread
    /// ends.
    /// </summary>
    private void StorageLoop()
    {
        while (!cancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5))) Flush();
    }

    /// <summary>
    /// Runs until WinDivertRecv fails, which Dispose triggers by shutting down receive. Packets
    /// that cannot be parsed are counted as unknown and reinjected unchanged. A packet with no
    /// owning path is also counted as unknown but still goes through the policy.
    /// </summary>
    private void ReceiveLoop()
    {
        var buffer = new byte[Divert.WINDIVERT_MTU_MAX];
        try
        {
            while (true)
            {
                if (!Divert.WinDivertRecv(handle, buffer, (uint)buffer.Length, out var length, out var address)) break;
                if (length == 0) continue;
                Interlocked.Increment(ref captured);
                if (address.Impostor) Interlocked.Increment(ref impostor);
                if (!PacketParser.TryRead(buffer.AsSpan(0, (int)length), address.Outbound, out var key))
                {
                    Interlocked.Increment(ref unknown);
                    ForwardRaw(buffer, (int)length, address);
                    continue;
                }
                var flowIdentity = flowOwners.Find(key);
                // The socket lookup runs when the flow table has no owner, when service names are
                // needed, or when identity is needed and the flow result lacks a SID.
                if (flowIdentity is null || owners.IncludeServices || (owners.IncludeIdentity && flowIdentity.UserSid is null))
                {
                    var socketIdentity = owners.FindIdentity(key);
                    // A socket result replaces the flow result only when there is no flow result
                    // or both name the same PID; it keeps the flow's InitiatedOutbound.
                    if (flowIdentity is null || socketIdentity?.Pid == flowIdentity.Pid)
                        flowIdentity = socketIdentity is null ? flowIdentity : socketIdentity with { InitiatedOutbound = flowIdentity?.InitiatedOutbound };
                }
                var path = flowIdentity?.Path;
                if (path is null) Interlocked.Increment(ref unknown);
                lock (gate)
                {
                    var decision = Decide(path, key, address.Outbound, flowIdentity, (int)length);
                    if (decision.Block || QuotaExceeded(decision, (int)length))
                    {
                        Drop(path, key, address, (int)length, decision.Block ? decision.Ask ? "Ask denied" : "Blocked" : "Quota", decision.Name, flowIdentity);
                        continue;
                    }
                    // Once cancellation is requested, no packet is held: both hold branches are
                    // skipped and Forward applies the decision at once.
                    if (decision.PriorityRule is not null && !cancellation.IsCancellationRequested)
                    {
                        Interlocked.Increment(ref limited);
                        var now = timer.Elapsed.TotalSeconds;
                        // The receive buffer is reused for the next packet, so a held packet needs
                        // its own copy.
                        var packetBytes = buffer.AsSpan(0, (int)length).ToArray();
                        if (queue.Count + priorityQueued < MaxQueuePackets && queuedBytes + length <= MaxQueueBytes && EnqueuePriority(new(packetBytes, address, path, key, flowIdentity, false), decision.PriorityRule, order++, now)) Monitor.Pulse(gate);
                        else Drop(path, key, address, (int)length, "Queue drop", decision.Name, flowIdentity);
                        continue;
                    }
                    if (decision.HasLimit && !cancellation.IsCancellationRequested)
                    {
                        Interlocked.Increment(ref limited);
                        var now = timer.Elapsed.TotalSeconds;
                        var packetBytes = buffer.AsSpan(0, (int)length).ToArray();
                        if (queue.Count + priorityQueued >= MaxQueuePackets || queuedBytes + length > MaxQueueBytes || !Reserve(decision, address.Outbound, (int)length, now, out var due))
                        {
                            Drop(path, key, address, (int)length, "Queue drop", decision.Name, flowIdentity);
                            continue;
                        }
                        queue.Enqueue(new(packetBytes, address, path, key, flowIdentity, decision.QuotaThrottled), (due, order++));
                        queuedBytes += packetBytes.Length;
                        Monitor.Pulse(gate);
                    }
                    else Forward(buffer, (int)length, address, path, key, decision, flowIdentity);
                }
            }
            // Reaching here without cancellation means the receive failed on its own, so the Win32
            // error is kept as the fault.
            if (!cancellation.IsCancellationRequested) fault = $"Capture berhenti (Win32 {Marshal.GetLastWin32Error()}).";
        }
        catch (Exception ex) { fault = "Capture berhenti: " + ex.Message; }
        finally { lock (gate) { receiveFinished = true; Monitor.PulseAll(gate); } }
    }

    /// <summary>
    /// QuotaThrottled marks a packet whose due time was already computed with the quota throttle
    /// rate.
    /// </summary>
    private sealed record Pending(byte[] Bytes, DivertAddress Address, string Path, ConnectionKey Key, ProcessIdentity Identity, bool QuotaThrottled);

    /// <summary>
    /// Holds gate for each pass and checks the schedule first. With nothing held, it waits up to
    /// 250 ms, or returns once receiving has finished. A packet leaving a pool is decided again; if
    /// it is still limited, Reserve moves it into the main queue, so it also obeys per-rule and
    /// scoped rates. A packet that became quota-throttled while held is reserved once more. Any
    /// exception ends the loop and is stored in fault.
    /// </summary>
    private void SendLoop()
    {
        try
        {
            while (true)
            {
                lock (gate)
                {
                    CheckSchedule();
                    if (queue.Count == 0 && priorityQueued == 0)
                    {
                        if (receiveFinished) return;
                        Monitor.Wait(gate, 250);
                        continue;
                    }
                    var due = queue.TryPeek(out _, out var priority) ? priority.Due : double.PositiveInfinity;
                    WeightedPool<Pending> pool = null;
                    foreach (var candidate in pools.Values)
                        if (candidate.TryPeek(out var poolDue) && poolDue < due) { due = poolDue; pool = candidate; }
                    var wait = due - timer.Elapsed.TotalSeconds;
                    // After cancellation or the end of receiving the wait is skipped, so held
                    // packets drain at once.
                    if (wait > 0 && !cancellation.IsCancellationRequested && !receiveFinished)
                    {
                        // The wait is at least 1 ms and at most 250 ms: 0.0123 s rounds up to 13
                        // ms and 2 s becomes 250 ms, so new packets and schedule changes are still
                        // noticed.
                        Monitor.Wait(gate, Math.Clamp((int)Math.Ceiling(wait * 1000), 1, 250));
                        continue;
                    }
                    Pending packet;
                    if (pool is not null)
                    {
                        packet = pool.Dequeue(timer.Elapsed.TotalSeconds);
                        priorityQueued--;
                    }
                    else packet = queue.Dequeue();
                    queuedBytes -= packet.Bytes.Length;
                    var path = packet.Path;
                    var key = packet.Key;
                    var address = packet.Address;
                    var decision = Decide(path, key, address.Outbound, packet.Identity, packet.Bytes.Length);
                    if (pool is not null && !decision.Block && decision.HasLimit && !cancellation.IsCancellationRequested && !receiveFinished)
                    {
                        var now = timer.Elapsed.TotalSeconds;
                        if (Reserve(decision, packet.Address.Outbound, packet.Bytes.Length, now, out var otherDue)) { queue.Enqueue(packet with { QuotaThrottled = decision.QuotaThrottled }, (otherDue, order++)); queuedBytes += packet.Bytes.Length; }
                        else Drop(packet.Path, packet.Key, packet.Address, packet.Bytes.Length, "Queue drop", decision.Name, packet.Identity);
                        continue;
                    }
                    if (!decision.Block && decision.QuotaThrottled && !packet.QuotaThrottled && !cancellation.IsCancellationRequested && !receiveFinished)
                    {
                        var now = timer.Elapsed.TotalSeconds;
                        if (Reserve(decision, packet.Address.Outbound, packet.Bytes.Length, now, out var newDue)) { queue.Enqueue(packet with { QuotaThrottled = true }, (newDue, order++)); queuedBytes += packet.Bytes.Length; }
                        else Drop(packet.Path, packet.Key, packet.Address, packet.Bytes.Length, "Queue drop", decision.Name, packet.Identity);
                        continue;
                    }
                    Forward(packet.Bytes, packet.Bytes.Length, packet.Address, path, key, decision, packet.Identity);
                }
            }
        }
        catch (Exception ex) { fault = "Scheduler: " + ex.Message; }
    }

    /// <summary>
    /// A failed send, or one that sends fewer bytes than given, counts as an error; nothing is
    /// recorded in the journal here.
    /// </summary>
    private bool ForwardRaw(byte[] packet, int length, DivertAddress address)
    {
        if (!Divert.WinDivertSend(handle, packet, (uint)length, out var sent, ref address) || sent != length)
        {
            Interlocked.Increment(ref errors);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Ignored traffic is reinjected with no counting or journal entry. The quota is charged before
    /// sending, stamped with one time value, and a failed send refunds the same amount at that same
    /// time. Without a ledger, a packet carrying a quota is dropped.
    /// </summary>
    private void Forward(byte[] packet, int length, DivertAddress address, string path, ConnectionKey key, PolicyDecision decision, ProcessIdentity identity)
    {
        var charged = DateTime.Now;
        if (decision.Ignore) { ForwardRaw(packet, length, address); return; }
        if (decision.Block) { Drop(path, key, address, length, decision.Ask ? "Ask denied" : "Blocked", decision.Name, identity); return; }
        if (decision.Quota is { } quota && (quotas is null || !quotas.TryCharge(quota, charged, length)))
        {
            Drop(path, key, address, length, "Quota", decision.Name, identity);
            return;
        }
        var sent = ForwardRaw(packet, length, address);
        if (sent) Counter(path).Forward(address.Outbound, length);
        else
        {
            Counter(path).Drop();
            if (decision.Quota is { } chargedRule) quotas?.Refund(chargedRule, charged, length);
        }
        // The label takes the first that applies: quota throttled, quota exceeded, priority,
        // limited, allowed.
        var result = decision.QuotaThrottled ? "Quota throttled" : decision.QuotaNotified ? "Quota exceeded" : decision.PriorityRule is not null ? "Priority" : decision.HasLimit ? "Limited" : "Allowed";
        Record(path, key, address, length, sent ? result : "Send error", decision.Name, sent, identity);
    }

    private void Drop(string path, ConnectionKey key, DivertAddress address, int length, string reason, string rule, ProcessIdentity identity)
    {
        Counter(path).Drop();
        // Only policy drops count as blocked; queue drops and send errors show only in the
        // per-program drop counter and the journal.
        if (reason is "Blocked" or "Quota" or "Ask denied") Interlocked.Increment(ref blocked);
        Record(path, key, address, length, reason, rule, false, identity);
    }

    private void Record(string path, ConnectionKey key, DivertAddress address, int length, string decision, string rule, bool success, ProcessIdentity identity)
    {
        var now = DateTime.Now;
        connections.Record(path, key, address.Outbound, length, success, now, identity);
        // Journal failures are kept as storageError so that recording never throws into the packet
        // path.
        try { journal?.Record(path, key, address.Outbound, length, decision, rule, success); }
        catch (Exception ex) { storageError = ex.Message; }
    }

    /// <summary>
    /// Safe to call more than once. Cancelling first lets the loops see shutdown, shutting down
    /// receive unblocks WinDivertRecv, and the pulse wakes the scheduler. All threads are joined
    /// before the handle closes, so no thread uses it after close, and the final flush follows. If
    /// capture never opened, only the owned helpers are released.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (handle != IntPtr.Zero)
        {
            cancellation.Cancel();
            Divert.WinDivertShutdown(handle, Divert.WINDIVERT_SHUTDOWN_RECV);
            lock (gate) Monitor.PulseAll(gate);
            receiver?.Join();
            sender?.Join();
            ownerWorker?.Join();
            storageWorker?.Join();
            Divert.WinDivertClose(handle);
            handle = IntPtr.Zero;
            Flush();
        }
        cancellation.Dispose();
        flowOwners.Dispose();
        domains.Dispose();
        lease?.Dispose();
        lease = null;
    }
}
