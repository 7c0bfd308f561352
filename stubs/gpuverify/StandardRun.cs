// Stand-in for the bundled GPU worker gpuverify.exe: the local Standard diagnostic.
//   standard --device N --output DIR --confirm-idle --no-network --evidence-format standard-run-v4
// No live frames: the result is printed on stdout when the run ends (the app drains it) and kept
// as DIR/standard.json next to events.jsonl and SHA256SUMS. The run selects the device twice, once
// for the correctness phase (correctness_suite) and once for the load phase (the definition's
// cycles of idle, compute, memory, mixed_interleaved and recovery); both selections are recorded
// in deviceSelections with the adapter in its binding form (free memory null).
// Write() is shared so a session-bound variant (another evidence format, profile and a
// sessionBinding object) can reuse it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GpuVerifyStandIn;

/// <summary>The stand-in's Standard definition: what runs and its own deadline.</summary>
internal sealed record StandardDefinition(string Profile, int Cycles, string[] Sequence, int DeadlineSeconds)
{
    public static StandardDefinition Local => new("standard_v1", 3, ["idle", "compute", "memory", "mixed_interleaved", "recovery"], 900);

    public JsonObject ToJson() => new()
    {
        ["profile"] = Profile,
        ["cycles"] = Cycles,
        ["sequence"] = new JsonArray([.. Sequence.Select(stage => (JsonNode)stage)]),
        ["deadlineSeconds"] = DeadlineSeconds,
        ["stageMs"] = Run.StageMs,
    };

    public string Sha256 => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ToJson().ToJsonString()))).ToLowerInvariant();
}

/// <summary>What a Standard run writes: evidence format, profile, definition and an optional session binding.</summary>
internal sealed record StandardRequest(string Folder, int Device, string EvidenceFormat, StandardDefinition Definition,
    JsonObject? SessionBinding = null, string ResultFile = "standard.json", string EventsFile = Evidence.Events);

internal static class StandardRun
{
    public static readonly Flag[] Flags = [Options.Device, Options.OutputFolder, Options.ConfirmIdle, Options.NoNetwork, new("--evidence-format", true, true)];

    public static int Execute(string[] args)
    {
        var options = Options.Parse(args, Flags);
        var device = options.Int("--device", 0, 31);
        if (options.Text("--evidence-format") != "standard-run-v4") throw new UsageException("standard: '--evidence-format' must be standard-run-v4.");
        return Write(new StandardRequest(Evidence.CreateFolder(options.Output()), device, "standard-run-v4", StandardDefinition.Local));
    }

    private static Stage Stage(int cycle, string stage) => new("load", $"cycle_{cycle}_{stage}", stage switch
    {
        "idle" or "recovery" => Work.Observe,
        "compute" => Work.Compute,
        "memory" => Work.Patterns,
        "mixed_interleaved" => Work.Mixed,
        _ => throw new ArgumentException("Unknown Standard stage " + stage),
    }, "none", stage is "idle" or "recovery" ? Run.StageMs / 2 : Run.StageMs, stage == "memory" ? Workload.PatternNames.Length : 0);

    public static int Write(StandardRequest request)
    {
        var definition = request.Definition;
        var run = new Run(request.Folder, definition.DeadlineSeconds * 1000L, Run.MaxBufferBytes, null, definition.Profile, request.EventsFile);
        var selections = new JsonArray();
        JsonObject? selected = null;
        Exception? failure = null;
        var deviceChanged = false;
        string execution; byte exitCode;
        // Each phase selects the device again; a phase whose device is gone does not run.
        bool Select(string phase)
        {
            var adapter = Program.Select(request.Device);
            if (adapter is null) return false;
            adapter["freeMemoryBytes"] = null;
            var observed = Program.AdapterJson(adapter);
            if (selected is not null && !JsonNode.DeepEquals(selected, observed)) return false;
            selected ??= (JsonObject)observed.DeepClone();
            run.Events.Write("adapter", observed.DeepClone(), line => { line["deviceIndex"] = request.Device; line["phase"] = phase; });
            selections.Add(new JsonObject
            {
                ["version"] = "standard-device-selection-v1",
                ["sequence"] = selections.Count,
                ["phase"] = phase,
                ["deviceIndex"] = request.Device,
                ["adapter"] = observed,
            });
            return true;
        }
        try
        {
            run.Events.Write("started", definition.Profile);
            run.Events.Write("parameters", definition.ToJson());
            if (!Select("correctness")) (execution, exitCode) = ("unsupported", (byte)5);
            else
            {
                try
                {
                    run.Execute(new Stage("correctness", "correctness_suite", Work.Suite, "none", Run.StageMs));
                    if (Select("load"))
                        for (var cycle = 1; cycle <= definition.Cycles; cycle++)
                            foreach (var stage in definition.Sequence) run.Execute(Stage(cycle, stage));
                    else deviceChanged = true;
                }
                catch (Exception error) when (error is DeadlineReachedException or OperationCanceledException or IOException or UnauthorizedAccessException) { failure = error; }
                (execution, exitCode) = deviceChanged ? ("incomplete", (byte)4) : Run.Outcome(failure);
            }
            run.Events.Write("finished", new JsonObject { ["execution"] = execution, ["exitCode"] = exitCode, ["errors"] = run.Errors, ["checkedValues"] = run.CheckedValues, ["elapsedMs"] = run.Clock.ElapsedMilliseconds });
        }
        finally { run.Dispose(); }

        var result = new JsonObject
        {
            ["schemaVersion"] = request.EvidenceFormat,
            ["profile"] = definition.Profile,
            ["provenance"] = "stand_in_no_hardware",
            ["workerVersion"] = Program.Version,
            ["executableSha256"] = Evidence.SelfSha256(),
            ["definitionSha256"] = definition.Sha256,
            ["definition"] = definition.ToJson(),
        };
        if (request.SessionBinding is not null) result["sessionBinding"] = request.SessionBinding.DeepClone();
        result["requestedDeviceIndex"] = request.Device;
        result["selectedDeviceIndex"] = selected is null ? null : request.Device;
        result["selectedAdapter"] = selected;
        result["deviceSelections"] = selections;
        result["parameters"] = new JsonObject { ["confirmIdle"] = true, ["stageMs"] = Run.StageMs, ["hostBufferBytes"] = run.BufferBytes };
        result["eventsFile"] = run.EventsFile;
        result["seed"] = run.Seed;
        result["startedAt"] = Evidence.Timestamp(run.StartedAt);
        result["completedAt"] = Evidence.Timestamp(DateTimeOffset.UtcNow);
        result["elapsedMs"] = run.Clock.ElapsedMilliseconds;
        result["deadlineMs"] = definition.DeadlineSeconds * 1000L;
        result["execution"] = execution;
        result["exitCode"] = exitCode;
        result["failure"] = deviceChanged ? "The selected device changed between the correctness and load phases."
            : failure is null or DeadlineReachedException or OperationCanceledException ? null : failure.Message;
        result["terminationConfirmed"] = true;
        result["networkUsed"] = false;
        result["telemetrySamples"] = 0;
        result["checkedValues"] = run.CheckedValues;
        result["errors"] = run.Errors;
        result["checks"] = new JsonArray([.. run.Checks.Select(check => (JsonNode)check.ToJson())]);
        Evidence.WriteJson(request.Folder, request.ResultFile, result);
        Evidence.WriteSums(request.Folder);
        Program.WriteRaw(Evidence.Json(result));
        return exitCode;
    }
}
