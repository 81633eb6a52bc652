/*
 * Members that the code calls and that .NET Framework 4.8 lacks, added the way the Polyfill
 * package adds the others: C# 14 extension members over the framework types, and minimal
 * TimeOnly and PriorityQueue types with only the members this program calls.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace System
{
    /// <summary>Time of day in whole ticks since midnight.</summary>
    internal readonly record struct TimeOnly(long Ticks) : IComparable<TimeOnly>
    {
        /// <summary>
        /// Only the time of day is kept and the date is dropped: 14:30 on any day becomes
        /// 522,000,000,000 ticks, since one hour is 36,000,000,000 ticks.
        /// </summary>
        public static TimeOnly FromDateTime(DateTime time) => new(time.TimeOfDay.Ticks);
        public static bool TryParseExact(string? text, string format, out TimeOnly result)
        {
            // The parse uses the invariant culture. NoCurrentDateDefault puts a time-only string
            // on 0001-01-01 rather than today, and only TimeOfDay is read either way. On failure,
            // result is midnight (Ticks 0) and false is returned.
            var parsed = DateTime.TryParseExact(text, format, Globalization.CultureInfo.InvariantCulture, Globalization.DateTimeStyles.NoCurrentDateDefault, out var time);
            result = parsed ? FromDateTime(time) : default;
            return parsed;
        }
        /// <summary>
        /// Same parse as TryParseExact, but a string that does not match the format throws
        /// FormatException with the text in the message.
        /// </summary>
        public static TimeOnly ParseExact(string text, string format) => TryParseExact(text, format, out var result) ? result : throw new FormatException("Invalid time: " + text);
        /// <summary>
        /// Ordering compares raw ticks. Equality and hashing come from the record struct.
        /// </summary>
        public int CompareTo(TimeOnly other) => Ticks.CompareTo(other.Ticks);
        public static bool operator <(TimeOnly a, TimeOnly b) => a.Ticks < b.Ticks;
        public static bool operator >(TimeOnly a, TimeOnly b) => a.Ticks > b.Ticks;
        public static bool operator <=(TimeOnly a, TimeOnly b) => a.Ticks <= b.Ticks;
        public static bool operator >=(TimeOnly a, TimeOnly b) => a.Ticks >= b.Ticks;
    }
}

namespace System.Collections.Generic
{
    /// <summary>Binary min-heap ordered by priority; equal priorities leave in no set order.</summary>
    internal sealed class PriorityQueue<TElement, TPriority>
    {
        /// <summary>
        /// Heap rule: no item has a smaller priority than its parent. The parent of index i is
        /// (i-1)/2 and its children are 2i+1 and 2i+2, so the smallest priority sits at index 0.
        /// </summary>
        private readonly List<(TElement Element, TPriority Priority)> heap = [];
        private readonly IComparer<TPriority> comparer = Comparer<TPriority>.Default;
        public int Count => heap.Count;
        /// <summary>
        /// Items come back in heap layout, not sorted, and this is the live list rather than a
        /// snapshot.
        /// </summary>
        public IReadOnlyCollection<(TElement Element, TPriority Priority)> UnorderedItems => heap;
        public void Clear() => heap.Clear();
        public void Enqueue(TElement element, TPriority priority)
        {
            heap.Add((element, priority));
            // Sift-up: the new item swaps with its parent while strictly smaller and stops on a
            // tie. Adding 2 to [1,3,5] puts it at index 3, swaps it with 3 at index 1, then stops
            // under 1, giving [1,2,5,3].
            for (var i = heap.Count - 1; i > 0;)
            {
                var parent = (i - 1) / 2;
                if (comparer.Compare(heap[i].Priority, heap[parent].Priority) >= 0) break;
                (heap[i], heap[parent]) = (heap[parent], heap[i]);
                i = parent;
            }
        }
        /// <summary>
        /// An empty queue yields default element and priority and returns false.
        /// </summary>
        public bool TryPeek(out TElement element, out TPriority priority)
        {
            (element, priority) = heap.Count > 0 ? heap[0] : default;
            return heap.Count > 0;
        }
        public TElement Dequeue()
        {
            if (heap.Count == 0) throw new InvalidOperationException("Queue empty.");
            var first = heap[0].Element;
            // The last item moves to the root and sinks toward its smaller child. When one item
            // was left, it is overwritten by itself and removed, and the loop ends at once on the
            // empty list.
            heap[0] = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            for (var i = 0; ;)
            {
                int left = 2 * i + 1, right = left + 1, least = i;
                if (left < heap.Count && comparer.Compare(heap[left].Priority, heap[least].Priority) < 0) least = left;
                if (right < heap.Count && comparer.Compare(heap[right].Priority, heap[least].Priority) < 0) least = right;
                if (least == i) break;
                (heap[i], heap[least]) = (heap[least], heap[i]);
                i = least;
            }
            return first;
        }
    }
}

namespace ArusLimit
{
    /// <summary>
    /// Holds only the two values that AuthenticateAsServerAsync below passes to SslStream.
    /// </summary>
    internal sealed class SslServerAuthenticationOptions
    {
        public X509Certificate? ServerCertificate { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
    }

    /// <summary>
    /// Holds only the two values that AuthenticateAsClientAsync below passes to SslStream.
    /// </summary>
    internal sealed class SslClientAuthenticationOptions
    {
        public string TargetHost { get; set; } = "";
        public SslProtocols EnabledSslProtocols { get; set; }
    }

    internal static class Compat
    {
        /// <summary>
        /// Maps each box to its overlay label. The weak table does not keep a box alive once the
        /// form drops it.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, Label> placeholders = new();

        /// <summary>
        /// TickCount64 divides Stopwatch ticks by ticks per millisecond using integer division; a
        /// 10,000,000 Hz clock gives a divisor of 10,000.
        /// </summary>
        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock.</summary>
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(HttpStatusCode)
        {
            // 429 is the HTTP Too Many Requests status code.
            public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        }

        extension(Dns)
        {
            // WaitAsync stops waiting when the token fires, but the DNS lookup itself keeps
            // running in the background.
            public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken token) => Dns.GetHostAddressesAsync(host).WaitAsync(token);
        }

        extension(TextBox box)
        {
            /// <summary>
            /// Grey text shown over the box while it is empty; clicking it focuses the box.
            /// </summary>
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var label) ? label.Text : "";
                set
                {
                    // The label is created and hooked up once per box; later sets only change its
                    // text.
                    if (!placeholders.TryGetValue(box, out var label))
                    {
                        label = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
                        label.Click += (_, _) => box.Focus();
                        // Visibility follows TextLength on every edit, so the overlay hides as
                        // soon as the box has any text.
                        box.TextChanged += (_, _) => label.Visible = box.TextLength == 0;
                        box.Controls.Add(label);
                        placeholders.Add(box, label);
                    }
                    label.Text = value;
                    label.Visible = box.TextLength == 0;
                }
            }
        }

        extension(TcpListener listener)
        {
            /// <summary>Stops the listener when cancelled, which ends the pending accept.</summary>
            public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken token)
            {
                // Cancelling stops the listener, which faults the pending accept. Those faults
                // become OperationCanceledException only when the token fired; any other failure
                // propagates. The listener stays stopped afterwards.
                using (token.Register(listener.Stop))
                {
                    try { return await listener.AcceptTcpClientAsync(); }
                    catch (Exception error) when (token.IsCancellationRequested && error is ObjectDisposedException or SocketException or InvalidOperationException)
                    { throw new OperationCanceledException(token); }
                }
            }
        }

        extension(SslStream stream)
        {
            // No client certificate is requested and revocation is not checked; the token only
            // abandons the wait, not the handshake.
            public Task AuthenticateAsServerAsync(SslServerAuthenticationOptions options, CancellationToken token) =>
                stream.AuthenticateAsServerAsync(options.ServerCertificate, false, options.EnabledSslProtocols, false).WaitAsync(token);
            // No client certificates are offered and revocation is not checked; the token only
            // abandons the wait, not the handshake.
            public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken token) =>
                stream.AuthenticateAsClientAsync(options.TargetHost, null, options.EnabledSslProtocols, false).WaitAsync(token);
        }

        extension<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary) where TKey : notnull
        {
            /// <summary>Removes the key only while it still holds this value.</summary>
            public bool TryRemove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
        }
    }
}
