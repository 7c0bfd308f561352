// Stand-in for the bundled GPU worker gpuverify.exe: the listing's session-bound Standard run.
//   report --device N --output DIR --confirm-idle --no-network --evidence-format standard-run-v5
//          --standard-session <session id, a UUID> --nonce-sha256 <64 lowercase hex>
// No live frames: like "standard", the result is printed on stdout when the run ends. The run takes
// its standard_v2 definition from standard-definition.json next to this executable and runs the
// same correctness and load stages as "standard". DIR then holds:
//   standard.json            standard-run-v5 / standard_v2, with the sessionBinding
//                            {version, sessionId, nonceSha256, expectedDeviceIndex = N} and screening
//   definition.json          the packaged definitionJson text (its SHA-256 is definitionSha256)
//   screening.events.jsonl   the run's event log
//   compute.wgsl, standard-numeric.wgsl, standard-render.wgsl, strong-memory.wgsl, sustained.wgsl
//                            the checks this stand-in computes on the CPU, written as WGSL
//   SHA256SUMS               exactly the eight files above
//   report-binding.json      written after SHA256SUMS and not listed in it: the run's session,
//                            worker, definition, device index, times and the selected GPU as the
//                            listing reports it (vendor, model, os, driver, memoryMb). Only written
//                            when a device was selected.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GpuVerifyStandIn;

internal static class ReportRun
{
    public const string EvidenceFormat = "standard-run-v5", Profile = "standard_v2", BindingVersion = "standard-session-binding-v1";
    public const string ResultFile = "standard.json", EventsFile = "screening.events.jsonl", DefinitionFile = "definition.json", BindingFile = "report-binding.json";

    public static readonly Flag[] Flags = [Options.Device, Options.OutputFolder, Options.ConfirmIdle, Options.NoNetwork,
        new("--evidence-format", true, true), new("--standard-session", true, true), new("--nonce-sha256", true, true)];

    public static int Execute(string[] args)
    {
        var options = Options.Parse(args, Flags);
        var device = options.Int("--device", 0, 31);
        if (options.Text("--evidence-format") != EvidenceFormat) throw new UsageException("report: '--evidence-format' must be " + EvidenceFormat + ".");
        var session = options.Text("--standard-session")!;
        // The session id is kept exactly as given (the binding compares it as text).
        if (session.Length != 36 || !Guid.TryParseExact(session, "D", out var parsed) || parsed == Guid.Empty)
            throw new UsageException("report: '--standard-session' must be a session UUID (8-4-4-4-12 hex digits).");
        var nonce = options.Text("--nonce-sha256")!;
        if (nonce.Length != 64 || nonce.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new UsageException("report: '--nonce-sha256' must be 64 lowercase hex digits.");
        var definition = StandardDefinition.Packaged(Profile);
        var folder = Evidence.CreateFolder(options.Output());
        var binding = new JsonObject
        {
            ["version"] = BindingVersion,
            ["sessionId"] = session,
            ["nonceSha256"] = nonce,
            ["expectedDeviceIndex"] = device,
        };
        var artifacts = new Dictionary<string, string>(StringComparer.Ordinal) { [DefinitionFile] = definition.Source! };
        foreach (var shader in Shaders.Files) artifacts.Add(shader.Key, shader.Value);
        return StandardRun.Write(new StandardRequest(folder, device, EvidenceFormat, definition, binding, ResultFile, EventsFile, artifacts,
            result => WriteBinding(folder, result)));
    }

    /// <summary>report-binding.json from the sealed result: nothing in it is taken from anywhere else.</summary>
    private static void WriteBinding(string folder, JsonObject result)
    {
        if (result["selectedAdapter"] is not JsonObject adapter) return;
        var binding = new JsonObject
        {
            ["schemaVersion"] = "report-binding-v1",
            ["sessionId"] = result["sessionBinding"]!["sessionId"]!.GetValue<string>(),
            ["executableSha256"] = result["executableSha256"]!.GetValue<string>(),
            ["definitionSha256"] = result["definitionSha256"]!.GetValue<string>(),
            ["deviceIndex"] = result["selectedDeviceIndex"]!.GetValue<int>(),
            ["startedAt"] = result["startedAt"]!.GetValue<string>(),
            ["completedAt"] = result["completedAt"]!.GetValue<string>(),
            ["device"] = ListingDevice(adapter),
        };
        Evidence.WriteJson(folder, BindingFile, binding);
    }

    /// <summary>
    /// The selected GPU as a listing names it: the vendor from the PCI vendor id, the adapter name
    /// as the model, the driver label (driverInfo, or driver when that says nothing), and the
    /// memory in MiB only where the adapter's memory is bound to this device.
    /// </summary>
    internal static JsonObject ListingDevice(JsonObject adapter)
    {
        using var document = JsonDocument.Parse(adapter.ToJsonString());
        var raw = document.RootElement;
        var vendor = raw.GetProperty("vendorId").GetUInt32() switch { 0x10DE => "NVIDIA", 0x1002 => "AMD", 0x8086 => "Intel", _ => "unknown" };
        var driver = Label(raw, "driverInfo");
        if (driver == "unknown") driver = Label(raw, "driver");
        long? memoryMb = null;
        if (raw.GetProperty("telemetryBinding").ValueKind == JsonValueKind.String
            && raw.GetProperty("telemetryBinding").GetString() == "unique_vendor_device_match_not_physical_attestation"
            && raw.GetProperty("totalMemoryBytes").ValueKind == JsonValueKind.Number && raw.GetProperty("totalMemoryBytes").TryGetInt64(out var bytes)
            && bytes / 1_048_576 is > 0 and <= 1_048_576)
            memoryMb = bytes / 1_048_576;
        return new JsonObject
        {
            ["vendor"] = vendor,
            ["model"] = Label(raw, "name"),
            ["os"] = "windows",
            ["driver"] = driver,
            ["memoryMb"] = memoryMb,
        };
    }

    /// <summary>The trimmed text; "unknown" for null, blank, over 160 characters, control characters or "unknown" itself.</summary>
    private static string Label(JsonElement adapter, string key)
    {
        var value = adapter.GetProperty(key);
        var text = value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : null;
        var runes = text is null ? 0 : System.Text.Encoding.UTF32.GetByteCount(text) / 4;
        return string.IsNullOrWhiteSpace(text) || runes > 160 || text!.Any(char.IsControl) || text.ToLowerInvariant() == "unknown" ? "unknown" : text;
    }
}
