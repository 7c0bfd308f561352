// Stand-in for the bundled GPU worker gpuverify.exe: the evidence folder. Each run creates its
// --output folder (refusing one that already holds files), appends events.jsonl as it goes, writes
// its result file when it ends, and lists every file with its lowercase SHA-256 in SHA256SUMS
// ("<hash>  <name>" lines, ordinal name order), which is written last.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GpuVerifyStandIn;

internal static class Evidence
{
    public const string Sums = "SHA256SUMS", Events = "events.jsonl";
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public static string CreateFolder(string folder)
    {
        if (File.Exists(folder)) throw new IOException("The output path is a file.");
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new IOException("The output folder already holds files; evidence is never overwritten.");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Sha256(string path)
    {
        using var input = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
    }

    /// <summary>The SHA-256 of this worker's own executable file, as recorded in every result.</summary>
    public static string SelfSha256() => Sha256(typeof(Program).Assembly.Location);

    public static string Json(JsonNode value) => value.ToJsonString(Indented) + "\n";

    public static void WriteJson(string folder, string name, JsonNode value) => File.WriteAllText(Path.Combine(folder, name), Json(value), new UTF8Encoding(false));

    public static void WriteSums(string folder) =>
        WriteSums(folder, Directory.GetFiles(folder).Select(path => Path.GetFileName(path)!).Where(name => name != Sums));

    /// <summary>Lists exactly these files of the folder (a file written later stays outside the list).</summary>
    public static void WriteSums(string folder, IEnumerable<string> names)
    {
        var lines = names.Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal)
            .Select(name => Sha256(Path.Combine(folder, name)) + "  " + name + "\n");
        File.WriteAllText(Path.Combine(folder, Sums), string.Concat(lines), new UTF8Encoding(false));
    }

    /// <summary>Writes a text file that must not exist yet, as UTF-8 without a byte order mark.</summary>
    public static void WriteText(string folder, string name, string text)
    {
        using var stream = new FileStream(Path.Combine(folder, name), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        var bytes = new UTF8Encoding(false).GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    public static string Timestamp(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// events.jsonl: one {"sequence","elapsedMs","event","data"} object per LF-terminated line, in the
/// event vocabulary the app's live feedback reads (started, adapter, parameters, phase, progress,
/// result, finished). Each line is flushed so the file can be followed while the run goes on.
/// </summary>
internal sealed class EventLog(string path, Stopwatch clock) : IDisposable
{
    private readonly FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
    private long sequence;

    public void Write(string name, JsonNode? data, Action<JsonObject>? extra = null)
    {
        var line = new JsonObject { ["sequence"] = ++sequence, ["elapsedMs"] = clock.ElapsedMilliseconds, ["event"] = name, ["data"] = data };
        extra?.Invoke(line);
        var bytes = Encoding.UTF8.GetBytes(line.ToJsonString() + "\n");
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    public void Dispose() => stream.Dispose();
}
