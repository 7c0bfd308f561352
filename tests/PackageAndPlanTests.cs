/*
 * Exercises the package manifest check, the adapter inventory contract and the worker test plans
 * against real files in a per-test temporary folder. Put writes a file and returns its size and
 * lowercase SHA-256. WriteManifest records those entries plus the worker and verifier hashes in
 * package.json, and each fault is injected only after that valid manifest exists. Inventory tests
 * build discovery JSON from string templates and vary parsed adapters with record copies. Plan
 * tests check the profiles, deadlines and flags Plans.Build emits, and when a projected result
 * lets a plan continue.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GpuWindows;
using Xunit;

namespace GpuWindows.Tests;

public sealed class PackageAndPlanTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own folder; the N format gives
    /// 32 hex digits with no hyphens.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "gw-pkg-" + Guid.NewGuid().ToString("N"));
    private const string LiveSession = "0123456789abcdef0123456789abcdef";

    public PackageAndPlanTests() => Directory.CreateDirectory(folder);
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    private static string Sha(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Drops the separators and lowercases, giving the 64-character hex form written into the
        // manifest.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The returned entry describes these exact bytes, so overwriting the file later leaves the
    /// manifest stale.
    /// </summary>
    private PackageFile Put(string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        File.WriteAllBytes(Path.Combine(folder, path), bytes);
        return new PackageFile(path, bytes.Length, Sha(bytes));
    }

    private void WriteManifest(string worker, string verifier, IEnumerable<PackageFile> files) =>
        File.WriteAllText(Path.Combine(folder, "package.json"), JsonSerializer.Serialize(
            new Package(Package.Version, "0.1.0-alpha.1", worker, verifier, files.ToArray()), Contract.Json));

    private List<PackageFile> GoodPackage()
    {
        // Index 0 is the worker and index 1 the verifier; WriteManifest and the assertions rely on
        // that order.
        var files = new List<PackageFile> { Put("gpuverify.exe", "worker"), Put("gpu-windows-evidence.exe", "verifier"), Put("GpuWindows.exe", "app"), Put("readme.txt", "notes") };
        WriteManifest(files[0].Sha256, files[1].Sha256, files);
        return files;
    }

    [Fact]
    public void Verify_AcceptsPackageMatchingItsManifest()
    {
        var files = GoodPackage();
        var package = Package.Verify(folder);
        Assert.Equal(files[0].Sha256, package.WorkerSha256);
        // package.json is not in the list, yet Verify accepts the folder, so the manifest itself
        // is not counted as an unexpected file.
        Assert.Equal(4, package.Files.Length);
    }

    [Theory]
    [InlineData("changedFile", "Package file integrity mismatch.")]
    [InlineData("extraFile", "Unexpected package file.")]
    [InlineData("missingExecutable", "Package executable inventory missing.")]
    [InlineData("parentSegment", "Invalid package file inventory.")]
    [InlineData("replacedWorker", "Package version or integrity mismatch. Reinstall the matching reviewed package.")]
    public void Verify_RefusesTamperedOrIncompletePackage(string fault, string message)
    {
        var files = GoodPackage();
        switch (fault)
        {
            case "changedFile": File.WriteAllText(Path.Combine(folder, "GpuWindows.exe"), "APP"); break; // same size, other bytes
            case "extraFile": File.WriteAllText(Path.Combine(folder, "inject.dll"), "x"); break;
            // The file stays on disk but leaves the manifest, which Verify reports as a missing
            // executable entry rather than an extra file.
            case "missingExecutable": WriteManifest(files[0].Sha256, files[1].Sha256, files.Where(f => f.Path != "GpuWindows.exe")); break;
            // The parent segment still resolves to readme.txt, yet the path form alone makes the
            // inventory invalid.
            case "parentSegment": WriteManifest(files[0].Sha256, files[1].Sha256, files.Select(f => f.Path == "readme.txt" ? f with { Path = "sub/../readme.txt" } : f)); break;
            // Same length as the original; because this file is the pinned worker, the refusal
            // carries the reinstall message instead of the plain file mismatch.
            case "replacedWorker": File.WriteAllText(Path.Combine(folder, "gpuverify.exe"), "WORKER"); break;
        }
        Assert.Equal(message, Assert.Throws<IOException>(() => Package.Verify(folder)).Message);
    }

    /// <summary>
    /// Double-brace interpolation keeps single braces as literal JSON; driver is raw JSON text so a
    /// test can pass null.
    /// </summary>
    private static string AdapterJson(string name = "GPU A", int vendor = 0x10DE, string driver = "\"551.23\"") =>
        $$"""{"name":"{{name}}","vendorId":{{vendor}},"deviceId":8708,"backend":"Vulkan","driver":{{driver}},"driverInfo":"info","deviceType":"DiscreteGpu","software":false,"telemetryBinding":"unique_vendor_device_match_not_physical_attestation","totalMemoryBytes":8589934592,"freeMemoryBytes":4294967296}""";

    private static string InventoryJson(string devices, string schema = "gpu-adapters-v1", string network = "false") =>
        $$"""{"schemaVersion":"{{schema}}","provenance":"worker","devices":[{{devices}}],"networkUsed":{{network}}}""";

    [Fact]
    public void Parse_ReadsDiscoveryOfTestableCard()
    {
        var inventory = Inventory.Parse(InventoryJson(AdapterJson() + "," + AdapterJson("GPU B", 0x1002)));
        Assert.Equal(["GPU A", "GPU B"], inventory.Devices.Select(d => d.Name));
        Assert.All(inventory.Devices, d => Assert.Equal("", d.Blocker));
    }

    [Fact]
    public void Parse_RefusesUnsupportedDiscoveryContract()
    {
        // Refused with IOException: a newer schema, networkUsed true, a null driver, and a
        // document that is JSON null.
        foreach (var json in new[] { InventoryJson(AdapterJson(), schema: "gpu-adapters-v2"), InventoryJson(AdapterJson(), network: "true"), InventoryJson(AdapterJson(driver: "null")), "null" })
            Assert.Throws<IOException>(() => Inventory.Parse(json));
        // Unknown members are refused by the strict contract options.
        Assert.Throws<JsonException>(() => Inventory.Parse(InventoryJson(AdapterJson()).Replace("\"provenance\"", "\"extra\":1,\"provenance\"")));
    }

    [Fact]
    public void Recheck_IgnoresFreeMemoryButRefusesAnyOtherInventoryChange()
    {
        var first = Inventory.Parse(InventoryJson(AdapterJson() + "," + AdapterJson("GPU B", 0x1002)));
        var a = first.Devices[0];
        var b = first.Devices[1];
        // Free memory changes on device 0 while index 1 is rechecked and the check still passes,
        // so free memory is ignored beyond the selected card.
        first.Recheck(1, first with { Devices = [a with { FreeMemoryBytes = 1 }, b] });
        // Each case throws: a new driver, swapped order, a missing or duplicated device, and
        // indexes 2 and -1 outside the two-device list.
        foreach (var (index, devices) in new (int, Adapter[])[] {
            (0, [a with { Driver = "552.00" }, b]), (0, [b, a]), (0, [a]), (0, [a, b, b]), (2, [a, b]), (-1, [a, b]) })
            Assert.Throws<IOException>(() => first.Recheck(index, first with { Devices = devices }));
    }

    [Theory]
    [InlineData(true, 0x10DEu, true, "Software renderer; physical testing unavailable.")]
    [InlineData(false, 0x8086u, true, "This experimental flow requires NVIDIA or AMD.")]
    [InlineData(false, 0x1002u, false, "Free memory is unavailable.")]
    public void Blocker_NamesFirstReasonCardCannotBeTested(bool software, uint vendor, bool freeKnown, string expected)
    {
        // Each row breaks exactly one condition on an otherwise testable adapter, so the message
        // shows which check that condition maps to; a null FreeMemoryBytes means free memory is
        // unknown.
        var adapter = Inventory.Parse(InventoryJson(AdapterJson())).Devices[0] with { Software = software, VendorId = vendor, FreeMemoryBytes = freeKnown ? 1UL : null };
        Assert.Equal(expected, adapter.Blocker);
    }

    [Theory]
    [InlineData(TestPlan.Quick, "consumer_quick", "140")]
    [InlineData(TestPlan.Full, "consumer_extended,sustained", "200,680")]
    [InlineData(TestPlan.Comprehensive, "thorough_v1,sustained,thorough_exposure_v4", "1820,680,320")]
    [InlineData(TestPlan.Thorough, "thorough_v1", "1820")]
    [InlineData(TestPlan.Exposure, "thorough_exposure_v4", "320")]
    public void Build_LivePlansRunTheirStepsInOrder(TestPlan plan, string profiles, string deadlines)
    {
        // Deadlines pair with profiles by position, e.g. Full runs consumer_extended for 200
        // seconds then sustained for 680.
        var steps = Plans.Build(plan, 3, folder);
        Assert.Equal(profiles.Split(','), steps.Select(s => s.Profile));
        Assert.Equal(deadlines.Split(',').Select(int.Parse), steps.Select(s => s.DeadlineSeconds));
        Assert.All(steps, s =>
        {
            Assert.Equal(WorkerOutputMode.LiveV1, s.OutputMode);
            Assert.Equal("3", s.Arguments[Array.IndexOf(s.Arguments, "--device") + 1]);
            Assert.Equal(folder, Path.GetDirectoryName(s.Output));
            Assert.Contains("--no-network", s.Arguments);
            Assert.Contains("--confirm-idle", s.Arguments);
        });
        var live = Plans.LiveArguments(steps[0], LiveSession);
        // Live arguments are the step's own arguments followed by the event-stream flag and the
        // session id.
        Assert.Equal([.. steps[0].Arguments, "--events-jsonl", "--session-id", LiveSession], live);
        // For a live step WorkerArguments adds the same live flags, and for a final-JSON step it
        // passes the arguments unchanged.
        Assert.Equal(live, Plans.WorkerArguments(steps[0], LiveSession));
    }

    [Fact]
    public void Build_StandardIsOneFinalJsonStepWithoutLiveFlags()
    {
        var step = Assert.Single(Plans.Build(TestPlan.Standard, 0, folder));
        Assert.Equal(WorkerOutputMode.FinalJson, step.OutputMode);
        Assert.Equal("standard_v1", step.Profile);
        Assert.Equal(920, step.DeadlineSeconds);
        // Joining with spaces checks that the flag and its value are adjacent.
        Assert.Contains("--evidence-format standard-run-v4", string.Join(" ", step.Arguments));
        Assert.Equal(step.Arguments, Plans.WorkerArguments(step, LiveSession));
        Assert.Throws<ArgumentException>(() => Plans.LiveArguments(step, LiveSession));
    }

    [Fact]
    public void Build_RefusesUnknownPlanOrDeviceOutsideIndexRange()
    {
        // An undefined enum value, device 32 and device -1 are all out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => Plans.Build((TestPlan)99, 0, folder));
        Assert.Throws<ArgumentOutOfRangeException>(() => Plans.Build(TestPlan.Quick, 32, folder));
        Assert.Throws<ArgumentOutOfRangeException>(() => Plans.Build(TestPlan.Quick, -1, folder));
    }

    [Fact]
    public void LiveArguments_RefusesSessionIdThatIsNot32LowercaseHex()
    {
        var step = Plans.Build(TestPlan.Quick, 0, folder)[0];
        // Refused: uppercase, 31 characters, 33 characters, and 32 characters ending in the
        // non-hex g.
        foreach (var session in new[] { LiveSession.ToUpperInvariant(), LiveSession.Substring(1), LiveSession + "0", LiveSession.Substring(1) + "g" })
            Assert.Throws<ArgumentException>(() => Plans.LiveArguments(step, session));
    }

    [Fact]
    public void Profile_OnlyReportStepsSelectKnownReportProfile()
    {
        // Profile comes from ReportProfileVersion for a report step with a known version;
        // standard_v3, a report version on a test step and an unknown command all throw
        // IOException.
        Assert.Equal("standard_v2", new Step("r", ["report", "--output", "x"], 60, WorkerOutputMode.FinalJson, "standard_v2").Profile);
        Assert.Throws<IOException>(() => new Step("r", ["report"], 60, WorkerOutputMode.FinalJson, "standard_v3").Profile);
        Assert.Throws<IOException>(() => new Step("t", ["test", "--profile", "consumer_quick"], 60, ReportProfileVersion: "standard_v2").Profile);
        Assert.Throws<IOException>(() => new Step("x", ["format-disk"], 60).Profile);
    }

    /// <summary>
    /// A projection that allows continuing: completed, termination confirmed, PASS and every check
    /// PASS.
    /// </summary>
    private const string CleanProjection = """{"execution":"completed","terminationConfirmed":true,"correctness":"PASS","checks":[{"status":"PASS"},{"status":"PASS"}]}""";

    [Fact]
    public void CanContinue_OnlyAfterCleanCompletedRun()
    {
        using (var clean = JsonDocument.Parse(CleanProjection))
        {
            Assert.True(Plans.CanContinue(0, clean.RootElement));
            // The same clean result gives false at index 1, so the step index also gates
            // continuation.
            Assert.False(Plans.CanContinue(1, clean.RootElement));
        }
        // Each replacement spoils one condition: timed out, unconfirmed termination, FAIL, an
        // empty checks array, one INCOMPLETE check; "true" appears only in terminationConfirmed.
        foreach (var (from, to) in new[] {
            ("\"completed\"", "\"timed_out\""), ("true", "false"), ("\"correctness\":\"PASS\"", "\"correctness\":\"FAIL\""),
            ("{\"status\":\"PASS\"},{\"status\":\"PASS\"}", ""), ("},{\"status\":\"PASS\"}", "},{\"status\":\"INCOMPLETE\"}") })
        {
            using var changed = JsonDocument.Parse(CleanProjection.Replace(from, to));
            Assert.False(Plans.CanContinue(0, changed.RootElement), to);
        }
    }
}
