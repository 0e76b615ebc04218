using System.Text;
using StardewModdingAPI;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Counts the mod's multiplayer traffic per channel (messages and items sent, received, and sends
/// skipped because nothing changed) and writes a summary to the log at a fixed interval. It only
/// observes: nothing here changes what is sent.
/// </summary>
public sealed class MultiplayerNetworkDiagnostics
{
    /// <summary>One summary a minute: 3600 update ticks at 60 a second.</summary>
    private const int SummaryIntervalTicks = 60 * 60;

    private readonly FilteredMonitor monitor;
    private readonly Dictionary<string, ChannelCounters> channels = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 until the first Update after a Reset, which only schedules the first summary.
    /// </summary>
    private int nextSummaryTick = -1;

    public MultiplayerNetworkDiagnostics(FilteredMonitor monitor)
    {
        this.monitor = monitor;
    }

    /// <summary>
    /// Records one send on the channel: <paramref name="messages"/> messages carrying
    /// <paramref name="items"/> entries (a photo catalog is one message of many photos).
    /// </summary>
    public void RecordSent(string channel, int items = 1, int messages = 1)
    {
        ChannelCounters counters = GetChannel(channel);
        counters.SentMessages += Math.Max(0, messages);
        counters.SentItems += Math.Max(0, items);
    }

    /// <summary>Records one received message carrying <paramref name="items"/> entries.</summary>
    public void RecordReceived(string channel, int items = 1)
    {
        ChannelCounters counters = GetChannel(channel);
        counters.ReceivedMessages++;
        counters.ReceivedItems += Math.Max(0, items);
    }

    /// <summary>Records a send that was skipped because the peer already had the same state.</summary>
    public void RecordSuppressed(string channel)
    {
        GetChannel(channel).SuppressedSends++;
    }

    /// <summary>
    /// Called every update tick with the game's tick counter. When the interval has passed and
    /// anything was counted since the last summary, one line per channel is logged and the
    /// interval counters start again; the lifetime totals stay.
    /// </summary>
    public void Update(int ticks)
    {
        if (nextSummaryTick < 0 || ticks < nextSummaryTick - SummaryIntervalTicks)
        {
            // First call, or the game's counter went back (a new session): schedule from here.
            nextSummaryTick = ticks + SummaryIntervalTicks;
            return;
        }
        if (ticks < nextSummaryTick)
            return;
        nextSummaryTick = ticks + SummaryIntervalTicks;
        if (!channels.Values.Any(counters => counters.HasInterval))
            return;

        var summary = new StringBuilder("COS network summary:");
        foreach ((string channel, ChannelCounters counters) in channels.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (!counters.HasInterval)
                continue;
            summary.Append(' ')
                .Append(channel)
                .Append("=sent:").Append(counters.SentMessages).Append('/').Append(counters.SentItems)
                .Append(",received:").Append(counters.ReceivedMessages).Append('/').Append(counters.ReceivedItems)
                .Append(",suppressed:").Append(counters.SuppressedSends)
                .Append(",totalSent:").Append(counters.TotalSentMessages + counters.SentMessages)
                .Append(",totalReceived:").Append(counters.TotalReceivedMessages + counters.ReceivedMessages)
                .Append(';');
            counters.EndInterval();
        }
        monitor.Log(summary.ToString(), LogLevel.Trace);
    }

    /// <summary>Forgets every counter (save loaded, return to title).</summary>
    public void Reset()
    {
        channels.Clear();
        nextSummaryTick = -1;
    }

    private ChannelCounters GetChannel(string channel)
    {
        string key = string.IsNullOrWhiteSpace(channel) ? "unknown" : channel;
        if (!channels.TryGetValue(key, out ChannelCounters? counters))
        {
            counters = new ChannelCounters();
            channels[key] = counters;
        }
        return counters;
    }

    private sealed class ChannelCounters
    {
        public long SentMessages { get; set; }
        public long SentItems { get; set; }
        public long ReceivedMessages { get; set; }
        public long ReceivedItems { get; set; }
        public long SuppressedSends { get; set; }
        public long TotalSentMessages { get; private set; }
        public long TotalReceivedMessages { get; private set; }

        public bool HasInterval => SentMessages + ReceivedMessages + SuppressedSends > 0;

        public void EndInterval()
        {
            TotalSentMessages += SentMessages;
            TotalReceivedMessages += ReceivedMessages;
            SentMessages = 0;
            SentItems = 0;
            ReceivedMessages = 0;
            ReceivedItems = 0;
            SuppressedSends = 0;
        }
    }
}
