// Stand-in for the bundled GPU worker gpuverify.exe: gpuverify-live-v1 frames on stdout, one JSON
// object per LF-terminated UTF-8 line: "started" first (sequence 1, 0 ms, phase "starting"), then
// "update" frames in phase order, then exactly one "terminal" frame in phase "finalizing".
// Progress is sent at most every 100 ms per phase; skipped progress reports are counted in
// coalescedUpdates. There are no sensors, so every metric is null.
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace GpuVerifyStandIn;

internal sealed class LiveFrames(Stream output, string session, string profile, Stopwatch clock, CancellationTokenSource interrupt)
{
    public const string Version = "gpuverify-live-v1";
    private const int MaxLineBytes = 4096, IntervalMs = 100;
    private long sequence, coalesced, lastEmitMs = -IntervalMs;
    private string phase = "starting";
    private bool terminal, closed;

    public void Started() => Emit("started", "starting", "none", 0, null, 0, 0, null, false, false, null);

    /// <summary>A progress report; sent when the phase changes, when forced, or when 100 ms passed.</summary>
    public void Update(string phase, string unit, long completed, long? total, long checkedWords, long errors, bool force = false)
    {
        if (!force && phase == this.phase && clock.ElapsedMilliseconds - lastEmitMs < IntervalMs) { coalesced++; return; }
        Emit("update", phase, unit, completed, total, checkedWords, errors, null, false, false, null);
    }

    public void Terminal(string execution, long checkedWords, long errors, bool evidenceReady, byte exitCode)
    {
        if (terminal || closed) return;
        Emit("terminal", "finalizing", "none", 0, null, checkedWords, errors, execution, evidenceReady, true, exitCode);
    }

    private void Emit(string kind, string phase, string unit, long completed, long? total, long checkedWords, long errors,
        string? execution, bool evidenceReady, bool terminationConfirmed, byte? exitCode)
    {
        if (closed) throw new OperationCanceledException();
        var elapsed = kind == "started" ? 0 : clock.ElapsedMilliseconds;
        var frame = new
        {
            schemaVersion = Version,
            sessionId = session,
            sequence = sequence + 1,
            elapsedMs = elapsed,
            kind,
            profile,
            synthetic = false,
            phase,
            progress = new { unit, completed = unit == "none" ? 0 : completed, total = unit == "none" ? null : total },
            checkedWords,
            errorsObserved = errors,
            metrics = new { sampledUnixMs = (long?)null, coreTempC = (uint?)null, utilizationPercent = (uint?)null, boardPowerMw = (uint?)null },
            coalescedUpdates = coalesced,
            execution,
            evidenceReady,
            terminationConfirmed,
            exitCode,
        };
        var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(frame) + "\n");
        if (line.Length > MaxLineBytes) throw new InvalidOperationException("Live frame exceeds 4 KiB.");
        try
        {
            output.Write(line, 0, line.Length);
            output.Flush();
        }
        catch (IOException)
        {
            // The app stopped reading: nobody can be told about progress any more, so the run
            // ends as interrupted (its evidence is still written).
            closed = true;
            interrupt.Cancel();
            throw new OperationCanceledException();
        }
        sequence++;
        lastEmitMs = elapsed;
        this.phase = phase;
        terminal = kind == "terminal";
    }
}
