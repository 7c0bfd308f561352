/*
 * Builds, parses and compares a binding that ties a Standard run to one session ID, a nonce digest
 * and a device index. FromPairing derives the expected binding from a pairing document and keeps
 * only the SHA-256 of its nonce. Read parses the same shape from JSON, and Require checks that a
 * parsed value equals the expected one. Every path ends in Validate, and any rejection throws
 * IOException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GpuWindows;

/// <summary>Both values are complete non-secret browser-issued capability strings.</summary>
public sealed record StandardSessionBinding(string Version, string SessionId,
    string NonceSha256, int ExpectedDeviceIndex)
{
    public const string BindingVersion = "standard-session-binding-v1";
    /// <summary>
    /// Exactly 64 lowercase hex characters, the length of a hex SHA-256 digest; \A and \z anchor
    /// the whole string, so a trailing newline does not pass as it could with $.
    /// </summary>
    static readonly Regex Digest = new(@"\A[a-f0-9]{64}\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts a UUID with version digit 1 to 8 and variant digit 8, 9, a or b in either case, plus
    /// the all-zero and all-F forms.
    /// </summary>
    static readonly Regex Uuid = new(
        @"\A(?:[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[1-8][a-fA-F0-9]{3}-" +
        @"[89abAB][a-fA-F0-9]{3}-[a-fA-F0-9]{12}|" +
        @"00000000-0000-0000-0000-000000000000|[fF]{8}-[fF]{4}-" +
        @"[fF]{4}-[fF]{4}-[fF]{12})\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// A null session ID or digest is tested as an empty string, which fails its pattern; the
    /// device index must lie in 0 through 31.
    /// </summary>
    public void Validate()
    {
        if (Version != BindingVersion || !Uuid.IsMatch(SessionId ?? "")
            || !Digest.IsMatch(NonceSha256 ?? "")
            || ExpectedDeviceIndex is < 0 or > 31)
            throw new IOException("Invalid Standard session binding.");
    }

    public static StandardSessionBinding Read(JsonElement value)
    {
        BrowserConnectionClient.Unique(value);
        BrowserConnectionClient.Fields(value, "version", "sessionId",
            "nonceSha256", "expectedDeviceIndex");
        // A numeric index that is fractional or outside the Int32 range is rejected here with
        // IOException.
        if (!value.GetProperty("expectedDeviceIndex").TryGetInt32(out int ordinal))
            throw new IOException("Invalid Standard session ordinal.");
        var binding = new StandardSessionBinding(
            value.GetProperty("version").GetString(),
            value.GetProperty("sessionId").GetString(),
            value.GetProperty("nonceSha256").GetString(), ordinal);
        binding.Validate();
        return binding;
    }

    public static StandardSessionBinding FromPairing(JsonElement pairing)
    {
        BrowserConnectionClient.Unique(pairing);
        if (pairing.GetProperty("schemaVersion").GetString() !=
                "certification-pairing-v3"
            || pairing.GetProperty("profileVersion").GetString() !=
                "standard_v2"
            || pairing.GetProperty("evidenceFormat").GetString() !=
                "standard-run-v5"
            || pairing.GetProperty("adapterVersion").GetString() !=
                "standard-run-v5-to-diagnostic-v1.0"
            || pairing.GetProperty("platform").GetString() != "windows")
            throw new IOException("Session-bound pairing required.");
        var nonce = pairing.GetProperty("nonce").GetString();
        // The pairing nonce must itself be 64 lowercase hex characters before it is hashed again.
        if (!Digest.IsMatch(nonce ?? "") || !pairing.GetProperty("expectedDeviceIndex")
            .TryGetInt32(out int ordinal))
            throw new IOException("Invalid pairing binding.");
        // Stores the lowercase hex SHA-256 of the nonce's UTF-8 bytes, which matches the Digest
        // pattern; the raw nonce is not kept in the binding.
        var binding = new StandardSessionBinding(BindingVersion,
            pairing.GetProperty("sessionId").GetString(),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nonce!)))
                .ToLowerInvariant(), ordinal);
        binding.Validate();
        return binding;
    }

    public static void Require(JsonElement value, StandardSessionBinding expected)
    {
        expected.Validate();
        // Record equality compares all four positional properties, so a change in any one of them
        // throws.
        if (Read(value) != expected) throw new IOException("Standard session binding changed.");
    }

    public override string ToString() =>
        "Session-bound Standard expectation; identifiers omitted";
}
