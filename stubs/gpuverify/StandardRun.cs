// Stand-in for the bundled GPU worker gpuverify.exe: the local Standard diagnostic.
//   standard --device N --output DIR --confirm-idle --no-network --evidence-format standard-run-v4
// No live frames: the result is printed on stdout when the run ends (the app drains it) and kept
// as DIR/standard.json next to events.jsonl and SHA256SUMS. The run selects the device twice, once
// for the correctness phase (correctness_suite) and once for the load phase (the definition's
// cycles of idle, compute, memory, mixed_interleaved and recovery); both selections are recorded
// in deviceSelections with the adapter in its binding form (free memory null).
// Write() is shared with the listing's session-bound run (ReportRun.cs: the "report" command),
// which adds its evidence format, the packaged standard_v2 definition, a sessionBinding object,
// a screening summary, the definition and shader files, and report-binding.json outside SHA256SUMS.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GpuVerifyStandIn;

/// <summary>
/// The stand-in's Standard definition: what runs and its own deadline. Source is the packaged
/// definition text when the definition came from standard-definition.json (then the digest is the
/// SHA-256 of exactly that text); SoftwareFixture is the package's own declaration.
/// </summary>
internal sealed record StandardDefinition(string Profile, int Cycles, string[] Sequence, int DeadlineSeconds, string? Source = null, bool SoftwareFixture = false)
{
    public const string PackagedFile = "standard-definition.json";
    private static readonly string[] Stages = ["idle", "compute", "memory", "mixed_interleaved", "recovery"];

    public static StandardDefinition Local => new("standard_v1", 3, ["idle", "compute", "memory", "mixed_interleaved", "recovery"], 900);

    public JsonObject ToJson() => Source is not null ? JsonNode.Parse(Source)!.AsObject() : new()
    {
        ["profile"] = Profile,
        ["cycles"] = Cycles,
        ["sequence"] = new JsonArray([.. Sequence.Select(stage => (JsonNode)stage)]),
        ["deadlineSeconds"] = DeadlineSeconds,
        ["stageMs"] = Run.StageMs,
    };

    public string Sha256 => Hash(Source ?? ToJson().ToJsonString());

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// The definition the package ships next to this executable (standard-definition.json): a
    /// gpuverify-standard-definition-v1 wrapper for this profile whose definitionSha256 is the
    /// SHA-256 of its definitionJson text. The run takes its cycles, stage sequence and deadline
    /// from that text. A missing, oversized, malformed or mismatched file stops the run.
    /// </summary>
    public static StandardDefinition Packaged(string profile)
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location)!, PackagedFile);
        if (!File.Exists(path)) throw new IOException(PackagedFile + " is missing next to the worker.");
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length is 0 or > 64 * 1024) throw new InvalidDataException(PackagedFile + " is empty or larger than 64 KiB.");
        static InvalidDataException Invalid(string what) => new(PackagedFile + ": " + what);
        try
        {
            using var wrapper = JsonDocument.Parse(new UTF8Encoding(false, true).GetString(bytes), new JsonDocumentOptions { MaxDepth = 4 });
            var root = wrapper.RootElement;
            Unique(root);
            if (Text(root, "schemaVersion") != "gpuverify-standard-definition-v1" || Text(root, "profile") != profile)
                throw Invalid("not a gpuverify-standard-definition-v1 definition for " + profile + ".");
            if (!root.TryGetProperty("networkUsed", out var network) || network.ValueKind != JsonValueKind.False)
                throw Invalid("the worker runs without the network.");
            if (!root.TryGetProperty("softwareFixture", out var fixture) || fixture.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw Invalid("softwareFixture must be true or false.");
            var source = Text(root, "definitionJson");
            if (Text(root, "definitionSha256") != Hash(source)) throw Invalid("definitionSha256 is not the SHA-256 of definitionJson.");
            using var definition = JsonDocument.Parse(source, new JsonDocumentOptions { MaxDepth = 4 });
            var values = definition.RootElement;
            Unique(values);
            if (Text(values, "profile") != profile) throw Invalid("the embedded definition is for another profile.");
            var sequence = values.TryGetProperty("sequence", out var raw) && raw.ValueKind == JsonValueKind.Array
                ? raw.EnumerateArray().Select(stage => stage.ValueKind == JsonValueKind.String && Stages.Contains(stage.GetString()) ? stage.GetString()! : throw Invalid("unknown Standard stage.")).ToArray()
                : throw Invalid("sequence must be a list of stages.");
            if (sequence.Length is 0 or > 16) throw Invalid("sequence must hold 1 to 16 stages.");
            return new(profile, Int(values, "cycles", 1, 16), sequence, Int(values, "deadlineSeconds", 1, 86_400), source, fixture.GetBoolean());
        }
        catch (JsonException error) { throw Invalid("not valid JSON (" + error.Message + ")."); }

        static string Text(JsonElement owner, string key) =>
            owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()! : throw Invalid("'" + key + "' must be text.");
        static int Int(JsonElement owner, string key, int min, int max) =>
            owner.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number >= min && number <= max
                ? number : throw Invalid($"'{key}' must be an integer from {min} to {max}.");
    }

    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException(PackagedFile + ": repeated property " + property.Name + ".");
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) Unique(item);
    }
}

/// <summary>
/// What a Standard run writes: evidence format, profile, definition and an optional session binding.
/// Artifacts are further files (name → text) written with the result and listed in SHA256SUMS;
/// Sealed runs once SHA256SUMS is written, with the result, for files kept outside it.
/// </summary>
internal sealed record StandardRequest(string Folder, int Device, string EvidenceFormat, StandardDefinition Definition,
    JsonObject? SessionBinding = null, string ResultFile = "standard.json", string EventsFile = Evidence.Events,
    IReadOnlyDictionary<string, string>? Artifacts = null, Action<JsonObject>? Sealed = null);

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
        run.Record(result, execution, exitCode);
        result["failure"] = deviceChanged ? "The selected device changed between the correctness and load phases."
            : failure is null or DeadlineReachedException or OperationCanceledException ? null : failure.Message;
        result["terminationConfirmed"] = true;
        result["networkUsed"] = false;
        result["telemetrySamples"] = 0;
        result["checkedValues"] = run.CheckedValues;
        result["errors"] = run.Errors;
        result["checks"] = new JsonArray([.. run.Checks.Select(check => (JsonNode)check.ToJson())]);
        if (request.SessionBinding is not null) result["screening"] = Screening(request, selected);
        Evidence.WriteJson(request.Folder, request.ResultFile, result);
        if (request.Artifacts is null) Evidence.WriteSums(request.Folder);
        else
        {
            foreach (var artifact in request.Artifacts) Evidence.WriteText(request.Folder, artifact.Key, artifact.Value);
            Evidence.WriteSums(request.Folder, [request.ResultFile, run.EventsFile, .. request.Artifacts.Keys]);
        }
        request.Sealed?.Invoke(result);
        Program.WriteRaw(Evidence.Json(result));
        return exitCode;
    }

    /// <summary>
    /// What the session-bound run screened before its measurements could count: whether the
    /// definition was a software fixture (the package's declaration) or the selected adapter a
    /// software renderer. Either makes softwareFixture true.
    /// </summary>
    private static JsonObject Screening(StandardRequest request, JsonObject? selected)
    {
        var adapterSoftware = selected?["software"]?.GetValue<bool>();
        return new JsonObject
        {
            ["softwareFixture"] = request.Definition.SoftwareFixture || adapterSoftware == true,
            ["definitionSoftwareFixture"] = request.Definition.SoftwareFixture,
            ["adapterSoftware"] = adapterSoftware,
            ["eventsFile"] = request.EventsFile,
            ["networkUsed"] = false,
        };
    }
}
