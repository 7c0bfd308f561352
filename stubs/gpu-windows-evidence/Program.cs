// Stand-in for the bundled evidence verifier gpu-windows-evidence.exe:
// <folder> <workerSha256> <device> <profile> → the windows-gui-result-v1 projection of the
// evidence in the folder, computed from its files. Refuses evidence whose files do not match
// SHA256SUMS or that names another worker or device.
namespace EvidenceStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.Error.WriteLine("gpu-windows-evidence stand-in: no evidence kinds yet");
        return 64;
    }
}
