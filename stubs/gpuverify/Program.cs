// Stand-in for the bundled GPU worker gpuverify.exe. These machines have no GPU, so it reports one
// stand-in Vulkan adapter and measures nothing. It answers the commands and flags that the app
// sends and writes the evidence files that the app's validators read.
using System.Text.Json;

namespace GpuVerifyStandIn;

internal static class Program
{
    internal const string Version = "0.1.0-alpha.1";

    private static int Main(string[] args)
    {
        try
        {
            return args.FirstOrDefault() switch
            {
                "version" => Write(VersionInfo()),
                "devices" => Write(new { schemaVersion = "gpu-adapters-v1", provenance = "stand_in_no_hardware", devices = new[] { Adapter() }, networkUsed = false }),
                _ => Usage(),
            };
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or FormatException)
        {
            Console.Error.WriteLine("gpuverify stand-in: " + error.Message);
            return 2;
        }
    }

    private static int Usage()
    {
        Console.Error.WriteLine("gpuverify stand-in: unknown command");
        return 64;
    }

    private static object VersionInfo() => new
    {
        schemaVersion = "client-version-v1",
        version = Version,
        targetOs = "windows",
        targetArch = "x86_64",
        networkUsed = false,
        liveEventVersions = new[] { "gpuverify-live-v1" },
        liveEventProfiles = new[] { "consumer_quick", "consumer_extended", "sustained", "thorough_v1", "thorough_exposure_v4" },
        standardEvidenceFormats = new[] { "standard-run-v4" },
        standardDeviceSelectionVersions = new[] { "standard-device-selection-v1" },
        deliveryIdentityVersions = new[] { "gpu-delivery-observation-v1" },
    };

    /// <summary>The one stand-in adapter, in the shape of the app's Adapter record.</summary>
    internal static Dictionary<string, object?> Adapter() => new()
    {
        ["name"] = "Stand-in Vulkan GPU (no hardware)",
        ["vendorId"] = 0x10DE,
        ["deviceId"] = 0x2684,
        ["backend"] = "Vulkan",
        ["driver"] = "stand-in 1.0",
        ["driverInfo"] = "stand-in driver, no GPU work",
        ["deviceType"] = "DiscreteGpu",
        ["software"] = false,
        ["telemetryBinding"] = "unique_vendor_device_match_not_physical_attestation",
        ["totalMemoryBytes"] = 8UL << 30,
        ["freeMemoryBytes"] = 6UL << 30,
    };

    internal static int Write(object value)
    {
        Console.Out.Write(JsonSerializer.Serialize(value));
        Console.Out.Flush();
        return 0;
    }
}
