/*
 * Turns worker observations into one live status: phase, checked words, error count, latest
 * hardware sample and progress. The status comes from two sources: Apply takes whole structured
 * frames, and Accept takes single JSON event lines that EventTail cuts from a growing file.
 * EventTail keeps its byte offset and any unfinished line between calls, so each call to Read
 * passes only new, newline-terminated lines to Feedback.Accept, in order. Error counts only ever
 * grow, and per-phase word totals never shrink. Any malformed event line marks the whole feed
 * Invalid instead of throwing to the caller.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace GpuWindows;

public sealed class Feedback
{
    public string Phase { get; private set; } = "Waiting for worker observations";
    /// <summary>
    /// Highest checked-word count seen for each phase name; ObserveWords sums these into
    /// CheckedWords.
    /// </summary>
    private readonly Dictionary<string, long> checkedByPhase = new();
    public string ProgressUnit { get; private set; } = "none";
    public long Errors { get; private set; }
    public long CheckedWords { get; private set; }
    public double? Temperature { get; private set; }
    public double? Utilization { get; private set; }
    public double? PowerMw { get; private set; }
    public long? SampleUnixMs { get; private set; }
    /// <summary>
    /// Time of the last sample that carried a timestamp; telemetry without sampledUnixMs leaves it
    /// unchanged.
    /// </summary>
    private long? lastSampleUnixMs;
    public long ProgressCompleted { get; private set; }
    public long? ProgressTotal { get; private set; }
    public DateTimeOffset LastEvent { get; private set; } = DateTimeOffset.UtcNow;
    private long liveSequence;
    /// <summary>
    /// Frames with a sequence at or below the last applied one are dropped, so since liveSequence
    /// starts at 0, the first frame needs Sequence 1 or more. A frame replaces every field except
    /// Errors, which keeps the larger of old and new. It also sets CheckedWords directly, bypassing
    /// the per-phase totals.
    /// </summary>
    public void Apply(LiveFrame frame, DateTimeOffset receivedAt)
    {
        if (frame.Sequence <= liveSequence) return;
        liveSequence = frame.Sequence;
        Phase = frame.Phase;
        CheckedWords = frame.CheckedWords;
        Errors = Math.Max(Errors, frame.ErrorsObserved);
        SampleUnixMs = frame.Metrics.SampledUnixMs;
        Temperature = frame.Metrics.CoreTempC;
        Utilization = frame.Metrics.UtilizationPercent;
        PowerMw = frame.Metrics.BoardPowerMw;
        ProgressUnit = frame.Progress.Unit;
        ProgressCompleted = frame.Progress.Completed;
        ProgressTotal = frame.Progress.Total;
        LastEvent = receivedAt;
    }
    public bool Invalid { get; private set; }
    public void Accept(string line)
    {
        try
        {
            // Lines longer than 65536 characters go to the shared catch below like any parse
            // failure.
            if (line.Length > 65536) throw new IOException();
            using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            var type = root.GetProperty("event").GetString();
            // A missing "data" leaves a default element, so GetProperty or GetString on it throws
            // InvalidOperationException, which the catch turns into Invalid.
            var data = root.TryGetProperty("data", out var payload) ? payload : default;
            switch (type)
            {
                case "started": Phase = data.GetString() ?? "Unavailable"; break;
                case "progress":
                    Phase = data.GetProperty("testId").GetString() ?? "Unavailable";
                    Errors = Math.Max(Errors, Number(data, "errors") ?? 0);
                    // The compute and memory counts are added under checked, so a sum past
                    // long.MaxValue throws OverflowException and is caught below.
                    if (data.TryGetProperty("workload", out var w)) ObserveWords(Phase, checked((Number(w, "computeWordsChecked") ?? 0) + (Number(w, "memoryWordsChecked") ?? 0)));
                    break;
                case "phase":
                    Phase = data.GetProperty("phase").GetString() ?? "Unavailable";
                    Errors = Math.Max(Errors, Number(data, "mismatches") ?? 0);
                    ObserveWords(Phase, Number(data, "checkedWords") ?? 0);
                    break;
                case "telemetry":
                    if (data.TryGetProperty("sample", out var sampled)) data = sampled;
                    var time = Number(data, "sampledUnixMs");
                    // A sample must not be older than the last timed one or more than 3 s ahead of
                    // now. With now at 1_000_000 ms, a sample at 1_003_001 is rejected.
                    if (time > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3000 || time < lastSampleUnixMs) throw new IOException("Invalid sample order/time.");
                    SampleUnixMs = time;
                    lastSampleUnixMs = time ?? lastSampleUnixMs;
                    Temperature = Number(data, "coreTempC");
                    Utilization = Number(data, "utilizationPercent");
                    PowerMw = Number(data, "boardPowerMw");
                    // Metrics are assigned before this bound check, so a rejected sample leaves
                    // its values in place while Invalid is set.
                    if (Temperature > 150 || Utilization > 100 || PowerMw > 10_000_000) throw new IOException("Invalid metric bounds.");
                    break;
                case "result": Errors = Math.Max(Errors, Number(data, "errors") ?? 0); break;
                case "probe": Errors = Math.Max(Errors, Number(data, "mismatches") ?? 0); break;
                case "parameters": if (data.TryGetProperty("phase", out var phase) && phase.ValueKind == JsonValueKind.String) Phase = phase.GetString() ?? Phase; break;
                // These known event kinds carry nothing used here and only refresh LastEvent; an
                // unlisted kind is rejected by default.
                case "adapter": case "finished": case "error": case "device": case "supervisor": case "device_details": case "host_timing": case "calibration": case "environment": case "output_accounting": case "host_timings": case "memory_coverage": LastEvent = DateTimeOffset.UtcNow; break;
                default: throw new IOException();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or IOException or OverflowException or FormatException) { Invalid = true; Phase = "Live observations incompatible; final artifacts still require validation"; }
    }
    // A phase's checked-word total never moves backward.
    private void ObserveWords(string phase, long count)
    {
        // Once more than 16 phases are stored, every call throws, even for a phase already
        // present.
        if (phase.Length > 128 || checkedByPhase.Count > 16) throw new IOException("Invalid phase observations.");
        // Example: phase A reports 100 then 80, so A stays 100; then B reports 50, so CheckedWords
        // becomes 150.
        checkedByPhase[phase] = Math.Max(checkedByPhase.GetValueOrDefault(phase), count);
        CheckedWords = checkedByPhase.Values.Aggregate(0L, (sum, n) => checked(sum + n));
    }
    /// <summary>
    /// Returns null when the key is absent or JSON null. A non-number or a value outside long
    /// throws from GetInt64, and a negative value throws IOException; all of these are caught in
    /// Accept.
    /// </summary>
    static long? Number(JsonElement d, string key) { if (!d.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null) return null; var n = v.GetInt64(); if (n < 0) throw new IOException(); return n; }
}

public sealed class EventTail
{
    private long offset;
    private string pending = "";
    private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
    public void Read(string path, Feedback feedback)
    {
        if (!File.Exists(path)) return;
        Contract.SafePath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A file shorter than the saved offset has been truncated or replaced, so reading cannot
        // resume safely.
        if (stream.Length < offset || stream.Length > 67_108_864) throw new IOException("Event file changed or exceeds limit.");
        stream.Position = offset;
        // At most 128 KiB is read per call. Example: with 200 KiB unread, one call takes 131072
        // bytes and the next call takes the rest.
        var bytes = new byte[Math.Min(131_072, stream.Length - offset)];
        var read = stream.Read(bytes);
        offset += read;
        var chars = new char[Encoding.UTF8.GetMaxCharCount(read)];
        // flush false keeps a multi-byte UTF-8 sequence split across reads inside the decoder
        // until its remaining bytes arrive.
        var charsRead = decoder.GetChars(bytes, 0, read, chars, 0, false);
        pending += new string(chars, 0, charsRead);
        int index;
        // A trailing '\r' is passed on with the line; JSON parsing accepts it as whitespace.
        while ((index = pending.IndexOf('\n')) >= 0) { feedback.Accept(pending[..index]); pending = pending[(index + 1)..]; }
        // Exceptions here and above reach the caller, unlike those from Accept.
        if (pending.Length > 65536) throw new IOException("Oversized live event.");
    }
}
