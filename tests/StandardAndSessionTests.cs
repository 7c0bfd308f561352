/*
 * Tests that a standard run's JSON is accepted only when its device index and adapter binding
 * match what the caller expects, and in the v5 form its session binding as well. They also check
 * that the result projection and the pairing document carry that same binding. StdFixture builds
 * every document from one adapter and one device, so each test changes a single field and expects
 * an IOException. The session tests create attempt folders under a temporary directory made for
 * each test, read session.json back, and check listing, deletion and export-path limits. The
 * export tests zip a small evidence tree, with and without cancellation; Dispose removes the
 * temporary directory.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using GpuWindows;
using Xunit;

namespace GpuWindows.Tests;

// Standard-run, pairing and projection fixtures, shared with SharingTests.
internal static class StdFixture
{
    internal const int Device = 1;
    /// <summary>
    /// Both are 64 characters, the length of a lowercase hex SHA-256 digest; the pairing passes
    /// them as the executable and definition digests.
    /// </summary>
    internal static readonly string Worker = new('c', 64), Definition = new('d', 64);
    internal static readonly Adapter Gpu = new("Test GPU", 0x10DE, 0x2684, "Vulkan", "551.86", "NVIDIA 551.86",
        "DiscreteGpu", false, "unique_vendor_device_match_not_physical_attestation", 8589934592, null);
    /// <summary>
    /// OtherGpu differs from Gpu only in DeviceId, so any test that sees it refused shows that the
    /// device ID alone changes the adapter binding.
    /// </summary>
    internal static readonly Adapter OtherGpu = Gpu with { DeviceId = 0x2704 };

    /// <summary>
    /// The nonce digest is 64 copies of one character, so changing nonce or device gives a binding
    /// that differs from the default in exactly one field.
    /// </summary>
    internal static StandardSessionBinding Session(char nonce = 'a', int device = Device) =>
        new(StandardSessionBinding.BindingVersion, "3f2a9c1e-5b7d-4e8f-9a0b-1c2d3e4f5a6b", new string(nonce, 64), device);

    /// <summary>
    /// Writes the four binding fields in the shape that run and projection documents embed under
    /// sessionBinding.
    /// </summary>
    internal static JsonObject BindingNode(StandardSessionBinding s) => new()
    { ["version"] = s.Version, ["sessionId"] = s.SessionId, ["nonceSha256"] = s.NonceSha256, ["expectedDeviceIndex"] = s.ExpectedDeviceIndex };

    /// <summary>
    /// Serializes with Contract.Json, so the adapter node uses the same serializer options as the
    /// rest of the contract.
    /// </summary>
    static JsonNode AdapterNode(Adapter a) => JsonNode.Parse(JsonSerializer.Serialize(a, Contract.Json))!;

    /// <summary>
    /// Sequence 0 is the correctness phase and any other sequence is load; the adapter defaults to
    /// Gpu, so passing OtherGpu alters one phase only.
    /// </summary>
    internal static JsonObject Selection(int sequence, Adapter? adapter = null) => new()
    {
        ["version"] = "standard-device-selection-v1", ["sequence"] = sequence,
        ["phase"] = sequence == 0 ? "correctness" : "load", ["deviceIndex"] = Device, ["adapter"] = AdapterNode(adapter ?? Gpu),
    };

    /// <summary>
    /// A session switches the whole document from schema v4 with profile standard_v1 to schema v5
    /// with standard_v2 and adds sessionBinding; the tests mix these forms to show that a mode
    /// mismatch is refused.
    /// </summary>
    internal static JsonObject Run(StandardSessionBinding? session = null)
    {
        var run = new JsonObject
        {
            ["schemaVersion"] = session is null ? "standard-run-v4" : "standard-run-v5",
            ["profile"] = session is null ? "standard_v1" : "standard_v2",
            ["requestedDeviceIndex"] = Device, ["selectedDeviceIndex"] = Device, ["selectedAdapter"] = AdapterNode(Gpu),
            ["deviceSelections"] = new JsonArray(Selection(0), Selection(1)), ["execution"] = "completed",
        };
        if (session is not null) run["sessionBinding"] = BindingNode(session);
        return run;
    }

    /// <summary>
    /// Adds one PASS check for every id ReportFormatter requires for the standard kind, so the
    /// projection is complete and the tests can vary only its profile or binding.
    /// </summary>
    internal static JsonObject Projection(StandardSessionBinding s)
    {
        var checks = new JsonArray();
        foreach (var id in ReportFormatter.RequiredChecks("standard"))
            checks.Add(new JsonObject { ["test"] = id, ["status"] = "PASS", ["checkedValues"] = 100, ["errors"] = 0 });
        return new JsonObject
        {
            ["schemaVersion"] = "windows-gui-result-v1", ["kind"] = "standard", ["profileVersion"] = "standard_v2",
            ["sessionBinding"] = BindingNode(s), ["badgeEligible"] = false, ["execution"] = "completed",
            ["correctness"] = "no_mismatch_observed", ["adequacy"] = "adequate", ["terminationConfirmed"] = true,
            ["assurance"] = "Self-Tested / unverified; unsigned",
            ["limitations"] = new JsonArray("UNVERIFIED_CLIENT_MEASUREMENTS", "NOT_PHYSICAL_ATTESTATION",
                "NO_HEALTH_OR_WARRANTY_CONCLUSION", "PHYSICAL_STRESS_NOT_ESTABLISHED"),
            ["checks"] = checks,
        };
    }

    /// <summary>
    /// The nonce here is raw, while FromPairing is expected to keep only its SHA-256 digest.
    /// </summary>
    internal static JsonObject Pairing(string sessionId, string nonce) => new()
    {
        ["schemaVersion"] = "certification-pairing-v3", ["profileVersion"] = "standard_v2",
        ["evidenceFormat"] = "standard-run-v5", ["adapterVersion"] = "standard-run-v5-to-diagnostic-v1.0",
        ["platform"] = "windows", ["sessionId"] = sessionId, ["nonce"] = nonce, ["expectedDeviceIndex"] = Device,
        ["uploadUrl"] = "https://alratix.com/api/v1/certification/sessions/" + sessionId + "/evidence",
        ["uploadToken"] = "upload-token-7f3", ["executableSha256"] = Worker, ["definitionSha256"] = Definition,
    };

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text with BitConverter's dashes removed: 32 bytes become
    /// 64 characters, the same form as NonceSha256.
    /// </summary>
    internal static string Sha256(string text) =>
        BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Round-trips through text, so FromPairing gets a JsonElement just as it would from a parsed
    /// pairing.
    /// </summary>
    internal static JsonElement Element(JsonNode node) => JsonDocument.Parse(node.ToJsonString()).RootElement;

    internal static string TempDir()
    {
        // A fresh GUID name on each call keeps concurrent tests from sharing a folder.
        var dir = Path.Combine(Path.GetTempPath(), "gwt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

public sealed class StandardAndSessionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string temp = StdFixture.TempDir();
    /// <summary>
    /// A failed delete is swallowed, so a file still held open cannot fail a test that otherwise
    /// passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

    // ---- Standard run and projection binding ----

    [Fact]
    public void Validate_accepts_unbound_v4_and_session_bound_v5_runs()
    {
        // Index 1 equals the fixture's Device; both forms must pass without throwing.
        StandardBinding.Validate(StdFixture.Run().ToJsonString(), 1, StdFixture.Gpu.Binding);
        var session = StdFixture.Session();
        StandardBinding.ValidateSessionBound(StdFixture.Run(session).ToJsonString(), 1, StdFixture.Gpu.Binding, session);
    }

    [Fact]
    public void Validate_refuses_run_for_another_device_or_adapter()
    {
        var run = StdFixture.Run().ToJsonString();
        // Index 2 differs from the run's requested and selected index 1.
        Assert.Throws<IOException>(() => StandardBinding.Validate(run, 2, StdFixture.Gpu.Binding));
        Assert.Throws<IOException>(() => StandardBinding.Validate(run, 1, StdFixture.OtherGpu.Binding));
        // The selected adapter matches, but the load phase ran on another adapter.
        var swapped = StdFixture.Run();
        // Only the load-phase selection changes and selectedAdapter still equals Gpu, so the
        // refusal shows that each phase's adapter is checked.
        swapped["deviceSelections"]![1] = StdFixture.Selection(1, StdFixture.OtherGpu);
        Assert.Throws<IOException>(() => StandardBinding.Validate(swapped.ToJsonString(), 1, StdFixture.Gpu.Binding));
    }

    [Fact]
    public void Validate_refuses_other_binding_mode_session_or_ordinal()
    {
        var session = StdFixture.Session();
        var bound = StdFixture.Run(session).ToJsonString();
        // A v5 run given to the unbound validator is refused, so a session-bound run is never
        // accepted as an unbound one.
        Assert.Throws<IOException>(() => StandardBinding.Validate(bound, 1, StdFixture.Gpu.Binding));
        Assert.Throws<IOException>(() => StandardBinding.ValidateSessionBound(StdFixture.Run().ToJsonString(), 1, StdFixture.Gpu.Binding, session));
        // Session('b') changes only the nonce digest, and Session(device: 2) changes only the
        // expected device index.
        Assert.Throws<IOException>(() => StandardBinding.ValidateSessionBound(bound, 1, StdFixture.Gpu.Binding, StdFixture.Session('b')));
        Assert.Throws<IOException>(() => StandardBinding.ValidateSessionBound(bound, 1, StdFixture.Gpu.Binding, StdFixture.Session(device: 2)));
    }

    [Fact]
    public void Validate_requires_both_phases_only_for_completed_runs()
    {
        var run = StdFixture.Run();
        // Removing index 1 drops the load phase and leaves only the correctness selection.
        run["deviceSelections"]!.AsArray().RemoveAt(1);
        Assert.Throws<IOException>(() => StandardBinding.Validate(run.ToJsonString(), 1, StdFixture.Gpu.Binding));
        // Once the run is marked interrupted, the same one-phase document passes.
        run["execution"] = "interrupted";
        StandardBinding.Validate(run.ToJsonString(), 1, StdFixture.Gpu.Binding);
    }

    [Fact]
    public void ValidateProjection_accepts_session_bound_standard_projection()
    {
        var session = StdFixture.Session();
        StandardBinding.ValidateProjection(StdFixture.Projection(session).ToJsonString(), session);
    }

    [Fact]
    public void ValidateProjection_refuses_other_profile_or_binding()
    {
        var session = StdFixture.Session();
        var otherProfile = StdFixture.Projection(session);
        // standard_v1 is the unbound profile, and a projection carrying it is refused even though
        // its binding matches.
        otherProfile["profileVersion"] = "standard_v1";
        Assert.Throws<IOException>(() => StandardBinding.ValidateProjection(otherProfile.ToJsonString(), session));
        // A projection bound to nonce 'e' is refused against the session built with 'a'.
        Assert.Throws<IOException>(() => StandardBinding.ValidateProjection(StdFixture.Projection(StdFixture.Session('e')).ToJsonString(), session));
    }

    [Fact]
    public void FromPairing_keeps_only_the_nonce_digest()
    {
        var id = Guid.NewGuid().ToString("D");
        // The nonce is 64 'b' characters; the expected binding holds its digest rather than the
        // nonce, and device 1 comes from expectedDeviceIndex.
        var binding = StandardSessionBinding.FromPairing(StdFixture.Element(StdFixture.Pairing(id, new string('b', 64))));
        Assert.Equal(new StandardSessionBinding(StandardSessionBinding.BindingVersion, id,
            StdFixture.Sha256(new string('b', 64)), 1), binding);
    }

    [Fact]
    public void FromPairing_refuses_unbound_pairing_or_malformed_nonce()
    {
        var id = Guid.NewGuid().ToString("D");
        var unbound = StdFixture.Pairing(id, new string('b', 64));
        unbound["profileVersion"] = "standard_v1";
        Assert.Throws<IOException>(() => StandardSessionBinding.FromPairing(StdFixture.Element(unbound)));
        // A nonce of the same length in uppercase is refused, so the check covers more than the
        // nonce's length.
        Assert.Throws<IOException>(() => StandardSessionBinding.FromPairing(StdFixture.Element(StdFixture.Pairing(id, new string('B', 64)))));
    }

    // ---- Sessions ----

    Sessions NewSessions() => new(Path.Combine(temp, "attempts"));

    /// <summary>
    /// Reads the session.json that Create writes into the attempt folder.
    /// </summary>
    static SessionRecord ReadBack(string folder) => Contract.ReadSession(File.ReadAllText(Path.Combine(folder, "session.json")));

    [Fact]
    public void Create_writes_session_json_that_reads_back()
    {
        var folder = NewSessions().Create(StdFixture.Worker, 1, StdFixture.Gpu, TestPlan.Quick);
        var record = ReadBack(folder);
        // The attempt ID is the folder name, and a new attempt starts in state "starting".
        Assert.Equal((Path.GetFileName(folder), StdFixture.Worker, 1, StdFixture.Gpu.Binding, TestPlan.Quick, "starting"),
            (record.Id, record.WorkerHash, record.Device, record.AdapterBinding, record.Plan, record.State));
        // A record without a session binding maps to standard_v1.
        Assert.Equal("standard_v1", Contract.StandardProfile(record));
    }

    [Fact]
    public void Create_session_bound_attempt_reads_back_as_standard_v2()
    {
        var session = StdFixture.Session();
        // A session-bound attempt is created with plan Standard and an origin argument.
        var record = ReadBack(NewSessions().Create(StdFixture.Worker, 1, StdFixture.Gpu, TestPlan.Standard, "https://alratix.com", session));
        Assert.Equal(session, record.StandardSessionBinding);
        Assert.Equal("standard_v2", Contract.StandardProfile(record));
    }

    [Fact]
    public void Create_refuses_binding_for_other_device_plan_or_origin()
    {
        var sessions = NewSessions();
        var session = StdFixture.Session();
        // Each call changes one input: device 2 against the binding's device 1, the Quick plan,
        // and a different origin.
        Assert.Throws<IOException>(() => sessions.Create(StdFixture.Worker, 2, StdFixture.Gpu, TestPlan.Standard, "https://alratix.com", session));
        Assert.Throws<IOException>(() => sessions.Create(StdFixture.Worker, 1, StdFixture.Gpu, TestPlan.Quick, "https://alratix.com", session));
        Assert.Throws<IOException>(() => sessions.Create(StdFixture.Worker, 1, StdFixture.Gpu, TestPlan.Standard, "https://alratix.example", session));
        // Refused creations leave no attempt folder behind.
        Assert.Empty(sessions.List());
    }

    [Fact]
    public void List_and_Delete_touch_only_session_folders()
    {
        var sessions = NewSessions();
        var kept = Path.GetFileName(sessions.Create(StdFixture.Worker, 1, StdFixture.Gpu, TestPlan.Quick));
        var removed = Path.GetFileName(sessions.Create(StdFixture.Worker, 1, StdFixture.Gpu, TestPlan.Quick));
        // A folder that Create did not make, used to show that List and Delete ignore it.
        Directory.CreateDirectory(Path.Combine(sessions.Root, "notes"));
        // List returns attempt IDs in descending ordinal order and leaves out the notes folder.
        Assert.Equal(new[] { kept, removed }.OrderByDescending(x => x, StringComparer.Ordinal), sessions.List());

        sessions.Delete(removed);
        Assert.Equal(new[] { kept }, sessions.List());
        Assert.True(Directory.Exists(Path.Combine(sessions.Root, "notes")));
        // A parent-relative name is refused and the root survives, so Delete cannot reach above
        // its own folder.
        Assert.Throws<IOException>(() => sessions.Delete(".."));
        Assert.True(Directory.Exists(sessions.Root));
    }

    [Fact]
    public void ValidateExportPath_refuses_root_and_paths_inside_it_only()
    {
        var sessions = NewSessions();
        foreach (var inside in new[] { sessions.Root, Path.Combine(sessions.Root, "a", "copy.zip") })
            Assert.Equal(FailureCategory.ExportInsideEvidence,
                Assert.Throws<UserActionException>(() => sessions.ValidateExportPath(inside)).Category);
        // "attempts2" shares the root as a text prefix yet is accepted, so the check compares
        // whole directories rather than raw prefixes.
        sessions.ValidateExportPath(sessions.Root + "2" + Path.DirectorySeparatorChar + "copy.zip");
    }

    // ---- Evidence ZIP export ----

    string EvidenceFolder()
    {
        var root = Path.Combine(temp, "evidence");
        Directory.CreateDirectory(Path.Combine(root, "standard"));
        File.WriteAllText(Path.Combine(root, "session.json"), "{}");
        // Two files, one of them nested, so the test can show entry names are relative and use
        // forward slashes.
        File.WriteAllText(Path.Combine(root, "standard", "standard.json"), "{\"x\":1}");
        return root;
    }

    /// <summary>
    /// Cancels the token on the first progress report, so cancellation arrives only after export
    /// has begun reporting progress.
    /// </summary>
    sealed class CancelOnFirstReport(CancellationTokenSource source) : IProgress<EvidenceFiles.ExportProgress>
    {
        public void Report(EvidenceFiles.ExportProgress value) => source.Cancel();
    }

    [Fact]
    public async Task ExportAsync_writes_zip_with_relative_entries()
    {
        var zip = Path.Combine(temp, "out.zip");
        await EvidenceFiles.ExportAsync(EvidenceFolder(), zip);
        using var archive = ZipFile.OpenRead(zip);
        // Entry names are sorted before the comparison because the test does not rely on archive
        // order.
        Assert.Equal(new[] { "session.json", "standard/standard.json" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        using var reader = new StreamReader(archive.GetEntry("standard/standard.json")!.Open());
        Assert.Equal("{\"x\":1}", reader.ReadToEnd());
    }

    [Fact]
    public async Task ExportAsync_cancelled_after_zip_created_leaves_no_zip()
    {
        var zip = Path.Combine(temp, "out.zip");
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            EvidenceFiles.ExportAsync(EvidenceFolder(), zip, new CancelOnFirstReport(cancel), cancel.Token));
        // Cancellation also removes the partly written archive.
        Assert.False(File.Exists(zip));
    }

    [Fact]
    public async Task ExportAsync_refuses_destination_inside_evidence()
    {
        var root = EvidenceFolder();
        // Writing the zip into the folder being exported is refused, and no file is left there.
        await Assert.ThrowsAsync<IOException>(() => EvidenceFiles.ExportAsync(root, Path.Combine(root, "out.zip")));
        Assert.False(File.Exists(Path.Combine(root, "out.zip")));
    }
}
