/*
 * Checks a pairing file, given as a path or as bytes, against what the local worker expects, and
 * returns the expiry, evidence format, adapter version, device index and profile it binds to.
 * ValidateFile reads at most MaximumBytes from a rooted local path and hands the bytes to
 * Validate. Validate parses the JSON, picks a reader from schemaVersion and then checks
 * identifiers, digests, versions, artifacts, the upload endpoint, expiry and, for bound pairings,
 * worker capabilities, in that order. Every rejection is a PairingImportException carrying one
 * PairingImportError, so callers see no raw parser or I/O exceptions.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GpuWindows;

public static partial class PairingImport
{
    /// <summary>
    /// The 64 KiB cap applies to file input and to bytes passed directly to Validate.
    /// </summary>
    public const int MaximumBytes = 65536;
    private const string V4AdapterVersion = "standard-run-v4-to-diagnostic-v1.1";
    private const string V5AdapterVersion = "standard-run-v5-to-diagnostic-v1.0";
    /// <summary>
    /// The exact eleven string fields of a v1 pairing; bound schemas add three more on top of
    /// these.
    /// </summary>
    private static readonly string[] Fields = ["schemaVersion", "sessionId", "nonce", "expiresAt", "uploadUrl", "uploadToken", "profileVersion", "clientVersion", "platform", "executableSha256", "definitionSha256"];
    /// <summary>
    /// Exactly 64 lowercase hex characters, so an uppercase digest fails.
    /// </summary>
    private static readonly Regex Digest = new("\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts hyphenated UUIDs with a version digit of 1 to 8 and the RFC variant digit, plus the
    /// all-zero and all-ones forms spelled out.
    /// </summary>
    private static readonly Regex Uuid = new(
        "\\A(?:[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-" +
        "[1-8][a-fA-F0-9]{3}-[89abAB][a-fA-F0-9]{3}-[a-fA-F0-9]{12}" +
        "|00000000-0000-0000-0000-000000000000|ffffffff-ffff-ffff-ffff-ffffffffffff)\\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-second UTC timestamps with an optional fraction of any length; only the Z suffix is
    /// accepted, never an offset.
    /// </summary>
    private static readonly Regex UtcTime = new("\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\\.[0-9]+)?Z\\z", RegexOptions.CultureInvariant);

    public static PairingImportResult ValidateFile(string path, PairingExpectations expected, DateTimeOffset now)
    {
        try
        {
            // Requires a rooted path and rejects UNC-style prefixes; on Windows the root must be
            // at least three characters, as in "C:\", which rules out drive-relative forms such as
            // "C:".
            if (string.IsNullOrEmpty(path) || !(Path.IsPathRooted(path) && (Path.DirectorySeparatorChar == '/' || Path.GetPathRoot(path)!.Length >= 3)) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
            {
                throw new PairingImportException(PairingImportError.FileUnavailable);
            }

            Contract.SafePath(path);
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Fails early on the reported length, and the loop below still counts the bytes
            // actually read in case the file grows while it is read.
            if (stream.Length > MaximumBytes)
            {
                throw new PairingImportException(PairingImportError.SizeLimit);
            }
            using MemoryStream buffer = new();
            byte[] chunk = new byte[4096];
            int read;
            while ((read = stream.Read(chunk)) != 0)
            {
                // The check runs before each write, so the buffer never holds more than
                // MaximumBytes.
                if (buffer.Length + read > MaximumBytes)
                {
                    throw new PairingImportException(PairingImportError.SizeLimit);
                }
                buffer.Write(chunk, 0, read);
            }
            return Validate(buffer.ToArray(), expected, now);
        }
        catch (PairingImportException)
        {
            // Passes typed errors through unchanged so the filter below cannot turn them into
            // FileUnavailable.
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            throw new PairingImportException(PairingImportError.FileUnavailable);
        }
    }

    public static PairingImportResult Validate(byte[] bytes, PairingExpectations expected, DateTimeOffset now)
    {
        if (bytes.Length > MaximumBytes)
        {
            throw new PairingImportException(PairingImportError.SizeLimit);
        }
        Dictionary<string, JsonElement> fields;
        try
        {
            using JsonDocument document = JsonDocument.Parse(new UTF8Encoding(false, true).GetString(bytes), new JsonDocumentOptions { MaxDepth = 4 });
            BrowserConnectionClient.Unique(document.RootElement);
            // A non-object root makes EnumerateObject throw InvalidOperationException, and
            // ToDictionary throws on a repeated name. Clone keeps the values usable after the
            // document is disposed.
            fields = document.RootElement.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is JsonException or IOException or ArgumentException or InvalidOperationException)
        {
            throw new PairingImportException(PairingImportError.InvalidSchema);
        }
        if (!fields.TryGetValue("schemaVersion", out JsonElement schema) || schema.ValueKind != JsonValueKind.String)
        {
            throw new PairingImportException(PairingImportError.InvalidSchema);
        }
        // v1 is unbound, v2 binds a device to Standard v4 evidence, v3 binds a device and a
        // session to standard_v2 evidence.
        int? ordinal = null;
        (Dictionary<string, string> values, string format, string? adapter, string profile) = schema.GetString() switch
        {
            "certification-pairing-v1" => (ReadV1(fields), "standard-run-v3", null, "standard_v1"),
            "certification-pairing-v2" => (ReadV2(fields, out ordinal), "standard-run-v4", V4AdapterVersion, "standard_v1"),
            "certification-pairing-v3" => (ReadBound(fields, out ordinal, "standard-run-v5", V5AdapterVersion), "standard-run-v5", V5AdapterVersion, "standard_v2"),
            _ => throw new PairingImportException(PairingImportError.UnsupportedVersion),
        };
        // Each reader leaves exactly the eleven base fields, so these lookups cannot miss. The
        // regex accepts the all-zero UUID, but it is still rejected here through Guid.Empty.
        if (!Uuid.IsMatch(values["sessionId"]) || !Guid.TryParse(values["sessionId"], out Guid session) || session == Guid.Empty || !Digest.IsMatch(values["nonce"]) || !Digest.IsMatch(values["uploadToken"])
            || !Digest.IsMatch(values["executableSha256"]) || !Digest.IsMatch(values["definitionSha256"]))
        {
            throw new PairingImportException(PairingImportError.InvalidSchema);
        }
        DateTimeOffset expires = ParseExpiry(values["expiresAt"]);
        // The profile comes from the schema branch, so it must match both the pairing's own
        // profileVersion and the expected profile; for example, a v3 pairing against a worker
        // expecting standard_v1 fails.
        if (values["profileVersion"] != profile || profile != expected.ProfileVersion || values["clientVersion"] != expected.ClientVersion || values["platform"] != "windows")
        {
            throw new PairingImportException(PairingImportError.UnsupportedVersion);
        }
        // When the worker definition JSON is supplied, its UTF-8 SHA-256, written as lowercase
        // hex, must also equal the expected definition digest.
        if (values["executableSha256"] != expected.WorkerSha256 || values["definitionSha256"] != expected.DefinitionSha256
            || expected.WorkerStandardDefinitionJson is { } definition && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(definition))).ToLowerInvariant() != expected.DefinitionSha256)
        {
            throw new PairingImportException(PairingImportError.ArtifactMismatch);
        }
        // Uploads go only to the fixed evidence path of this session on the expected origin.
        if (expected.Origin != "https://alratix.com" || values["uploadUrl"] != expected.Origin + "/api/v1/certification/sessions/" + session.ToString("D") + "/evidence")
        {
            throw new PairingImportException(PairingImportError.UntrustedEndpoint);
        }
        // An expiry equal to now already counts as expired.
        if (expires <= now)
        {
            throw new PairingImportException(PairingImportError.Expired);
        }
        // Only the v2 and v3 readers set ordinal, so unbound v1 pairings skip the capability
        // check.
        if (ordinal is not null)
        {
            // A bound pairing needs a worker that reports local Standard binding support.
            try
            {
                using JsonDocument version = JsonDocument.Parse(expected.WorkerCapabilitiesJson ?? throw new IOException());
                Contract.RequireStandardCapabilities(version.RootElement);
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                throw new PairingImportException(PairingImportError.UnsupportedCapability);
            }
        }
        return new PairingImportResult(expires, format, adapter, ordinal, profile);
    }

    private static Dictionary<string, string> ReadV1(Dictionary<string, JsonElement> fields)
    {
        if (fields.Count != Fields.Length)
        {
            throw new PairingImportException(PairingImportError.InvalidSchema);
        }

        Dictionary<string, string> result = new(StringComparer.Ordinal);
        foreach ((string name, JsonElement value) in fields)
        {
            if (!Fields.Contains(name, StringComparer.Ordinal) || value.ValueKind != JsonValueKind.String)
            {
                throw new PairingImportException(PairingImportError.InvalidSchema);
            }

            result.Add(name, value.GetString()!);
        }
        return result;
    }

    private static Dictionary<string, string> ReadV2(Dictionary<string, JsonElement> fields, out int? ordinal) =>
        ReadBound(fields, out ordinal, "standard-run-v4", V4AdapterVersion);

    private static Dictionary<string, string> ReadBound(Dictionary<string, JsonElement> fields, out int? ordinal, string format, string adapter)
    {
        string[] extras = ["evidenceFormat", "adapterVersion", "expectedDeviceIndex"];
        // Bound pairings need exactly fourteen fields: the eleven base names plus all three
        // extras, with no unknown names.
        if (fields.Count != Fields.Length + extras.Length || fields.Keys.Any(name => !Fields.Contains(name, StringComparer.Ordinal) && !extras.Contains(name, StringComparer.Ordinal)) || extras.Any(name => !fields.ContainsKey(name)))
        {
            throw new PairingImportException(PairingImportError.InvalidSchema);
        }

        int index = default;
        // The device index must be a JSON number that fits in Int32; 2.5 or 1e10 fails
        // TryGetInt32.
        bool typed = fields["evidenceFormat"].ValueKind == JsonValueKind.String && fields["adapterVersion"].ValueKind == JsonValueKind.String
            && fields["expectedDeviceIndex"].ValueKind == JsonValueKind.Number && fields["expectedDeviceIndex"].TryGetInt32(out index);
        // Device indexes are limited to 0 through 31.
        if (!typed || index is < 0 or > 31)
        {
            throw new PairingImportException(PairingImportError.InvalidSchema);
        }
        // A well-typed but different format or adapter version counts as an unsupported version
        // rather than a schema error.
        if (fields["evidenceFormat"].GetString() != format || fields["adapterVersion"].GetString() != adapter)
        {
            throw new PairingImportException(PairingImportError.UnsupportedVersion);
        }
        ordinal = index;
        // Removes the three extras so ReadV1 can apply its exact-count and string-type rules to
        // the remaining eleven.
        return ReadV1(fields.Where(field => Fields.Contains(field.Key, StringComparer.Ordinal)).ToDictionary(field => field.Key, field => field.Value, StringComparer.Ordinal));
    }

    private static DateTimeOffset ParseExpiry(string text)
    {
        // Parses only the whole-second part. For "2030-01-02T03:04:05.123Z", text[..19] gives
        // "2030-01-02T03:04:05", which is parsed with a Z appended.
        if (!UtcTime.IsMatch(text) || !DateTimeOffset.TryParseExact(text[..19] + "Z", "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset whole))
        {
            throw new PairingImportException(PairingImportError.InvalidSchema);
        }
        // Twenty characters means no fraction, as in "2030-01-02T03:04:05Z".
        if (text.Length == 20)
        {
            return whole;
        }
        string fraction = text[20..^1];
        // The fraction is padded or cut to seven digits, which are ticks: "123" becomes 1230000
        // ticks (123 ms), and digits past the seventh are dropped.
        return whole.AddTicks(long.Parse(fraction[..Math.Min(7, fraction.Length)].PadRight(7, '0'), System.Globalization.CultureInfo.InvariantCulture));
    }
}
