// Stand-in for the bundled GPU worker gpuverify.exe: the shared run machinery. A run is a list of
// stages; each stage repeats one kind of checked work (see Workload) until its count or its time
// window is done, reports progress as live frames and events, and ends as one measured check.
// The run stops early at its deadline (execution "timed_out"), when interrupted (a console
// Ctrl+C, or the app closing stdout: "interrupted"), or on an I/O failure ("operational_failure").
// Each piece of work takes milliseconds, so deadlines and interruptions are noticed at once; a
// killed process simply ends, leaving no SHA256SUMS, so its partial evidence is never accepted.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GpuVerifyStandIn;

internal enum Work { Wait, Observe, Compute, Patterns, Frames, Mixed, Diverse, Fp32, Transfer, Transitions, Suite }

/// <summary>
/// One stage. Check is the check id it produces (null for a stage that only prepares). Unit is
/// the live progress unit: "elapsed_ms" (window of DurationMs), "patterns"/"frames" (Count items),
/// or "none". A stage with Count > 0 ends after Count pieces of work, otherwise after DurationMs.
/// </summary>
internal sealed record Stage(string Phase, string? Check, Work Work, string Unit, int DurationMs, int Count = 0)
{
    public long? Total => Unit switch { "elapsed_ms" => DurationMs, "patterns" or "frames" => Count, _ => null };
}

internal sealed class Measurement(Stage stage)
{
    public Stage Stage { get; } = stage;
    public long ComputeWords, MemoryWords, Pixels, FloatValues, Errors, ElapsedMs, Pieces;
    public bool Completed;
    public readonly List<string> Patterns = [];
    public long CheckedValues => ComputeWords + MemoryWords + Pixels + FloatValues;

    /// <summary>FAIL on any detected mismatch; PASS only for a finished stage that compared values.</summary>
    public string Status => Errors > 0 ? "FAIL" : Completed && CheckedValues > 0 ? "PASS" : "INCOMPLETE";

    public void Add(Checked work)
    {
        ComputeWords += work.ComputeWords; MemoryWords += work.MemoryWords; Pixels += work.Pixels; FloatValues += work.FloatValues; Errors += work.Errors;
        if (work.Pattern is { } pattern && !Patterns.Contains(pattern)) Patterns.Add(pattern);
    }

    public JsonObject ToJson() => new()
    {
        ["test"] = Stage.Check,
        ["phase"] = Stage.Phase,
        ["status"] = Status,
        ["completed"] = Completed,
        ["errors"] = Errors,
        ["checkedValues"] = CheckedValues,
        ["computeWords"] = ComputeWords,
        ["memoryWords"] = MemoryWords,
        ["checkedBytes"] = MemoryWords * 4,
        ["checkedPixels"] = Pixels,
        ["floatValues"] = FloatValues,
        ["patterns"] = new JsonArray([.. Patterns.Select(name => (JsonNode)name)]),
        ["pieces"] = Pieces,
        ["elapsedMs"] = ElapsedMs,
        ["requestedMs"] = Stage.Count > 0 ? null : Stage.DurationMs,
    };
}

internal sealed class DeadlineReachedException : Exception;

internal sealed class Run : IDisposable
{
    /// <summary>Length of one stage window in ms; GPUVERIFY_STANDIN_STAGE_MS (10–600000) overrides it.</summary>
    public static readonly int StageMs = int.TryParse(Environment.GetEnvironmentVariable("GPUVERIFY_STANDIN_STAGE_MS"), out var ms) && ms is >= 10 and <= 600_000 ? ms : 150;
    /// <summary>The allocated-memory stand-in is host memory, at most 8 MiB whatever was requested.</summary>
    public const long MaxBufferBytes = 8L << 20;
    public static bool InjectMismatch => Environment.GetEnvironmentVariable("GPUVERIFY_STANDIN_MISMATCH") == "1";

    public readonly Stopwatch Clock = Stopwatch.StartNew();
    public readonly DateTimeOffset StartedAt = DateTimeOffset.UtcNow;
    public readonly string Folder, EventsFile;
    public readonly uint Seed;
    public readonly List<Measurement> Checks = [];
    public long CheckedValues, Errors;
    private readonly long deadlineMs;
    private readonly CancellationTokenSource cancel = new();
    private readonly LiveFrames? live;
    private readonly EventLog events;
    private readonly Workload work;
    private long lastProgressEventMs = -100;

    public Run(string folder, long deadlineMs, long bufferBytes, string? session, string profile, string eventsFile = Evidence.Events)
    {
        Folder = folder;
        EventsFile = eventsFile;
        this.deadlineMs = deadlineMs;
        Seed = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0);
        work = new Workload(bufferBytes, Seed, InjectMismatch);
        // A console Ctrl+C ends the run as "interrupted" with its evidence. (Mono reports it only
        // on a terminal; with redirected output SIGINT ends the process like a kill.)
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
        if (session is not null) live = new LiveFrames(Console.OpenStandardOutput(), session, profile, Clock, cancel);
        events = new EventLog(Path.Combine(folder, eventsFile), Clock);
    }

    public bool Live => live is not null;

    /// <summary>Writes the fields that every run record takes from the run and how it ended.</summary>
    public void Record(JsonObject result, string execution, byte exitCode)
    {
        result["eventsFile"] = EventsFile;
        result["seed"] = Seed;
        result["startedAt"] = Evidence.Timestamp(StartedAt);
        result["completedAt"] = Evidence.Timestamp(DateTimeOffset.UtcNow);
        result["elapsedMs"] = Clock.ElapsedMilliseconds;
        result["deadlineMs"] = deadlineMs;
        result["execution"] = execution;
        result["exitCode"] = exitCode;
    }
    public long BufferBytes => work.MemoryBytes;
    public EventLog Events => events;
    public void Started() => live?.Started();

    /// <summary>Runs one stage; a stage with a check id is recorded even when it is cut short.</summary>
    public void Execute(Stage stage)
    {
        var measured = new Measurement(stage);
        var window = Stopwatch.StartNew();
        events.Write("phase", new JsonObject { ["phase"] = stage.Check ?? stage.Phase, ["mismatches"] = 0, ["checkedWords"] = 0 });
        live?.Update(stage.Phase, stage.Unit, 0, stage.Total, CheckedValues, Errors, force: true);
        try
        {
            while (!measured.Completed)
            {
                if (cancel.IsCancellationRequested) throw new OperationCanceledException();
                if (Clock.ElapsedMilliseconds > deadlineMs) throw new DeadlineReachedException();
                var piece = Piece(stage.Work, (int)measured.Pieces);
                measured.Pieces++;
                measured.Add(piece);
                CheckedValues += piece.Total; Errors += piece.Errors;
                measured.ElapsedMs = window.ElapsedMilliseconds;
                measured.Completed = stage.Count > 0 ? measured.Pieces >= stage.Count : measured.ElapsedMs >= stage.DurationMs;
                var completed = stage.Unit == "elapsed_ms" ? Math.Min(measured.ElapsedMs, stage.DurationMs) : measured.Pieces;
                live?.Update(stage.Phase, stage.Unit, completed, stage.Total, CheckedValues, Errors, force: measured.Completed);
                if (measured.Completed || Clock.ElapsedMilliseconds - lastProgressEventMs >= 100) Progress(measured);
            }
        }
        finally
        {
            measured.ElapsedMs = window.ElapsedMilliseconds;
            Progress(measured);
            events.Write("phase", new JsonObject { ["phase"] = stage.Check ?? stage.Phase, ["mismatches"] = measured.Errors, ["checkedWords"] = measured.CheckedValues });
            if (stage.Check is not null)
            {
                Checks.Add(measured);
                events.Write("result", new JsonObject { ["test"] = stage.Check, ["status"] = measured.Status, ["errors"] = measured.Errors, ["checkedValues"] = measured.CheckedValues, ["elapsedMs"] = measured.ElapsedMs });
            }
        }
    }

    private void Progress(Measurement measured)
    {
        lastProgressEventMs = Clock.ElapsedMilliseconds;
        events.Write("progress", new JsonObject
        {
            ["testId"] = measured.Stage.Check ?? measured.Stage.Phase,
            ["errors"] = Errors,
            ["workload"] = new JsonObject { ["computeWordsChecked"] = measured.ComputeWords + measured.Pixels + measured.FloatValues, ["memoryWordsChecked"] = measured.MemoryWords },
        });
    }

    private Checked Piece(Work kind, int index) => kind switch
    {
        Work.Wait => Idle(new Checked(0, 0, 0, 0, 0)),
        Work.Observe => Idle(work.Retained()),
        Work.Compute => work.Compute(),
        Work.Patterns => work.Pattern(index),
        Work.Frames => work.Frame(index),
        Work.Mixed => index % 2 == 0 ? work.Compute() : work.Pattern(index / 2),
        Work.Diverse => index % 2 == 0 ? work.Compute() : work.Fp32(),
        Work.Fp32 => work.Fp32(),
        Work.Transfer => work.Transfer(),
        Work.Transitions => index % 2 == 0 ? work.Compute() : Idle(work.Retained()),
        Work.Suite => (index % 3) switch { 0 => work.Compute(), 1 => work.Fp32(), _ => work.Frame(index / 3) },
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>An idle pause of 10 ms that ends at once when the run is interrupted.</summary>
    private Checked Idle(Checked result)
    {
        cancel.Token.WaitHandle.WaitOne(10);
        return result;
    }

    /// <summary>Maps how the stages ended to the recorded execution and the process exit code.</summary>
    public static (string Execution, byte ExitCode) Outcome(Exception? failure) => failure switch
    {
        null => ("completed", 0),
        DeadlineReachedException => ("timed_out", 3),
        OperationCanceledException => ("interrupted", 130),
        _ => ("operational_failure", 2),
    };

    public void Terminal(string execution, bool evidenceReady, byte exitCode) => live?.Terminal(execution, CheckedValues, Errors, evidenceReady, exitCode);

    public void Dispose() => events.Dispose();
}
