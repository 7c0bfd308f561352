/*
 * Drives pairing import through the app window. A pairing is written to the harness folder and the
 * window's ImportPairingAsync handler runs on it. The test then reads the pairingStatus label to
 * see whether the pairing was accepted, expired or meant for another package.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace GpuWindows.Tests;

/// <summary>Pairing import and the listing connection through the window's own handlers.</summary>
public class ListingTests
{
    /// <summary>A session-bound pairing for the harness's package, expiring at the given time.</summary>
    private static JsonObject PackagePairing(AppHarness app, DateTimeOffset expires)
    {
        // Copying the worker and definition hashes from the harness package is what makes the
        // pairing match; without them the shared fixture pairing is rejected as another package's.
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.Package, "package.json")));
        using var definition = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.Package, "standard-definition.json")));
        var pairing = PairingAndLinkTests.Pairing(3, expires, device: 0);
        pairing["executableSha256"] = manifest.RootElement.GetProperty("workerSha256").GetString();
        pairing["definitionSha256"] = definition.RootElement.GetProperty("definitionSha256").GetString();
        return pairing;
    }

    private static string Import(AppHarness app, JsonObject pairing)
    {
        // Every import overwrites the same file.
        var path = Path.Combine(app.Root, "pairing.json");
        File.WriteAllText(path, pairing.ToJsonString());
        app.Await("ImportPairingAsync", path);
        return app.Get<SharingStatusLabel>("pairingStatus").Text;
    }

    [Fact]
    public void ImportsAPairingForThisPackageAndRefusesAnExpiredOne()
    {
        using var app = new AppHarness().Open();
        Assert.Equal("Session-bound Standard pairing imported for GPU 0; listing connection and verification remain unavailable.",
            Import(app, PackagePairing(app, DateTimeOffset.UtcNow.AddMinutes(30))));
        Assert.Equal("This pairing file has expired. Get a fresh file from AlraTix.", Import(app, PackagePairing(app, DateTimeOffset.UtcNow.AddMinutes(-1))));
        // The unmodified fixture pairing lacks this package's hashes.
        Assert.Equal("This pairing file was made for another GPUVerify package. Use a file for this package.", Import(app, PairingAndLinkTests.Pairing(3, DateTimeOffset.UtcNow.AddMinutes(30), device: 0)));
    }
}
