// Stand-in for the bundled GPU worker gpuverify.exe: the run commands with live frames
// (test, sustained, thorough, exposure). Each is a table entry: its flags, its profile, its stages,
// its own deadline, and the result file it writes next to events.jsonl and SHA256SUMS:
//   test       run.json      ("adapter": the selected adapter or null)
//   sustained  run.json      (no adapter: the adapter observation is the "adapter" event in events.jsonl)
//   thorough   thorough.json ("selectedDeviceIndex", "selectedAdapter")
//   exposure   exposure.json ("selectedDeviceIndex", "selectedAdapter")
// With --events-jsonl --session-id ID the run streams gpuverify-live-v1 frames on stdout;
// without them it prints the result file on stdout when it ends.
using System.Text;
using System.Text.Json.Nodes;

namespace GpuVerifyStandIn;

internal sealed record RunSetup(string Profile, Stage[] Stages, int DeadlineSeconds, long RequestedMemoryBytes, JsonObject Parameters);

internal sealed record LiveRunKind(string Command, string ResultFile, string ResultSchema, string? AdapterKey, Flag[] ExtraFlags, Func<Options, RunSetup> Setup)
{
    public Flag[] Flags => [Options.Device, Options.OutputFolder, Options.ConfirmIdle, Options.NoNetwork, Options.EventsJsonl, Options.SessionId, .. ExtraFlags];
}

internal static class LiveRuns
{
    private static int S => Run.StageMs;

    public static readonly LiveRunKind Test = new("test", "run.json", "gpuverify-test-run-v1", "adapter",
        [new("--profile", true, true), new("--memory-mib", true, true), new("--timeout", true, true)],
        options =>
        {
            var profile = options.Text("--profile");
            if (profile is not ("consumer_quick" or "consumer_extended")) throw new UsageException("test: '--profile' must be consumer_quick or consumer_extended.");
            // The extended profile runs a longer compute window and twice the patterns and frames.
            var scale = profile == "consumer_extended" ? 2 : 1;
            var memoryMib = options.Int("--memory-mib", 1, 65536);
            var timeout = options.Int("--timeout", 1, 86400);
            return new(profile, [
                new("preflight", null, Work.Wait, "none", S / 3),
                new("compute", "compute", Work.Compute, "elapsed_ms", S * scale),
                new("vram", "vram", Work.Patterns, "patterns", 0, Workload.PatternNames.Length * scale),
                new("render", "render", Work.Frames, "frames", 0, 8 * scale),
            ], timeout, (long)memoryMib << 20, new JsonObject { ["memoryMib"] = memoryMib, ["timeoutSeconds"] = timeout });
        });

    public static readonly LiveRunKind Sustained = new("sustained", "run.json", "gpuverify-sustained-run-v1", null,
        [new("--memory-mib", true, true), new("--load-seconds", true, true), new("--timeout", true, true)],
        options =>
        {
            var memoryMib = options.Int("--memory-mib", 1, 65536);
            var loadSeconds = options.Int("--load-seconds", 1, 86400);
            var timeout = options.Int("--timeout", 1, 86400);
            if (loadSeconds > timeout) throw new UsageException("sustained: '--load-seconds' cannot exceed '--timeout'.");
            // The requested load is recorded; the stand-in's load windows are one stage each, so
            // the observed load is far shorter and the verifier reports it as not adequate.
            return new("sustained", [
                new("preflight", null, Work.Wait, "none", S / 3),
                new("idle", "idle", Work.Observe, "elapsed_ms", S),
                new("calibration", "calibration", Work.Compute, "elapsed_ms", S),
                new("compute", "compute", Work.Compute, "elapsed_ms", S),
                new("memory", "memory", Work.Patterns, "elapsed_ms", S),
                new("mixed", "mixed", Work.Mixed, "elapsed_ms", S),
                new("recovery", "recovery", Work.Observe, "elapsed_ms", S),
            ], timeout, (long)memoryMib << 20, new JsonObject { ["memoryMib"] = memoryMib, ["loadSeconds"] = loadSeconds, ["timeoutSeconds"] = timeout });
        });

    /// <summary>Engineering profiles report no progress units (always "none"); 1800 s own limit.</summary>
    public static readonly LiveRunKind Thorough = new("thorough", "thorough.json", "gpuverify-thorough-run-v1", "selectedAdapter", [],
        _ => new("thorough_v1", [
            new("preflight", "preflight", Work.Observe, "none", S / 2),
            new("broad_memory", "broad_memory", Work.Patterns, "none", 0, Workload.PatternNames.Length),
            new("targeted_memory", "targeted_memory", Work.Patterns, "none", 0, 3),
            new("diverse_compute", "diverse_compute", Work.Diverse, "none", S),
            new("graphics", "graphics", Work.Frames, "none", 0, 8),
            new("transfer", "transfer", Work.Transfer, "none", S / 2),
            new("transitions", "transitions", Work.Transitions, "none", S),
            new("recovery", "recovery", Work.Observe, "none", S / 2),
        ], 1800, Run.MaxBufferBytes, new JsonObject()));

    /// <summary>Exposure v4: four measured stages, 300 s own limit.</summary>
    public static readonly LiveRunKind Exposure = new("exposure", "exposure.json", "gpuverify-exposure-run-v4", "selectedAdapter", [],
        _ => new("thorough_exposure_v4", [
            new("preflight", null, Work.Wait, "none", S / 3),
            new("compute", "compute", Work.Compute, "none", S),
            new("memory", "memory", Work.Patterns, "none", 0, Workload.PatternNames.Length),
            new("graphics", "graphics", Work.Frames, "none", 0, 8),
            new("fp32", "fp32", Work.Fp32, "none", S),
        ], 300, Run.MaxBufferBytes, new JsonObject()));

    public static int Execute(LiveRunKind kind, string[] args)
    {
        var options = Options.Parse(args, kind.Flags);
        var device = options.Int("--device", 0, 31);
        var session = options.LiveSession();
        var setup = kind.Setup(options);
        var folder = Evidence.CreateFolder(options.Output());
        var bufferBytes = Math.Min(setup.RequestedMemoryBytes, Run.MaxBufferBytes);
        var run = new Run(folder, setup.DeadlineSeconds * 1000L, bufferBytes, session, setup.Profile);
        var adapter = Program.Select(device);
        Exception? failure = null;
        string execution; byte exitCode;
        run.Started();
        run.Events.Write("started", setup.Profile);
        try
        {
            if (adapter is not null) run.Events.Write("adapter", Program.AdapterJson(adapter), line => line["deviceIndex"] = device);
            run.Events.Write("parameters", setup.Parameters.DeepClone());
            if (adapter is null) (execution, exitCode) = ("unsupported", (byte)5);
            else
            {
                try { foreach (var stage in setup.Stages) run.Execute(stage); }
                catch (Exception error) when (error is DeadlineReachedException or OperationCanceledException or IOException or UnauthorizedAccessException) { failure = error; }
                (execution, exitCode) = Run.Outcome(failure);
            }
            run.Events.Write("finished", new JsonObject { ["execution"] = execution, ["exitCode"] = exitCode, ["errors"] = run.Errors, ["checkedValues"] = run.CheckedValues, ["elapsedMs"] = run.Clock.ElapsedMilliseconds });
        }
        finally { run.Dispose(); } // closes events.jsonl before it is hashed

        var result = new JsonObject
        {
            ["schemaVersion"] = kind.ResultSchema,
            ["command"] = kind.Command,
            ["profile"] = setup.Profile,
            ["provenance"] = "stand_in_no_hardware",
            ["workerVersion"] = Program.Version,
            ["executableSha256"] = Evidence.SelfSha256(),
            ["liveSessionId"] = session,
            ["requestedDeviceIndex"] = device,
            ["selectedDeviceIndex"] = adapter is null ? null : device,
        };
        if (kind.AdapterKey is not null) result[kind.AdapterKey] = adapter is null ? null : Program.AdapterJson(adapter);
        var parameters = (JsonObject)setup.Parameters.DeepClone();
        parameters["confirmIdle"] = true;
        parameters["stageMs"] = Run.StageMs;
        parameters["hostBufferBytes"] = run.BufferBytes;
        result["parameters"] = parameters;
        run.Record(result, execution, exitCode);
        result["failure"] = failure is null or DeadlineReachedException or OperationCanceledException ? null : failure.Message;
        // Every piece of work ran synchronously in this process, so none is left running.
        result["terminationConfirmed"] = true;
        result["networkUsed"] = false;
        result["telemetrySamples"] = 0;
        result["checkedValues"] = run.CheckedValues;
        result["errors"] = run.Errors;
        result["checks"] = new JsonArray([.. run.Checks.Select(check => (JsonNode)check.ToJson())]);
        Evidence.WriteJson(folder, kind.ResultFile, result);
        Evidence.WriteSums(folder);
        if (run.Live) run.Terminal(execution, evidenceReady: true, exitCode);
        else Program.WriteRaw(Evidence.Json(result));
        return exitCode;
    }
}
