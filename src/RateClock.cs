/*
 * Pacing in seconds of a monotonic clock. A RateClock serialises packets at one rate: each packet
 * is due when its last byte would leave a link of that rate, 1 Kbit/s being 125 bytes a second,
 * and a packet due more than 30 seconds ahead is refused. A WeightedPool shares one capacity
 * between rule ids by weight with self-clocked fair queuing: a busy id gets its weight's share, an
 * idle id's share goes to the busy ones, and idle time is not saved up for later.
 */
namespace ArusLimit;

internal sealed class RateClock
{
    /// <summary>How far ahead a packet may be scheduled before it is refused.</summary>
    public const double MaxAhead = 30;
    private double next;

    /// <summary>A rate of 0 or less is unlimited: the packet is due now and the clock is not moved.</summary>
    public double Preview(double now, int bytes, double kbps) => kbps <= 0 ? now : Math.Max(now, next) + bytes / (kbps * 125);

    public void Commit(double due) => next = Math.Max(next, due);

    public bool TryReserve(double now, int bytes, double kbps, out double due)
    {
        due = Preview(now, bytes, kbps);
        if (due - now > MaxAhead) { due = now; return false; }
        if (kbps > 0) Commit(due);
        return true;
    }
}

internal sealed class WeightedPool<T>
{
    private sealed record Entry(T Item, string Id, int Bytes, long Sequence, double Arrival, double Tag);
    private readonly double bytesPerSecond;
    private readonly Dictionary<string, Queue<Entry>> queues = new();
    private readonly Dictionary<string, double> lastTag = new();
    private double free, virtualTime;
    private long queuedBytes;

    public WeightedPool(double capacityKbps) => bytesPerSecond = capacityKbps * 125;

    /// <summary>
    /// Refuses a packet that would leave more than 30 seconds of the capacity waiting in the pool.
    /// </summary>
    public bool TryEnqueue(T item, string id, int weight, int bytes, long sequence, double now)
    {
        if (weight < 1 || queuedBytes + bytes > bytesPerSecond * RateClock.MaxAhead) return false;
        var tag = Math.Max(virtualTime, lastTag.GetValueOrDefault(id)) + (double)bytes / weight;
        lastTag[id] = tag;
        if (!queues.TryGetValue(id, out var queue)) queues.Add(id, queue = new());
        queue.Enqueue(new(item, id, bytes, sequence, now, tag));
        queuedBytes += bytes;
        return true;
    }

    private Entry? Head() => queues.Values.Select(x => x.Peek())
        .OrderBy(x => x.Tag).ThenBy(x => x.Sequence).FirstOrDefault();

    private double Ready(Entry entry) => Math.Max(free, entry.Arrival) + entry.Bytes / bytesPerSecond;

    /// <summary>The time the next packet finishes leaving the pool's link.</summary>
    public bool TryPeek(out double ready)
    {
        var head = Head();
        ready = head is null ? 0 : Ready(head);
        return head is not null;
    }

    /// <summary>Takes the packet TryPeek named; the link is busy until that packet's ready time.</summary>
    public T Dequeue(double now)
    {
        var head = Head() ?? throw new InvalidOperationException("Pool empty.");
        free = Ready(head);
        virtualTime = head.Tag;
        queuedBytes -= head.Bytes;
        var queue = queues[head.Id];
        queue.Dequeue();
        if (queue.Count == 0) queues.Remove(head.Id);
        return head.Item;
    }

    public IEnumerable<(T Element, long Order)> Items() => queues.Values.SelectMany(x => x).Select(x => (x.Item, x.Sequence)).ToArray();
}
