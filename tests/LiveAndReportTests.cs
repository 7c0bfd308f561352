/*
 * Tests the live-progress and report code. LiveStreamReader reads newline-terminated JSON frames
 * for one session and profile, keeping the last accepted frame and only the first fault. Feedback
 * folds frames or raw event lines into running totals, and EventTail feeds it from a growing
 * events file while holding back an unfinished line. ReportFormatter and ReportPresentation turn a
 * result projection into text and refuse malformed ones with IOException. Each test instance gets
 * its own temp folder, deleted on Dispose.
 */
using System.Text;
using System.Text.Json;
using GpuWindows;
using Xunit;

namespace GpuWindows.Tests;

public sealed class LiveAndReportTests : IDisposable
{
    private const string Session = "0123456789abcdef0123456789abcdef";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "gw-live-" + Guid.NewGuid().ToString("N"));

    public LiveAndReportTests() => Directory.CreateDirectory(folder);
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Terminal frames get the completed state, both flags true and a 0 byte; other kinds get null,
    /// false, false and null.
    /// </summary>
    private static LiveFrame Frame(long sequence, long elapsed, string kind, string phase, LiveProgress progress, long words) =>
        new(LiveStreamReader.Version, Session, sequence, elapsed, kind, "consumer_quick", false, phase, progress, words, 0,
            new LiveMetrics(null, null, null, null), 0, kind == "terminal" ? "completed" : null, kind == "terminal", kind == "terminal", kind == "terminal" ? (byte)0 : null);

    // A clean consumer_quick run: started, two compute updates, one vram update, terminal.
    private static List<LiveFrame> CleanRun() =>
    [
        Frame(1, 0, "started", "starting", new("none", 0, null), 0),
        Frame(2, 400, "update", "compute", new("elapsed_ms", 400, 1000), 100),
        Frame(3, 900, "update", "compute", new("elapsed_ms", 900, 1000), 300),
        Frame(4, 1500, "update", "vram", new("patterns", 2, 6), 500),
        Frame(5, 2000, "terminal", "finalizing", new("none", 0, null), 500),
    ];

    /// <summary>
    /// Each frame is serialized with the contract's JSON options and followed by a newline,
    /// including the last, so a clean run leaves no partial line.
    /// </summary>
    private static string Lines(IEnumerable<LiveFrame> frames) => string.Concat(frames.Select(f => JsonSerializer.Serialize(f, Contract.Json) + "\n"));

    /// <summary>
    /// The memory stream ends after the text, so awaiting Completion covers end-of-stream handling
    /// before the view is read.
    /// </summary>
    private static async Task<LiveView> Read(string text)
    {
        var reader = new LiveStreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)), Session, "consumer_quick");
        await reader.Completion;
        return reader.View;
    }

    [Fact]
    public async Task Reader_AcceptsOrderedRunThroughTerminal()
    {
        var view = await Read(Lines(CleanRun()));
        Assert.Null(view.Fault);
        Assert.True(view.Ended);
        // The kept frame is the terminal one, sequence 5.
        Assert.Equal(CleanRun()[4], view.Frame);
    }

    [Theory]
    [InlineData("sequenceGap", 2)]
    [InlineData("phaseBack", 3)]
    [InlineData("progressBack", 2)]
    [InlineData("afterTerminal", 5)]
    [InlineData("earlyTermination", 1)]
    [InlineData("notStartedFirst", 0)]
    public async Task Reader_FaultsOnOutOfOrderFrameAndKeepsLastGoodFrame(string fault, int lastGood)
    {
        var g = CleanRun();
        // Traces for lastGood: a jump from 2 to 4 stops at 2; vram then compute stops at 3,
        // because raised elapsed time and words leave only the phase going backward; progress 300
        // after 400 stops at 2; a frame after terminal 5 stops at 5; confirmed termination on an
        // update stops at 1; an update as the first frame leaves none.
        List<LiveFrame> frames = fault switch
        {
            "sequenceGap" => [g[0], g[1], g[2] with { Sequence = 4 }, g[3], g[4]],
            "phaseBack" => [g[0], g[1], g[3] with { Sequence = 3 }, g[2] with { Sequence = 4, ElapsedMs = 1600, CheckedWords = 600 }],
            "progressBack" => [g[0], g[1], g[2] with { Progress = new("elapsed_ms", 300, 1000) }],
            "afterTerminal" => [.. g, g[4] with { Sequence = 6 }],
            "earlyTermination" => [g[0], g[1] with { TerminationConfirmed = true }],
            _ => [g[1] with { Sequence = 1 }],
        };
        var view = await Read(Lines(frames));
        // Only the first fault is kept, even though the stream also ends without a terminal frame.
        Assert.Equal("LIVE_INCOMPATIBLE_MESSAGE", view.Fault);
        Assert.True(view.Ended);
        Assert.Equal(lastGood, view.Frame?.Sequence ?? 0); // 0: no frame was ever accepted
    }

    [Theory]
    [InlineData("noTerminal", "LIVE_DISCONNECTED_BEFORE_TERMINAL")]
    [InlineData("unterminatedLine", "LIVE_TRUNCATED_MESSAGE")]
    [InlineData("oversizedLine", "LIVE_MESSAGE_TOO_LARGE")]
    public async Task Reader_FaultsOnBrokenStreamFraming(string fault, string expected)
    {
        var text = Lines(CleanRun());
        // noTerminal keeps frames 1 to 4, and unterminatedLine drops the final newline. The last
        // case prepends MaxLineBytes spaces to the first line, pushing it past the limit by the
        // frame's own length.
        text = fault switch
        {
            "noTerminal" => Lines(CleanRun().Take(4)),
            "unterminatedLine" => text.TrimEnd('\n'),
            _ => new string(' ', LiveStreamReader.MaxLineBytes) + text,
        };
        Assert.Equal(expected, (await Read(text)).Fault);
    }

    [Fact]
    public void Apply_IgnoresReplayedFrameAndNeverLowersErrors()
    {
        var feedback = new Feedback();
        var g = CleanRun();
        // g[2] sets errors to 2. g[1], sequence 2 again after 3, is a replay and is ignored, so
        // the phase stays compute. g[3] reports errors 1, yet errors stay 2 while the phase,
        // checked words and progress total follow the frame.
        feedback.Apply(g[2] with { ErrorsObserved = 2 }, DateTimeOffset.UtcNow);
        feedback.Apply(g[1] with { Phase = "replayed" }, DateTimeOffset.UtcNow);
        Assert.Equal("compute", feedback.Phase);
        feedback.Apply(g[3] with { ErrorsObserved = 1 }, DateTimeOffset.UtcNow);
        Assert.Equal(("vram", 2L, 500L, (long?)6), (feedback.Phase, feedback.Errors, feedback.CheckedWords, feedback.ProgressTotal));
    }

    [Fact]
    public void EventTail_FeedsCompleteLinesAndResumesSplitLine()
    {
        var path = Path.Combine(folder, "events.jsonl");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The telemetry timestamp is taken from now; a far-future value such as 99999999999999
        // marks the feed invalid, as the theory below shows.
        var head = "{\"event\":\"started\",\"data\":\"consumer_quick\"}\n"
            + "{\"event\":\"phase\",\"data\":{\"phase\":\"compute\",\"mismatches\":0,\"checkedWords\":100}}\n"
            + "{\"event\":\"progress\",\"data\":{\"testId\":\"vram\",\"errors\":1,\"workload\":{\"computeWordsChecked\":200,\"memoryWordsChecked\":50}}}\n"
            + "{\"event\":\"phase\",\"data\":{\"phase\":\"compute\",\"mismatches\":0,\"checkedWords\":80}}\n"
            + "{\"event\":\"telemetry\",\"data\":{\"sample\":{\"sampledUnixMs\":" + now + ",\"coreTempC\":65,\"utilizationPercent\":90,\"boardPowerMw\":120000}}}\n";
        var last = Encoding.UTF8.GetBytes("{\"event\":\"phase\",\"data\":{\"phase\":\"finalizé\",\"checkedWords\":10}}\n");
        var split = Array.IndexOf(last, (byte)0xC3) + 1; // inside the two-byte 'é'
        // The file ends just after the first byte of 'é', so the first Read must apply the five
        // complete lines and hold back the unfinished one.
        File.WriteAllBytes(path, [.. Encoding.UTF8.GetBytes(head), .. last.Take(split)]);
        var feedback = new Feedback();
        var tail = new EventTail();
        tail.Read(path, feedback);
        Assert.False(feedback.Invalid);
        // Per-phase maxima are summed: compute keeps 100 (not 80), vram adds 250.
        Assert.Equal(("compute", 350L, 1L, (double?)65, (double?)90, (double?)120000, (long?)now), (feedback.Phase, feedback.CheckedWords, feedback.Errors, feedback.Temperature, feedback.Utilization, feedback.PowerMw, feedback.SampleUnixMs));
        // Appending the remaining bytes completes the held line; the next Read resumes from there
        // rather than rereading, adding 10 to reach 360.
        using (var stream = new FileStream(path, FileMode.Append)) stream.Write(last, split, last.Length - split);
        tail.Read(path, feedback);
        Assert.False(feedback.Invalid);
        Assert.Equal(("finalizé", 360L), (feedback.Phase, feedback.CheckedWords));
        // Replacing the file with three bytes, fewer than were already read, makes Read throw.
        File.WriteAllText(path, "{}\n");
        Assert.Throws<IOException>(() => tail.Read(path, feedback));
    }

    /// <summary>
    /// The rows are an unknown event, a missing data member, negative or fractional errors, a
    /// far-future timestamp, a temperature of 151 and truncated JSON; after any of them a valid
    /// line must not clear Invalid.
    /// </summary>
    [Theory]
    [InlineData("{\"event\":\"surprise\",\"data\":{}}")]
    [InlineData("{\"event\":\"phase\"}")]
    [InlineData("{\"event\":\"result\",\"data\":{\"errors\":-1}}")]
    [InlineData("{\"event\":\"result\",\"data\":{\"errors\":1.5}}")]
    [InlineData("{\"event\":\"telemetry\",\"data\":{\"sampledUnixMs\":99999999999999}}")]
    [InlineData("{\"event\":\"telemetry\",\"data\":{\"coreTempC\":151}}")]
    [InlineData("{\"event\":")]
    public void Accept_MarksFeedInvalidForIncompatibleEventAndStaysInvalid(string line)
    {
        var feedback = new Feedback();
        feedback.Accept(line);
        feedback.Accept("{\"event\":\"phase\",\"data\":{\"phase\":\"compute\",\"checkedWords\":1}}");
        Assert.True(feedback.Invalid);
    }

    /// <summary>
    /// Uses a $$ raw string, so {{...}} interpolates and single braces stay literal; render false
    /// drops the render check, which the report must treat as missing.
    /// </summary>
    private static string Harness(string correctness = "PASS", string terminated = "true", string vramStatus = "PASS", bool render = true) =>
        $$"""{"schemaVersion":"windows-gui-result-v1","badgeEligible":false,"kind":"harness","execution":"completed","correctness":"{{correctness}}","adequacy":"Not assessed by quick/extended harness","terminationConfirmed":{{terminated}},"checks":[{"test":"compute","status":"PASS","errors":0,"checkedWords":1000},{"test":"vram","status":"{{vramStatus}}","errors":0,"checkedBytes":1610612736,"patterns":["zero","ones"]}{{(render ? ",{\"test\":\"render\",\"status\":\"PASS\",\"checkedPixels\":null}" : "")}}]}""";

    /// <summary>
    /// A standard projection holding only the first idle-cycle check.
    /// </summary>
    private const string Standard = """{"schemaVersion":"windows-gui-result-v1","badgeEligible":false,"kind":"standard","assurance":"Self-Tested / unverified; unsigned","execution":"completed","correctness":"no_mismatch_observed","adequacy":"adequate","terminationConfirmed":true,"limitations":["UNVERIFIED_CLIENT_MEASUREMENTS","NOT_PHYSICAL_ATTESTATION","NO_HEALTH_OR_WARRANTY_CONCLUSION","PHYSICAL_STRESS_NOT_ESTABLISHED"],"checks":[{"test":"cycle_1_idle","status":"PASS","checkedValues":10,"errors":0}]}""";

    [Fact]
    public void FromProjection_PresentsCompletePassingHarnessReport()
    {
        var text = ReportFormatter.Format(Harness());
        var sections = new[] { "Integer compute", "Allocated memory", "Minimal graphics" }.Select(s => text.IndexOf(s, StringComparison.Ordinal)).ToArray();
        // Sections must appear in the order compute, memory, graphics; the whole text serves as
        // the failure message.
        Assert.True(sections[0] > 0 && sections[0] < sections[1] && sections[1] < sections[2], text);
        foreach (var expected in new[] { "Execution: Completed", "Workload adequacy: Not assessed by this harness", "Worker termination: Confirmed.", "(exact: 1610612736)", "Patterns completed: zero, ones", "Pixels checked: unavailable" })
            Assert.Contains(expected, text);
        Assert.DoesNotContain("INCOMPLETE", text);
        var presentation = ReportPresentation.FromProjection(Harness());
        Assert.Equal("Defined checks completed", presentation.Outcome);
        Assert.StartsWith("Review workload adequacy", presentation.NextStep);
        // The presentation's details are exactly the formatter's text.
        Assert.Equal(text, presentation.Details);
    }

    /// <summary>
    /// Row one leaves out the render check; row two fails correctness and the vram check and leaves
    /// termination unconfirmed.
    /// </summary>
    [Theory]
    [InlineData("PASS", "true", "PASS", false, "Test evidence is incomplete", "Review incomplete phases", "INCOMPLETE — no validated observation retained")]
    [InlineData("FAIL", "false", "FAIL", true, "A checked output mismatch was detected", "Worker termination is unconfirmed", "FAIL — a mismatch was detected")]
    public void FromProjection_NeverPresentsMissingOrFailedCheckAsPass(string correctness, string terminated, string vramStatus, bool render, string outcome, string nextStep, string detail)
    {
        var presentation = ReportPresentation.FromProjection(Harness(correctness, terminated, vramStatus, render));
        Assert.Equal(outcome, presentation.Outcome);
        Assert.StartsWith(nextStep, presentation.NextStep);
        Assert.Contains(detail, presentation.Details);
    }

    [Fact]
    public void Format_ListsAllStandardCyclesAndMarksMissingOnesIncomplete()
    {
        var text = ReportFormatter.Format(Standard);
        Assert.Contains("Cycle 1 — Idle baseline", text);
        Assert.Contains("Cycle 3 — Mixed compute and memory", text);
        // Splitting on the marker yields one more piece than there are occurrences, so 15 missing
        // cycle checks are marked.
        Assert.Equal(15, text.Split(new[] { "INCOMPLETE — no validated observation" }, StringSplitOptions.None).Length - 1);
    }

    /// <summary>
    /// Each row swaps one exact substring, and both the formatter and the presentation must refuse
    /// the result. The standard rows drop a limitation, use the harness correctness word, or report
    /// an error.
    /// </summary>
    [Theory]
    [InlineData(false, "\"badgeEligible\":false", "\"badgeEligible\":true")]
    [InlineData(false, "windows-gui-result-v1", "windows-gui-result-v2")]
    [InlineData(false, "\"kind\":\"harness\"", "\"kind\":\"burn_in\"")]
    [InlineData(false, "\"test\":\"render\"", "\"test\":\"compute\"")]
    [InlineData(false, "\"checkedWords\":1000", "\"checkedWords\":-1")]
    [InlineData(false, "\"ones\"", "\"twos\"")]
    [InlineData(true, "\"NOT_PHYSICAL_ATTESTATION\",", "")]
    [InlineData(true, "\"correctness\":\"no_mismatch_observed\"", "\"correctness\":\"PASS\"")]
    [InlineData(true, "\"errors\":0}", "\"errors\":1}")]
    public void Format_RefusesMalformedProjection(bool standard, string from, string to)
    {
        var valid = standard ? Standard : Harness();
        // Formatting the untouched projection first, and checking the substring is present, proves
        // the failure comes from the change alone.
        ReportFormatter.Format(valid);
        Assert.Contains(from, valid);
        var changed = valid.Replace(from, to);
        Assert.Throws<IOException>(() => ReportFormatter.Format(changed));
        Assert.Throws<IOException>(() => ReportPresentation.FromProjection(changed));
    }
}
