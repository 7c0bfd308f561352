// Stand-in for the bundled evidence verifier gpu-windows-evidence.exe: the windows-gui-result-v1
// projection of one evidence folder, computed from its files. Per kind it reads the worker's
// result file and the event log that file names (events.jsonl), refuses evidence recorded by
// another worker executable, for another device or profile, or whose files disagree with each
// other, and recomputes every check status from the recorded counts (FAIL on any detected error,
// PASS only for a finished stage that compared values, otherwise INCOMPLETE) instead of copying
// the worker's own conclusion.
// standard_v2 (session-bound Standard, standard-run-v5) evidence must also list exactly its eight
// files (standard.json, definition.json, screening.events.jsonl and the five WGSL files), carry a
// definition.json whose SHA-256 is the recorded definitionSha256, and keep a report-binding.json
// outside SHA256SUMS that names this run's session, worker, definition, device, times and selected
// GPU; the projection then carries the run's sessionBinding.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvidenceStandIn;

internal sealed record Request(EvidenceFolder Evidence, string Worker, int Device, string Profile);

/// <summary>One recorded check after its counts were cross-checked.</summary>
internal sealed record CheckFacts(string Test, string Status, long Errors, long CheckedValues, long ComputeWords, long MemoryWords, long Pixels, long FloatValues, JsonElement Raw)
{
    public long ElapsedMs => Read.Count(Raw, "elapsedMs");
    public long? RequestedMs => Read.CountOrNull(Raw, "requestedMs");
}

internal static class Projections
{
    private static readonly string[] Executions = ["completed", "timed_out", "interrupted", "incomplete", "unsupported", "operational_failure", "worker_failed", "stopped"];
    private static readonly string[] AdapterFields = ["name", "vendorId", "deviceId", "backend", "driver", "driverInfo", "deviceType", "software", "telemetryBinding", "totalMemoryBytes", "freeMemoryBytes"];
    private static readonly string[] PatternNames = ["zero", "ones", "address-mix", "alternating-aa", "alternating-55", "inverse-mix"];

    public static readonly string[] HarnessChecks = ["compute", "vram", "render"];
    public static readonly string[] SustainedChecks = ["idle", "calibration", "compute", "memory", "mixed", "recovery"];
    public static readonly string[] ThoroughChecks = ["preflight", "broad_memory", "targeted_memory", "diverse_compute", "graphics", "transfer", "transitions", "recovery"];
    public static readonly string[] ExposureChecks = ["compute", "memory", "graphics", "fp32"];

    public const string ReportBindingFile = "report-binding.json";
    /// <summary>The files that session-bound Standard evidence lists in SHA256SUMS, exactly.</summary>
    public static readonly string[] SessionBoundFiles = ["standard.json", "definition.json", "screening.events.jsonl", "compute.wgsl", "standard-numeric.wgsl", "standard-render.wgsl", "strong-memory.wgsl", "sustained.wgsl"];

    // ---- the kinds ----

    public static JsonObject Harness(Request request)
    {
        var (result, checks) = Load(request, "run.json", "gpuverify-test-run-v1", request.Profile, HarnessChecks);
        var adapter = Read.Field(result, "adapter");
        if (adapter.ValueKind != JsonValueKind.Null) RequireAdapter(adapter, freeMemoryNull: false);
        var execution = Execution(result);
        var errors = checks.Sum(check => check.Errors);
        var correctness = errors > 0 ? "FAIL" : execution == "completed" && checks.Length == HarnessChecks.Length && checks.All(c => c.Status == "PASS") ? "PASS" : "INCOMPLETE";
        return Projection("harness", request, execution, correctness, "Not assessed by quick/extended harness", result, checks.Select(check =>
        {
            var item = Check(check);
            switch (check.Test)
            {
                case "compute": item["checkedWords"] = check.ComputeWords; break;
                case "vram":
                    item["checkedBytes"] = check.MemoryWords * 4;
                    item["patterns"] = new JsonArray([.. Read.Array(check.Raw, "patterns").Select(Pattern)]);
                    break;
                default: item["checkedPixels"] = check.Pixels; break;
            }
            item["elapsedMs"] = check.ElapsedMs;
            return item;
        }));
    }

    public static JsonObject Sustained(Request request)
    {
        var (result, checks) = Load(request, "run.json", "gpuverify-sustained-run-v1", "sustained", SustainedChecks);
        // The sustained adapter observation is the "adapter" event: at least one, all for this device.
        var adapters = Events(request, result).Where(line => Read.Str(line, "event") == "adapter").ToArray();
        if (adapters.Length == 0) throw new RefusedException("Sustained adapter observation missing.");
        foreach (var line in adapters)
        {
            if (Read.Count(line, "deviceIndex") != request.Device) throw new RefusedException("Sustained adapter observed for another device.");
            RequireAdapter(Read.Field(line, "data"), freeMemoryNull: false);
        }
        var execution = Execution(result);
        var loadMs = checks.Where(check => check.Test is "calibration" or "compute" or "memory" or "mixed").Sum(check => check.ElapsedMs);
        var requestedLoadMs = Read.Count(Read.Field(result, "parameters"), "loadSeconds") * 1000;
        var adequacy = execution != "completed" ? "incomplete"
            : Read.Count(result, "telemetrySamples") == 0 ? "insufficient_telemetry"
            : loadMs < requestedLoadMs ? "insufficient_load" : "adequate";
        return Projection("sustained", request, execution, Correctness(checks, "no_mismatches_observed"), adequacy, result, checks.Select(check =>
        {
            var item = Measured(check);
            item["requestedMs"] = check.RequestedMs;
            // No sensors were read, so these are recorded as unavailable rather than left out.
            item["peakCoreTempC"] = null;
            item["meanPowerMw"] = null;
            return item;
        }));
    }

    public static JsonObject Thorough(Request request) => Engineering(request, "thorough", "thorough.json", "gpuverify-thorough-run-v1", ThoroughChecks);

    public static JsonObject Exposure(Request request) => Engineering(request, "exposure", "exposure.json", "gpuverify-exposure-run-v4", ExposureChecks);

    private static JsonObject Engineering(Request request, string kind, string file, string schema, string[] required)
    {
        var (result, checks) = Load(request, file, schema, request.Profile, required);
        var selected = Read.Field(result, "selectedAdapter");
        if (selected.ValueKind != JsonValueKind.Null) RequireAdapter(selected, freeMemoryNull: false);
        else if (Read.Field(result, "selectedDeviceIndex").ValueKind != JsonValueKind.Null) throw new RefusedException("Selected device without its adapter.");
        var execution = Execution(result);
        // These profiles measure exposure only; no physical stress conclusion is drawn.
        return Projection(kind, request, execution, Correctness(checks, "no_mismatches_observed"), execution == "completed" ? "not_established" : "incomplete", result, checks.Select(Measured));
    }

    /// <summary>standard_v1 reads a standard-run-v4 run; standard_v2 a standard-run-v5 run with its session binding.</summary>
    public static JsonObject Standard(Request request)
    {
        var sessionBound = request.Profile == "standard_v2";
        string[] required = [.. Enumerable.Range(1, 3).SelectMany(cycle => new[] { "idle", "compute", "memory", "mixed_interleaved", "recovery" }.Select(stage => $"cycle_{cycle}_{stage}")), "correctness_suite"];
        var (result, checks) = Load(request, "standard.json", sessionBound ? "standard-run-v5" : "standard-run-v4", request.Profile, required);
        JsonObject? binding = null;
        if (sessionBound)
        {
            var raw = Read.Field(result, "sessionBinding");
            var names = raw.ValueKind == JsonValueKind.Object ? raw.EnumerateObject().Select(p => p.Name).ToArray() : [];
            if (names.Length != 4 || Read.Str(raw, "version") != "standard-session-binding-v1" || Read.Str(raw, "sessionId").Length == 0
                || Read.Str(raw, "nonceSha256").Length != 64 || Read.Count(raw, "expectedDeviceIndex") != request.Device)
                throw new RefusedException("Invalid Standard session binding.");
            if (!Guid.TryParseExact(Read.Str(raw, "sessionId"), "D", out _) || !Read.Str(raw, "nonceSha256").All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
                throw new RefusedException("Invalid Standard session binding.");
            binding = JsonNode.Parse(raw.GetRawText())!.AsObject();
            SessionBoundEvidence(request, result, raw);
        }
        var definitionSha256 = Read.Str(result, "definitionSha256");
        if (definitionSha256.Length != 64 || !definitionSha256.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'))) throw new RefusedException("Invalid Standard definition digest.");
        // Device selections: in order, one per phase, each for the requested device and the selected adapter.
        var selections = Read.Array(result, "deviceSelections");
        var selected = Read.Field(result, "selectedAdapter");
        if (selections.Length > 2) throw new RefusedException("Too many Standard device selections.");
        if (selections.Length == 0 && (selected.ValueKind != JsonValueKind.Null || Read.Field(result, "selectedDeviceIndex").ValueKind != JsonValueKind.Null))
            throw new RefusedException("Standard adapter selected without a device selection.");
        if (selections.Length > 0)
        {
            RequireAdapter(selected, freeMemoryNull: true);
            for (var index = 0; index < selections.Length; index++)
            {
                var selection = selections[index];
                if (selection.EnumerateObject().Count() != 5 || Read.Str(selection, "version") != "standard-device-selection-v1" || Read.Count(selection, "sequence") != index
                    || Read.Str(selection, "phase") != (index == 0 ? "correctness" : "load") || Read.Count(selection, "deviceIndex") != request.Device
                    || !JsonElement.DeepEquals(Read.Field(selection, "adapter"), selected))
                    throw new RefusedException("Standard device selection changed.");
            }
        }
        var recorded = Execution(result);
        if (recorded == "completed" && selections.Length != 2) throw new RefusedException("Completed Standard run without both device selections.");
        // The Standard presentation knows four executions; any other stop is an incomplete run.
        var execution = recorded is "completed" or "incomplete" or "interrupted" or "unsupported" ? recorded : "incomplete";
        var adequacy = execution != "completed" ? "incomplete" : Read.Count(result, "telemetrySamples") == 0 ? "insufficient_telemetry" : "not_assessed";
        var projection = Projection("standard", request, execution, Correctness(checks, "no_mismatch_observed"), adequacy, result, checks.Select(check =>
        {
            var item = Check(check);
            item["checkedValues"] = check.CheckedValues;
            item["elapsedMs"] = check.ElapsedMs;
            return item;
        }));
        projection["assurance"] = "Self-Tested / unverified; unsigned";
        projection["limitations"] = new JsonArray("UNVERIFIED_CLIENT_MEASUREMENTS", "NOT_PHYSICAL_ATTESTATION", "NO_HEALTH_OR_WARRANTY_CONCLUSION", "PHYSICAL_STRESS_NOT_ESTABLISHED");
        if (binding is not null) projection["sessionBinding"] = binding;
        return projection;
    }

    /// <summary>
    /// The session-bound Standard files beyond standard.json: exactly the eight listed files, the
    /// definition the run recorded, its screening, and report-binding.json (outside SHA256SUMS, so
    /// every field of it is checked against the listed result). report-binding.json is required
    /// once a device was selected and refused when none was.
    /// </summary>
    private static void SessionBoundEvidence(Request request, JsonElement result, JsonElement session)
    {
        var listed = request.Evidence.Listed;
        if (listed.Count != SessionBoundFiles.Length || SessionBoundFiles.Any(name => !listed.Contains(name)))
            throw new RefusedException("Session-bound Standard evidence must list exactly: " + string.Join(", ", SessionBoundFiles));
        if (Read.Str(result, "eventsFile") != "screening.events.jsonl") throw new RefusedException("Session-bound Standard events must be screening.events.jsonl.");
        var definitionSha256 = Read.Str(result, "definitionSha256");
        if (request.Evidence.Digest("definition.json") != definitionSha256) throw new RefusedException("definition.json is not the definition the run recorded.");
        if (Read.Str(request.Evidence.Json("definition.json"), "profile") != request.Profile) throw new RefusedException("definition.json is for another profile.");
        Read.Bool(Read.Field(result, "screening"), "softwareFixture");

        var selected = Read.Field(result, "selectedAdapter");
        if (request.Evidence.Outside(ReportBindingFile, 64 * 1024) is not { } binding)
        {
            if (selected.ValueKind != JsonValueKind.Null) throw new RefusedException("report-binding.json missing for a run that selected a device.");
            return;
        }
        if (selected.ValueKind == JsonValueKind.Null) throw new RefusedException("report-binding.json names a device the run did not select.");
        Exactly(binding, "report-binding.json", "schemaVersion", "sessionId", "executableSha256", "definitionSha256", "deviceIndex", "startedAt", "completedAt", "device");
        if (Read.Str(binding, "schemaVersion") != "report-binding-v1" || Read.Str(binding, "sessionId") != Read.Str(session, "sessionId")
            || Read.Str(binding, "executableSha256") != Read.Str(result, "executableSha256") || Read.Str(binding, "definitionSha256") != definitionSha256
            || Read.Count(binding, "deviceIndex") != request.Device)
            throw new RefusedException("report-binding.json names another session, worker, definition or device.");
        var started = Read.Str(binding, "startedAt");
        var completed = Read.Str(binding, "completedAt");
        if (started != Read.Str(result, "startedAt") || completed != Read.Str(result, "completedAt")
            || !DateTimeOffset.TryParse(started, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var from)
            || !DateTimeOffset.TryParse(completed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var to) || to < from)
            throw new RefusedException("report-binding.json times are not this run's.");
        var device = Read.Field(binding, "device");
        Exactly(device, "report-binding.json device", "vendor", "model", "os", "driver", "memoryMb");
        var expected = ListingDevice(selected);
        if (Read.Str(device, "vendor") != expected.Vendor || Read.Str(device, "model") != expected.Model || Read.Str(device, "os") != "windows"
            || Read.Str(device, "driver") != expected.Driver || Read.CountOrNull(device, "memoryMb") != expected.MemoryMb)
            throw new RefusedException("report-binding.json describes another GPU than the selected adapter.");
    }

    /// <summary>The selected adapter as the listing names it (vendor, model, driver label, memory in MiB).</summary>
    private static (string Vendor, string Model, string Driver, long? MemoryMb) ListingDevice(JsonElement adapter)
    {
        static string Label(JsonElement adapter, string key)
        {
            var value = Read.Field(adapter, key);
            var text = value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : null;
            return string.IsNullOrWhiteSpace(text) || System.Text.Encoding.UTF32.GetByteCount(text) / 4 > 160 || text!.Any(char.IsControl)
                || text.ToLowerInvariant() == "unknown" ? "unknown" : text;
        }
        var vendor = Read.Count(adapter, "vendorId") switch { 0x10DE => "NVIDIA", 0x1002 => "AMD", 0x8086 => "Intel", _ => "unknown" };
        var driver = Label(adapter, "driverInfo");
        if (driver == "unknown") driver = Label(adapter, "driver");
        long? memoryMb = Read.Field(adapter, "telemetryBinding") is { ValueKind: JsonValueKind.String } binding && binding.GetString() == "unique_vendor_device_match_not_physical_attestation"
            && Read.Field(adapter, "totalMemoryBytes") is { ValueKind: JsonValueKind.Number } total && total.TryGetInt64(out var bytes) && bytes / 1_048_576 is > 0 and <= 1_048_576
            ? bytes / 1_048_576 : null;
        return (vendor, Label(adapter, "name"), driver, memoryMb);
    }

    private static void Exactly(JsonElement value, string what, params string[] names)
    {
        var present = value.ValueKind == JsonValueKind.Object ? value.EnumerateObject().Select(p => p.Name).ToArray() : [];
        if (present.Length != names.Length || names.Any(name => !present.Contains(name))) throw new RefusedException(what + " must hold exactly: " + string.Join(", ", names));
    }

    // ---- shared checks ----

    /// <summary>
    /// Reads the result file and its checks, and refuses evidence of another kind, profile, worker
    /// or device, or whose checks, totals and events disagree.
    /// </summary>
    private static (JsonElement Result, CheckFacts[] Checks) Load(Request request, string file, string schema, string profile, string[] required)
    {
        var result = request.Evidence.Json(file);
        if (Read.Str(result, "schemaVersion") != schema || Read.Str(result, "profile") != profile) throw new RefusedException($"{file} is not {schema} evidence for {profile}.");
        if (Read.Str(result, "executableSha256") != request.Worker) throw new RefusedException("Evidence was recorded by another worker executable.");
        if (Read.Count(result, "requestedDeviceIndex") != request.Device) throw new RefusedException("Evidence was recorded for another device.");
        if (Read.CountOrNull(result, "selectedDeviceIndex") is { } selected && selected != request.Device) throw new RefusedException("Evidence selected another device.");
        if (Read.Bool(result, "networkUsed")) throw new RefusedException("The run used the network.");

        var checks = Read.Array(result, "checks").Select(raw =>
        {
            var test = Read.Str(raw, "test");
            long compute = Read.Count(raw, "computeWords"), memory = Read.Count(raw, "memoryWords"), pixels = Read.Count(raw, "checkedPixels"), floats = Read.Count(raw, "floatValues");
            var total = Read.Count(raw, "checkedValues");
            var errors = Read.Count(raw, "errors");
            if (total != compute + memory + pixels + floats || Read.Count(raw, "checkedBytes") != memory * 4 || errors > total)
                throw new RefusedException("Inconsistent counts for check " + test);
            var status = errors > 0 ? "FAIL" : Read.Bool(raw, "completed") && total > 0 ? "PASS" : "INCOMPLETE";
            if (Read.Str(raw, "status") != status) throw new RefusedException($"Recorded status of {test} does not follow from its counts.");
            return new CheckFacts(test, status, errors, total, compute, memory, pixels, floats, raw);
        }).ToArray();
        if (checks.Any(check => !required.Contains(check.Test)) || checks.Select(check => check.Test).Distinct().Count() != checks.Length)
            throw new RefusedException("Unknown or repeated check.");
        if (checks.Sum(check => check.Errors) != Read.Count(result, "errors") || checks.Sum(check => check.CheckedValues) > Read.Count(result, "checkedValues"))
            throw new RefusedException("Run totals disagree with the checks.");
        var execution = Execution(result);
        if (execution == "completed" && (checks.Length != required.Length || !Read.Bool(result, "terminationConfirmed")))
            throw new RefusedException("A completed run must hold every check and confirm termination.");

        // The event log must tell the same story: started with this profile, one result event per
        // check with the same errors, and a final "finished" event with the same execution.
        var events = Events(request, result);
        if (Read.Str(events[0], "event") != "started" || Read.Field(events[0], "data").ValueKind != JsonValueKind.String || Read.Str(events[0], "data") != profile)
            throw new RefusedException("The event log does not start this profile.");
        var results = events.Where(line => Read.Str(line, "event") == "result").Select(line => Read.Field(line, "data")).ToArray();
        if (results.Length != checks.Length || results.Zip(checks, (logged, check) => Read.Str(logged, "test") == check.Test && Read.Count(logged, "errors") == check.Errors).Contains(false))
            throw new RefusedException("The event log results disagree with the result file.");
        var finished = events[^1];
        if (Read.Str(finished, "event") != "finished" || events.Count(line => Read.Str(line, "event") == "finished") != 1
            || Read.Str(Read.Field(finished, "data"), "execution") != execution || Read.Count(Read.Field(finished, "data"), "errors") != Read.Count(result, "errors"))
            throw new RefusedException("The event log does not end with this run's outcome.");
        return (result, checks);
    }

    /// <summary>The run's event log, the listed .jsonl file its result file names (events.jsonl for these runs).</summary>
    private static IReadOnlyList<JsonElement> Events(Request request, JsonElement result)
    {
        var name = Read.Str(result, "eventsFile");
        if (!name.EndsWith(".jsonl", StringComparison.Ordinal)) throw new RefusedException("The event log must be a .jsonl file.");
        var events = request.Evidence.JsonLines(name);
        for (var index = 0; index < events.Count; index++)
            if (Read.Count(events[index], "sequence") != index + 1) throw new RefusedException("The event log sequence is broken.");
        return events;
    }

    private static string Execution(JsonElement result) =>
        Read.Str(result, "execution") is var execution && Executions.Contains(execution) ? execution : throw new RefusedException("Unknown execution " + execution);

    private static string Correctness(CheckFacts[] checks, string clean) =>
        checks.Any(check => check.Errors > 0) ? "mismatch_observed" : checks.Sum(check => check.CheckedValues) == 0 ? "not_measured" : clean;

    private static void RequireAdapter(JsonElement adapter, bool freeMemoryNull)
    {
        var names = adapter.ValueKind == JsonValueKind.Object ? adapter.EnumerateObject().Select(p => p.Name).ToArray() : [];
        if (names.Length != AdapterFields.Length || AdapterFields.Any(field => !names.Contains(field))) throw new RefusedException("Adapter record does not have the adapter fields.");
        Read.Str(adapter, "name"); Read.Count(adapter, "vendorId"); Read.Count(adapter, "deviceId"); Read.Str(adapter, "backend"); Read.Bool(adapter, "software");
        if (freeMemoryNull && Read.Field(adapter, "freeMemoryBytes").ValueKind != JsonValueKind.Null) throw new RefusedException("Standard adapter must not record free memory.");
    }

    private static JsonNode Pattern(JsonElement name) =>
        name.ValueKind == JsonValueKind.String && PatternNames.Contains(name.GetString()) ? name.GetString()! : throw new RefusedException("Unknown memory pattern.");

    private static JsonObject Check(CheckFacts check) => new() { ["test"] = check.Test, ["status"] = check.Status, ["errors"] = check.Errors };

    /// <summary>Checked values, plus bytes and pixels where the stage compared any.</summary>
    private static JsonObject Measured(CheckFacts check)
    {
        var item = Check(check);
        item["checkedValues"] = check.CheckedValues;
        if (check.MemoryWords > 0) item["checkedBytes"] = check.MemoryWords * 4;
        if (check.Pixels > 0) item["checkedPixels"] = check.Pixels;
        item["elapsedMs"] = check.ElapsedMs;
        return item;
    }

    private static JsonObject Projection(string kind, Request request, string execution, string correctness, string adequacy, JsonElement result, IEnumerable<JsonObject> checks) => new()
    {
        ["schemaVersion"] = "windows-gui-result-v1",
        ["kind"] = kind,
        ["profileVersion"] = request.Profile,
        ["deviceIndex"] = request.Device,
        ["badgeEligible"] = false,
        ["execution"] = execution,
        ["correctness"] = correctness,
        ["adequacy"] = adequacy,
        ["terminationConfirmed"] = Read.Bool(result, "terminationConfirmed"),
        ["checks"] = new JsonArray([.. checks]),
    };
}
