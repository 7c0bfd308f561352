// Stand-in for the bundled evidence verifier gpu-windows-evidence.exe: the folder checks made
// before anything is projected. The folder must hold only plain files; SHA256SUMS must list every
// other file exactly once as "<64 lowercase hex>  <name>" and each file must hash to its line.
// The one exception is a file the profile names as kept outside SHA256SUMS (standard_v2's
// report-binding.json): it may be present unlisted, is never covered by the list, and whoever reads
// it must check its content against the listed files.
// JSON files are read strictly (bounded size, no repeated property names) and read through typed
// accessors that refuse a missing or mistyped field.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvidenceStandIn;

/// <summary>Evidence that must not be projected: changed, incomplete, or bound to something else.</summary>
internal sealed class RefusedException(string message) : Exception(message);

internal sealed class EvidenceFolder
{
    public const string Sums = "SHA256SUMS";
    private readonly string folder;
    private readonly HashSet<string> listed = new(StringComparer.Ordinal);
    private readonly HashSet<string> outside;

    /// <param name="outside">Files that may be present without a SHA256SUMS line (and must then not have one).</param>
    public EvidenceFolder(string folder, IEnumerable<string>? outside = null)
    {
        this.outside = new HashSet<string>(outside ?? [], StringComparer.Ordinal);
        this.folder = Path.GetFullPath(folder);
        if (!Directory.Exists(this.folder)) throw new RefusedException("Evidence folder not found.");
        if (Directory.GetDirectories(this.folder).Length != 0) throw new RefusedException("Evidence folder holds subfolders.");
        var sumsPath = Path.Combine(this.folder, Sums);
        if (!File.Exists(sumsPath)) throw new RefusedException("SHA256SUMS missing: the run did not finish writing its evidence.");
        var text = ReadText(sumsPath, 64 * 1024);
        if (text.Length == 0 || !text.EndsWith("\n", StringComparison.Ordinal)) throw new RefusedException("SHA256SUMS is empty or unterminated.");
        foreach (var line in text[..^1].Split('\n'))
        {
            // "<hash>  <name>": the hash, two spaces, a plain file name.
            if (line.Length < 67 || line[64] != ' ' || line[65] != ' ' || !line[..64].All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
                throw new RefusedException("Malformed SHA256SUMS line.");
            var name = line[66..];
            if (name is "." or ".." or Sums || this.outside.Contains(name) || name.IndexOfAny(['/', '\\', ':']) >= 0 || name.Any(char.IsControl) || !listed.Add(name))
                throw new RefusedException("Invalid or repeated SHA256SUMS entry.");
            var path = Path.Combine(this.folder, name);
            if (!File.Exists(path)) throw new RefusedException("A file listed in SHA256SUMS is missing: " + name);
            if (Sha256(path) != line[..64]) throw new RefusedException("A file does not match SHA256SUMS: " + name);
        }
        var unlisted = Directory.GetFiles(this.folder).Select(Path.GetFileName).Where(name => name != Sums && !listed.Contains(name!) && !this.outside.Contains(name!)).ToArray();
        if (unlisted.Length != 0) throw new RefusedException("Files not listed in SHA256SUMS: " + string.Join(", ", unlisted));
    }

    public static string Sha256(string path)
    {
        using var input = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();
    }

    private static string ReadText(string path, long limit)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > limit) throw new RefusedException("Evidence file exceeds its size limit: " + Path.GetFileName(path));
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), false);
        return reader.ReadToEnd();
    }

    /// <summary>The names SHA256SUMS lists.</summary>
    public IReadOnlyCollection<string> Listed => listed;

    /// <summary>
    /// A file kept outside SHA256SUMS, parsed strictly, or null when it is absent. Its content is
    /// not integrity-checked by the list, so the caller checks it against the listed files.
    /// </summary>
    public JsonElement? Outside(string name, long limit)
    {
        if (!outside.Contains(name)) throw new RefusedException("Not a file kept outside SHA256SUMS: " + name);
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? Parse(ReadText(path, limit)) : null;
    }

    /// <summary>A listed file's SHA-256 (checked against its SHA256SUMS line above).</summary>
    public string Digest(string name) =>
        listed.Contains(name) ? Sha256(Path.Combine(folder, name)) : throw new RefusedException("Required evidence file missing: " + name);

    /// <summary>A listed file's text (integrity-checked above).</summary>
    public string Text(string name, long limit)
    {
        if (!listed.Contains(name)) throw new RefusedException("Required evidence file missing: " + name);
        return ReadText(Path.Combine(folder, name), limit);
    }

    /// <summary>A listed JSON file, parsed strictly.</summary>
    public JsonElement Json(string name) => Parse(Text(name, 8L << 20));

    /// <summary>The lines of a listed JSON-lines file, each parsed strictly; every line must end with LF.</summary>
    public IReadOnlyList<JsonElement> JsonLines(string name)
    {
        var text = Text(name, 64L << 20);
        if (text.Length == 0 || !text.EndsWith("\n", StringComparison.Ordinal)) throw new RefusedException(name + " is empty or ends with a partial line.");
        return text[..^1].Split('\n').Select(Parse).ToArray();
    }

    public static JsonElement Parse(string text)
    {
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
        Unique(document.RootElement);
        return document.RootElement.Clone();
    }

    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new RefusedException("Repeated JSON property: " + property.Name);
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) Unique(item);
    }
}

/// <summary>Typed reads that refuse instead of guessing.</summary>
internal static class Read
{
    public static JsonElement Field(JsonElement owner, string key) =>
        owner.ValueKind == JsonValueKind.Object && owner.TryGetProperty(key, out var value) ? value : throw new RefusedException("Missing evidence field: " + key);

    public static string Str(JsonElement owner, string key) =>
        Field(owner, key) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : throw new RefusedException("Evidence field is not text: " + key);

    public static string? StrOrNull(JsonElement owner, string key) =>
        Field(owner, key) is { ValueKind: JsonValueKind.Null } ? null : Str(owner, key);

    public static long Count(JsonElement owner, string key) =>
        Field(owner, key) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var number) && number is >= 0 and <= 9_007_199_254_740_991
            ? number : throw new RefusedException("Evidence field is not a count: " + key);

    public static long? CountOrNull(JsonElement owner, string key) =>
        Field(owner, key) is { ValueKind: JsonValueKind.Null } ? null : Count(owner, key);

    public static bool Bool(JsonElement owner, string key) =>
        Field(owner, key) is { ValueKind: JsonValueKind.True or JsonValueKind.False } value ? value.GetBoolean() : throw new RefusedException("Evidence field is not true/false: " + key);

    public static JsonElement[] Array(JsonElement owner, string key) =>
        Field(owner, key) is { ValueKind: JsonValueKind.Array } value ? [.. value.EnumerateArray()] : throw new RefusedException("Evidence field is not a list: " + key);
}
