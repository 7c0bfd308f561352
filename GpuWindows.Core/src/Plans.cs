/*
 * Describes the GPU adapters found by discovery and turns a chosen test plan into the steps a
 * worker process runs. Inventory.Parse accepts a discovery document only if it meets a fixed
 * schema and size limits. Recheck then compares a later discovery against it using each adapter's
 * Binding. Plans.Build makes an ordered Step array from a plan, device index and session folder,
 * and WorkerArguments gives each step's command line. CanContinue and ValidateEngineeringBinding
 * check a step's JSON result before the caller moves on.
 */
using System.Globalization;
using System.Text.Json;
namespace GpuWindows;

public sealed record Adapter(
    string Name, uint VendorId, uint DeviceId, string Backend, string Driver, string DriverInfo, string DeviceType,
    bool Software, string TelemetryBinding, ulong? TotalMemoryBytes, ulong? FreeMemoryBytes)
{
    /// <summary>
    /// Identity string for the adapter: the whole record serialized with FreeMemoryBytes cleared,
    /// so a change in free memory alone does not make Recheck report a different GPU.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Binding =>
        System.Text.Json.JsonSerializer.Serialize(this with { FreeMemoryBytes = null }, Contract.Json);
    /// <summary>
    /// Returns the first failing condition in the order written, or an empty string when the
    /// adapter can be tested. A software renderer is reported first, even if it would also fail the
    /// vendor or backend checks.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Blocker => Software ? "Software renderer; physical testing unavailable." :
        (VendorId is not (0x10DE or 0x1002) ? "This experimental flow requires NVIDIA or AMD." :
         Backend != "Vulkan" ? "Vulkan is required." :
         TelemetryBinding != "unique_vendor_device_match_not_physical_attestation" ? "Mandatory sensor/device binding unavailable or ambiguous." :
         FreeMemoryBytes is null ? "Free memory is unavailable." :
         string.IsNullOrWhiteSpace(Driver) ? "Driver information unavailable." : "");
    /// <summary>
    /// Divides by 2^30 to show GiB. For example, 8589934592 bytes prints as "8.0 GiB".
    /// </summary>
    public override string ToString() => $"{Name} — {(TotalMemoryBytes is { } total ? $"{total / 1073741824.0:F1} GiB" : "memory unavailable")} — driver {Driver}";
}
public sealed record Inventory(string SchemaVersion, string Provenance, Adapter[] Devices, bool NetworkUsed)
{
    public static Inventory Parse(string json)
    {
        // A JSON literal null becomes an IOException instead of a null inventory.
        var inventory = JsonSerializer.Deserialize<Inventory>(json, Contract.Json) ?? throw new IOException("Empty discovery.");
        // The 32-device limit matches the 0–31 range that Build accepts. A document that reports
        // network use is rejected outright.
        if (inventory.SchemaVersion != "gpu-adapters-v1" || inventory.NetworkUsed || inventory.Devices is null || inventory.Devices.Length > 32
            || inventory.Devices.Any(d => d.Name is null || d.Name.Length > 1024 || d.Driver is null || d.Driver.Length > 1024 || d.Backend is null))
            throw new IOException("Unsupported discovery contract.");
        return inventory;
    }
    public void Recheck(int index, Inventory latest)
    {
        // Devices must keep the same count, order and bindings. Reordering the same GPUs also
        // fails, because the selected index would then point at a different adapter.
        if (index < 0 || index >= Devices.Length || Devices.Length != latest.Devices.Length || !Devices.Select(d => d.Binding).SequenceEqual(latest.Devices.Select(d => d.Binding)))
            throw new IOException("GPU inventory changed. Discover again and explicitly select a GPU.");
    }
}
public sealed record Step(string Name, string[] Arguments, int DeadlineSeconds,
    WorkerOutputMode OutputMode = WorkerOutputMode.LiveV1, string? ReportProfileVersion = null)
{
    /// <summary>
    /// A ReportProfileVersion is accepted only with the "report" command. For report, null and
    /// "standard_v1" both give "standard_v1", and any other value throws. For "test", the profile
    /// is the argument that follows --profile.
    /// </summary>
    public string Profile => ReportProfileVersion is not null && Arguments[0] != "report"
        ? throw new IOException("Only an explicitly paired report may select its report profile.") : Arguments[0] switch
    {
        "report" when ReportProfileVersion is null or "standard_v1" => "standard_v1",
        "report" when ReportProfileVersion == "standard_v2" => "standard_v2",
        "report" => throw new IOException("Unknown report profile."),
        "standard" => "standard_v1", "thorough" => "thorough_v1", "exposure" => "thorough_exposure_v4", "sustained" => "sustained",
        "test" => Arguments[Array.IndexOf(Arguments, "--profile") + 1],
        _ => throw new IOException("Unknown launch command.")
    };
    /// <summary>
    /// Reads the argument that follows --output, which Build always places in each step.
    /// </summary>
    public string Output => Arguments[Array.IndexOf(Arguments, "--output") + 1];
}
public static class Plans
{
    public static string Label(TestPlan plan) => plan switch
    {
        TestPlan.Standard => "Standard local diagnostic", TestPlan.Quick => "Quick check", TestPlan.Full => "Full bundle",
        TestPlan.Thorough => "Thorough engineering", TestPlan.Exposure => "Exposure v4 engineering", TestPlan.Comprehensive => "Comprehensive engineering suite",
        _ => throw new ArgumentOutOfRangeException(nameof(plan))
    };
    /// <summary>
    /// Standard needs 256 MiB (268435456 bytes). Every other plan needs 2 GiB (2147483648 bytes).
    /// </summary>
    public static ulong RequiredFreeMemoryBytes(TestPlan plan) => plan switch
    { TestPlan.Standard => 256UL * 1024 * 1024, TestPlan.Quick or TestPlan.Full or TestPlan.Thorough or TestPlan.Exposure or TestPlan.Comprehensive => 2048UL * 1024 * 1024, _ => throw new ArgumentOutOfRangeException(nameof(plan)) };
    /// <summary>
    /// All conditions must hold: exit code 0, completed execution, confirmed termination, one of
    /// three accepted correctness strings, and a non-empty checks array in which every status is
    /// PASS. A missing property makes GetProperty throw instead of returning false.
    /// </summary>
    public static bool CanContinue(int exitCode, JsonElement projection) =>
        exitCode == 0 && projection.GetProperty("execution").GetString() == "completed" &&
        projection.GetProperty("terminationConfirmed").GetBoolean() &&
        projection.GetProperty("correctness").GetString() is "PASS" or "no_mismatches_observed" or "no_mismatch_observed" && projection.GetProperty("checks").GetArrayLength() > 0 &&
        projection.GetProperty("checks").EnumerateArray().All(check => check.GetProperty("status").GetString() == "PASS");
    public static void ValidateEngineeringBinding(JsonElement original, int device, string adapterBinding)
    {
        // The stored result must name the same device index and an adapter whose Binding matches
        // the current one.
        var adapter = JsonSerializer.Deserialize<Adapter>(original.GetProperty("selectedAdapter").GetRawText(), Contract.Json);
        if (original.GetProperty("selectedDeviceIndex").GetInt32() != device || adapter?.Binding != adapterBinding) throw new IOException("Engineering selected adapter binding changed.");
    }
    /// <summary>
    /// FinalJson steps get a copy of their own arguments. All others go through LiveArguments,
    /// which checks them.
    /// </summary>
    public static string[] WorkerArguments(Step step, string session) => step.OutputMode == WorkerOutputMode.FinalJson
        ? step.Arguments.ToArray() : LiveArguments(step, session);
    public static string[] LiveArguments(Step step, string session)
    {
        if (step.OutputMode != WorkerOutputMode.LiveV1)
            throw new ArgumentException("This command does not implement live IPC.");
        // The session must be exactly 32 lowercase hex characters. Uppercase letters are rejected.
        if (session.Length != 32 || session.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new ArgumentException("Invalid live session identity.");
        // Appends the event-stream flags after the step's own arguments.
        return [.. step.Arguments, "--events-jsonl", "--session-id", session];
    }
    public static Step[] Build(TestPlan plan, int device, string session)
    {
        if (!Enum.IsDefined(plan)) throw new ArgumentOutOfRangeException(nameof(plan));
        if (device is < 0 or > 31)
            throw new ArgumentOutOfRangeException(nameof(device));
        // The device index is formatted with the invariant culture so the argument is always plain
        // digits.
        Contract.SafePath(session); var index = device.ToString(CultureInfo.InvariantCulture);
        // Builds a step with the shared engineering argument layout. Its output goes to a
        // subfolder of the session named after the command.
        Step Engineering(string command, string label, int deadline) => new(label,
            [command, "--device", index, "--output", Path.Combine(session, command), "--confirm-idle", "--no-network"], deadline);
        // Standard is a single FinalJson step, so it runs without live session arguments.
        if (plan == TestPlan.Standard) return [new("Standard local diagnostic — three checked cycles",
            ["standard", "--device", index, "--output", Path.Combine(session, "standard"), "--confirm-idle", "--no-network", "--evidence-format", "standard-run-v4"],
            920, WorkerOutputMode.FinalJson)];
        // Each deadline leaves 20 seconds over the profile length: 1820 against 1800 seconds for
        // thorough, and 320 against the 300-second hard deadline for exposure.
        var thorough = Engineering("thorough", "Thorough engineering — bounded 30-minute profile", 1820);
        var exposure = Engineering("exposure", "Exposure v4 — four 60-second stages, 300-second hard deadline", 320);
        if (plan == TestPlan.Thorough) return [thorough];
        if (plan == TestPlan.Exposure) return [exposure];
        // Comprehensive runs thorough, then sustained, then exposure. The sustained step's
        // 680-second deadline is 20 seconds above its 660-second --timeout.
        if (plan == TestPlan.Comprehensive) return [thorough, new("Checked sustained workload and recovery",
            ["sustained", "--device", index, "--memory-mib", "512", "--load-seconds", "420", "--timeout", "660", "--output", Path.Combine(session, "sustained"), "--confirm-idle", "--no-network"], 680), exposure];
        // Only Quick and Full reach this point. Quick uses 64 MiB, a 120-second timeout and a
        // 140-second deadline. Full uses 512 MiB, 180 seconds and 200 seconds.
        var quick = plan == TestPlan.Quick;
        string[] testArguments = ["test", "--profile", quick ? "consumer_quick" : "consumer_extended", "--device", device.ToString(CultureInfo.InvariantCulture),
            "--memory-mib", quick ? "64" : "512", "--timeout", quick ? "120" : "180", "--output", Path.Combine(session, "harness"), "--confirm-idle", "--no-network"];
        var liveStep = new Step("Integer compute, allocated memory and minimal graphics",
            testArguments, quick ? 140 : 200);
        // Full adds the same sustained step that Comprehensive uses, after the harness step.
        return quick ? [liveStep] : [liveStep,
            new("Checked sustained workload and recovery",
                ["sustained", "--device", device.ToString(CultureInfo.InvariantCulture), "--memory-mib", "512", "--load-seconds", "420", "--timeout", "660", "--output", Path.Combine(session, "sustained"), "--confirm-idle", "--no-network"],
                680)];
    }
}
