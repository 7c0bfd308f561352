// Stand-in for the bundled evidence verifier gpu-windows-evidence.exe:
// <folder> <workerSha256> <device> <profile> → the windows-gui-result-v1 projection of the
// evidence in the folder, computed from its files. Refuses evidence whose files do not match
// SHA256SUMS or that names another worker or device.
// Exit codes: 0 projection printed; 64 bad arguments; 65 evidence refused; 66 evidence unreadable.
// Nothing is printed on stdout unless the whole projection succeeded.
using System.Text.Json;

namespace EvidenceStandIn;

internal static class Program
{
    /// <summary>The profiles this verifier projects, each to its kind; add a profile by adding an entry.</summary>
    private static readonly Dictionary<string, Func<Request, System.Text.Json.Nodes.JsonObject>> Profiles = new(StringComparer.Ordinal)
    {
        ["consumer_quick"] = Projections.Harness,
        ["consumer_extended"] = Projections.Harness,
        ["sustained"] = Projections.Sustained,
        ["thorough_v1"] = Projections.Thorough,
        ["thorough_exposure_v4"] = Projections.Exposure,
        ["standard_v1"] = Projections.Standard,
        ["standard_v2"] = Projections.Standard,
    };

    private static int Main(string[] args)
    {
        if (args.Length != 4 || args[1].Length != 64 || !args[1].All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'))
            || args[2].Length is 0 or > 2 || !args[2].All(char.IsAsciiDigit) || int.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) > 31
            || !Profiles.TryGetValue(args[3], out var project))
        {
            Console.Error.WriteLine("usage: gpu-windows-evidence <folder> <workerSha256> <device 0-31> <" + string.Join("|", Profiles.Keys) + ">");
            return 64;
        }
        try
        {
            // standard_v2 evidence keeps report-binding.json outside its SHA256SUMS.
            var evidence = new EvidenceFolder(args[0], args[3] == "standard_v2" ? [Projections.ReportBindingFile] : null);
            var projection = project(new Request(evidence, args[1], int.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture), args[3]));
            Console.Out.Write(projection.ToJsonString() + "\n");
            Console.Out.Flush();
            return 0;
        }
        catch (Exception error) when (error is RefusedException or JsonException or System.Text.DecoderFallbackException)
        {
            Console.Error.WriteLine("gpu-windows-evidence stand-in: evidence refused: " + error.Message);
            return 65;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("gpu-windows-evidence stand-in: evidence unreadable: " + error.Message);
            return 66;
        }
    }
}
