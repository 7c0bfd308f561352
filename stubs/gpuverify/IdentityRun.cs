// Stand-in for the bundled GPU worker gpuverify.exe: the delivery identity capture for a buyer's
// check. There is no GPU, so the stand-in adapter's identifiers are derived from this machine's
// identity and the adapter; the serial number is not readable and reads as null.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GpuVerifyStandIn;

internal static class IdentityRun
{
    private static readonly Flag[] Flags = [Options.Device, new("--challenge", true, true), new("--output", true, true), Options.NoNetwork];

    /// <summary>identity --device N --challenge HEX --output FILE --no-network → the observation file.</summary>
    public static int Execute(string[] args)
    {
        var options = Options.Parse(args, Flags);
        var device = options.Int("--device", 0, 31);
        var challenge = options.Text("--challenge")!;
        if (challenge.Length != 64 || challenge.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))) throw new UsageException("'--challenge' must be 64 lowercase hex digits.");
        if (Program.Select(device) is not { } adapter) return 5;
        var observation = new
        {
            schemaVersion = "gpu-delivery-observation-v1",
            challenge,
            capturedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            deviceIndex = device,
            identity = new
            {
                schemaVersion = "gpu-identity-v1",
                trust = "unverified_client_reported",
                source = "stand-in adapter, no hardware",
                reportedUuid = Uuid(adapter),
                reportedSerial = (string?)null,
                vbiosVersion = (string?)adapter["driver"],
            },
        };
        File.WriteAllText(options.Text("--output")!, JsonSerializer.Serialize(observation));
        return 0;
    }

    // A stable UUID-shaped value for this machine's stand-in adapter.
    private static string Uuid(Dictionary<string, object?> adapter)
    {
        var machine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machine + "/" + adapter["vendorId"] + "/" + adapter["deviceId"]));
        return "GPU-" + new Guid(hash.Take(16).ToArray()).ToString("D");
    }
}
