/*
 * Package.Verify checks an installed package folder against its package.json manifest and returns
 * the parsed manifest only if every check passes; any failure throws IOException. It first
 * compares the schema and client versions and the hashes of the two helper executables. Then it
 * validates each inventory entry's shape and compares its on-disk size and hash. Finally it
 * requires the three executables and rejects any file on disk that the inventory does not list.
 */
using System.Text.Json;

namespace GpuWindows;

public sealed record PackageFile(string Path, long Size, string Sha256);

public sealed record Package(string SchemaVersion, string ClientVersion,
  string WorkerSha256, string VerifierSha256, PackageFile[] Files)
{
    public const string Version = "windows-gui-package-v2";

    public static Package Verify(string folder)
    {
        Contract.SafePath(folder);
        Contract.SafePath(Path.Combine(folder, "gpuverify.exe"));
        Contract.SafePath(Path.Combine(folder, "gpu-windows-evidence.exe"));
        // The manifest is read through a 1 MiB text bound, and a manifest that deserializes to
        // null, such as the JSON literal null, counts as missing.
        var package = JsonSerializer.Deserialize<Package>(
          Contract.BoundedText(Path.Combine(folder, "package.json"), 1024 * 1024), Contract.Json)
          ?? throw new IOException("Package manifest missing.");
        if (package.SchemaVersion != Version || package.ClientVersion != Contract.ClientVersion
          || package.WorkerSha256 != Contract.Hash(Path.Combine(folder, "gpuverify.exe"))
          || package.VerifierSha256 != Contract.Hash(Path.Combine(folder, "gpu-windows-evidence.exe")))
            throw new IOException("Package version or integrity mismatch. Reinstall the matching reviewed package.");
        // The minimum of 3 matches the three executables that must appear in the inventory further
        // down.
        if (package.Files == null || package.Files.Length < 3 || package.Files.Length > 1024)
            throw new IOException("Package file inventory missing.");
        // Case-insensitive, so "GpuWindows.exe" and "gpuwindows.exe" count as one duplicate entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in package.Files)
        {
            // Entries must be relative forward-slash paths: "bin/app.dll" passes, while
            // "bin//app.dll", "./app.dll", "../app.dll", "bin\\app.dll" and "C:app.dll" are all
            // rejected.
            if (file == null || string.IsNullOrEmpty(file.Path) || file.Path.Length > 240
              || file.Path.Contains('\\') || file.Path.Contains(':')
              || file.Path.Split('/').Any(part => part is "" or "." or "..") || !seen.Add(file.Path)
              || file.Size < 0 || file.Size > 512L * 1024 * 1024 || file.Sha256 == null
              || file.Sha256.Length != 64)
                throw new IOException("Invalid package file inventory.");
            var path = Path.Combine(folder, file.Path);
            Contract.SafePath(path);
            // The size is compared before hashing, so a file whose length differs fails without
            // being hashed.
            if (new FileInfo(path).Length != file.Size || Contract.Hash(path) != file.Sha256)
                throw new IOException("Package file integrity mismatch.");
        }
        if (!seen.Contains("GpuWindows.exe") || !seen.Contains("gpuverify.exe") || !seen.Contains("gpu-windows-evidence.exe"))
            throw new IOException("Package executable inventory missing.");
        // Paths found on disk are made relative and given forward slashes, so "folder\bin\app.dll"
        // becomes "bin/app.dll" and compares directly with inventory entries.
        if (EvidenceFiles.Inspect(folder, 2048, 2L * 1024 * 1024 * 1024)
          .Select(file => Path.GetRelativePath(folder, file).Replace('\\', '/'))
          .Any(file => file != "package.json" && file != "SHA256SUMS" && !seen.Contains(file)))
            throw new IOException("Unexpected package file.");
        return package;
    }
}
