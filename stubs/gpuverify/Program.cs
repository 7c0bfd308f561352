// Stand-in for the bundled GPU worker gpuverify.exe. These machines have no GPU, so it reports one
// stand-in Vulkan adapter and measures nothing. It answers the commands and flags that the app
// sends and writes the evidence files that the app's validators read.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GpuVerifyStandIn;

internal static class Program
{
    internal const string Version = "0.1.0-alpha.1";

    /// <summary>
    /// The commands, by name. Each entry gets the whole argument list (args[0] is its name) and
    /// returns the exit code; add a command by adding an entry.
    /// </summary>
    private static readonly Dictionary<string, Func<string[], int>> Commands = new(StringComparer.Ordinal)
    {
        ["version"] = _ => Write(VersionInfo()),
        ["devices"] = _ => Write(new { schemaVersion = "gpu-adapters-v1", provenance = "stand_in_no_hardware", devices = Inventory(), networkUsed = false }),
        ["test"] = args => LiveRuns.Execute(LiveRuns.Test, args),
        ["sustained"] = args => LiveRuns.Execute(LiveRuns.Sustained, args),
        ["thorough"] = args => LiveRuns.Execute(LiveRuns.Thorough, args),
        ["exposure"] = args => LiveRuns.Execute(LiveRuns.Exposure, args),
        ["standard"] = StandardRun.Execute,
        ["report"] = ReportRun.Execute,
        ["identity"] = IdentityRun.Execute,
    };

    private static int Main(string[] args)
    {
        try
        {
            return args.Length > 0 && Commands.TryGetValue(args[0], out var command) ? command(args) : Usage();
        }
        catch (UsageException error)
        {
            Console.Error.WriteLine("gpuverify stand-in: " + error.Message);
            return 64;
        }
        catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or FormatException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("gpuverify stand-in: " + error.Message);
            return 2;
        }
    }

    private static int Usage()
    {
        Console.Error.WriteLine("gpuverify stand-in: unknown command; commands: " + string.Join(", ", Commands.Keys));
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

    /// <summary>The adapter at this index of the inventory, or null when there is none.</summary>
    internal static Dictionary<string, object?>? Select(int device)
    {
        var inventory = Inventory();
        return device >= 0 && device < inventory.Length ? inventory[device] : null;
    }

    /// <summary>The adapters "devices" lists, in order; freshly built on every call.</summary>
    internal static Dictionary<string, object?>[] Inventory() => [Adapter()];

    /// <summary>The adapter as a JSON object with the same field names and values as in "devices".</summary>
    internal static JsonObject AdapterJson(Dictionary<string, object?> adapter) => JsonSerializer.SerializeToNode(adapter)!.AsObject();

    internal static int WriteRaw(string text)
    {
        Console.Out.Write(text);
        Console.Out.Flush();
        return 0;
    }

    internal static int Write(object value)
    {
        Console.Out.Write(JsonSerializer.Serialize(value));
        Console.Out.Flush();
        return 0;
    }
}
