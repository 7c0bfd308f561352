/*
 * Checks pairing import and buyer activation links against fixed sample values. Pairing builds a
 * v1, v2 or v3 pairing field by field, and Expect builds the matching local expectations. Mutated
 * changes or removes one field of a valid v3 pairing, so each refusal differs from the accepted
 * case by one change. Refusal returns the code of the PairingImportException that Validate throws.
 * Link tests parse activation URIs into intents, require the exact text to round-trip, and match
 * returns against the active request and order.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace GpuWindows.Tests;

public class PairingAndLinkTests
{
    /// <summary>
    /// Lowercase UUID that the upload URL embeds; a nil UUID, or a 0 in place of its third group's
    /// leading 4, is refused.
    /// </summary>
    internal const string Session = "3f2a1b4c-5d6e-4f70-8a9b-0c1d2e3f4a5b";
    /// <summary>
    /// Bound pairings are refused when capabilities are null, malformed, list only standard-run-v3,
    /// repeat a format or name another selection version.
    /// </summary>
    internal const string Capabilities = "{\"standardEvidenceFormats\":[\"standard-run-v3\",\"standard-run-v4\"],\"standardDeviceSelectionVersions\":[\"standard-device-selection-v1\"]}";
    /// <summary>
    /// Uppercase hex of nonce length; it is refused as a nonce, so the nonce must be lowercase.
    /// </summary>
    const string UpperHex = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";
    /// <summary>
    /// Each is 64 copies of one hex letter, the length of a SHA-256 hex digest, and distinct per
    /// field.
    /// </summary>
    internal static readonly string Nonce = new('a', 64), Token = new('b', 64), Worker = new('c', 64), Definition = new('d', 64);
    /// <summary>
    /// Fixed clock passed to every validation so expiry results do not depend on the real time.
    /// </summary>
    static readonly DateTimeOffset Now = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);

    internal static JsonObject Pairing(int version, DateTimeOffset expires, int device = 1)
    {
        var pairing = new JsonObject
        {
            ["schemaVersion"] = "certification-pairing-v" + version, ["sessionId"] = Session, ["nonce"] = Nonce,
            ["expiresAt"] = expires.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["uploadUrl"] = $"https://alratix.com/api/v1/certification/sessions/{Session}/evidence", ["uploadToken"] = Token,
            ["profileVersion"] = version == 3 ? "standard_v2" : "standard_v1", ["clientVersion"] = Contract.ClientVersion,
            ["platform"] = "windows", ["executableSha256"] = Worker, ["definitionSha256"] = Definition,
        };
        // Version 1 stops here without evidence format, adapter version or device index, which
        // Validate reports as standard-run-v3 and nulls.
        if (version == 1) return pairing;
        pairing["evidenceFormat"] = version == 2 ? "standard-run-v4" : "standard-run-v5";
        pairing["adapterVersion"] = version == 2 ? "standard-run-v4-to-diagnostic-v1.1" : "standard-run-v5-to-diagnostic-v1.0";
        pairing["expectedDeviceIndex"] = device;
        return pairing;
    }

    internal static PairingExpectations Expect(string profile = "standard_v2", string? capabilities = Capabilities, string? definitionJson = null, string origin = "https://alratix.com") =>
        new(origin, Contract.ClientVersion, Worker, Definition, capabilities, profile, definitionJson);

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, used to pin a definition document by its content.
    /// </summary>
    internal static string Sha(string text) => BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    static byte[] Bytes(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());

    /// <summary>
    /// Fails unless Validate throws PairingImportException and yields its code; the clock defaults
    /// to Now.
    /// </summary>
    static PairingImportError Refusal(byte[] bytes, PairingExpectations expected, DateTimeOffset? now = null) => Assert.Throws<PairingImportException>(() => PairingImport.Validate(bytes, expected, now ?? Now)).Code;

    /// <summary>A valid v3 pairing with one field replaced by raw JSON, or removed when raw is null.</summary>
    static PairingImportError Mutated(string? field, string? raw, PairingExpectations? expected = null)
    {
        var pairing = Pairing(3, Now.AddMinutes(10));
        // Parsing raw text lets a field take another JSON type; a null field leaves the pairing
        // valid so only the expectations differ.
        if (field is not null) { if (raw is null) pairing.Remove(field); else pairing[field] = JsonNode.Parse(raw); }
        return Refusal(Bytes(pairing), expected ?? Expect());
    }

    [Fact]
    public void Validate_AcceptsUnboundV1PairingWithFractionalExpiry()
    {
        var pairing = Pairing(1, Now);
        // The half second is kept in ExpiresAt, and a v1 pairing is accepted with null
        // capabilities.
        pairing["expiresAt"] = "2030-01-01T00:10:00.5Z";

        var result = PairingImport.Validate(Bytes(pairing), Expect("standard_v1", capabilities: null), Now);

        Assert.Equal(Now.AddMinutes(10).AddMilliseconds(500), result.ExpiresAt);
        Assert.Equal(("standard-run-v3", (string?)null, (int?)null, "standard_v1"), (result.EvidenceFormat, result.AdapterVersion, result.ExpectedDeviceIndex, result.ProfileVersion));
        Assert.Equal("Pairing imported; listing connection and verification remain unavailable.", result.Status);
    }

    [Theory]
    [InlineData(2, "standard_v1", "standard-run-v4", "standard-run-v4-to-diagnostic-v1.1", "Standard v4 pairing imported for GPU 5;")]
    [InlineData(3, "standard_v2", "standard-run-v5", "standard-run-v5-to-diagnostic-v1.0", "Session-bound Standard pairing imported for GPU 5;")]
    public void Validate_AcceptsDeviceBoundPairing(int version, string profile, string format, string adapter, string status)
    {
        // GetValueOrDefault(-1) turns a missing index into a value the tuple cannot match.
        var result = PairingImport.Validate(Bytes(Pairing(version, Now.AddMinutes(10), device: 5)), Expect(profile), Now);

        Assert.Equal((format, adapter, 5, profile), (result.EvidenceFormat, result.AdapterVersion, result.ExpectedDeviceIndex.GetValueOrDefault(-1), result.ProfileVersion));
        Assert.StartsWith(status, result.Status);
    }

    [Fact]
    public void ValidateFile_ReadsAbsoluteFileOfAtMostMaximumBytes()
    {
        var path = Path.GetTempFileName();
        try
        {
            var json = Pairing(1, Now.AddMinutes(10)).ToJsonString();
            // ASCII JSON, space padding and no byte order mark put the file at exactly
            // MaximumBytes; one byte more is SizeLimit through both the file and the byte path.
            File.WriteAllText(path, json.PadRight(PairingImport.MaximumBytes), new UTF8Encoding(false));
            Assert.Equal(Now.AddMinutes(10), PairingImport.ValidateFile(path, Expect("standard_v1"), Now).ExpiresAt);

            File.WriteAllText(path, json.PadRight(PairingImport.MaximumBytes + 1), new UTF8Encoding(false));
            Assert.Equal(PairingImportError.SizeLimit, Assert.Throws<PairingImportException>(() => PairingImport.ValidateFile(path, Expect("standard_v1"), Now)).Code);
            Assert.Equal(PairingImportError.SizeLimit, Refusal(File.ReadAllBytes(path), Expect("standard_v1")));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ValidateFile_RefusesRelativeUncOrMissingPath()
    {
        // A fresh GUID folder under the temp directory gives an absolute path that does not exist.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "pairing.json");
        // A relative name, a UNC-style path and an absent file all give FileUnavailable.
        foreach (var path in new[] { "pairing.json", "//server/share/pairing.json", missing })
            Assert.Equal(PairingImportError.FileUnavailable, Assert.Throws<PairingImportException>(() => PairingImport.ValidateFile(path, Expect(), Now)).Code);
    }

    /// <summary>
    /// Rows: a non-object root, truncated JSON, a repeated property, deep nesting and a numeric
    /// schema version, all InvalidSchema rather than a version error.
    /// </summary>
    [Theory]
    [InlineData("[1]")]
    [InlineData("{\"schemaVersion\":\"certification-pairing-v1\"")]
    [InlineData("{\"schemaVersion\":\"certification-pairing-v1\",\"schemaVersion\":\"certification-pairing-v1\"}")]
    [InlineData("{\"schemaVersion\":\"certification-pairing-v1\",\"x\":{\"a\":{\"b\":{\"c\":[1]}}}}")]
    [InlineData("{\"schemaVersion\":1}")]
    public void Validate_RefusesMalformedDocumentAsInvalidSchema(string json) =>
        Assert.Equal(PairingImportError.InvalidSchema, Refusal(Encoding.UTF8.GetBytes(json), Expect()));

    /// <summary>
    /// One bad field each: uppercase nonce, nil or wrong-version session id, offset instead of Z, a
    /// nonexistent date, index 32, a string index, null platform, an unknown member, a missing
    /// adapter version.
    /// </summary>
    [Theory]
    [InlineData("nonce", "\"" + UpperHex + "\"")]
    [InlineData("sessionId", "\"00000000-0000-0000-0000-000000000000\"")]
    [InlineData("sessionId", "\"3f2a1b4c-5d6e-0f70-8a9b-0c1d2e3f4a5b\"")]
    [InlineData("expiresAt", "\"2030-01-01T00:10:00+00:00\"")]
    [InlineData("expiresAt", "\"2030-02-30T00:10:00Z\"")]
    [InlineData("expectedDeviceIndex", "32")]
    [InlineData("expectedDeviceIndex", "\"1\"")]
    [InlineData("platform", "null")]
    [InlineData("debug", "true")]
    [InlineData("adapterVersion", null)]
    public void Validate_RefusesMalformedFieldAsInvalidSchema(string field, string? raw) =>
        Assert.Equal(PairingImportError.InvalidSchema, Mutated(field, raw));

    /// <summary>
    /// Well-formed but unexpected values give UnsupportedVersion; the last row leaves the pairing
    /// untouched and only expects standard_v1, so a profile mismatch counts too.
    /// </summary>
    [Theory]
    [InlineData("schemaVersion", "\"certification-pairing-v4\"", "standard_v2")]
    [InlineData("evidenceFormat", "\"standard-run-v4\"", "standard_v2")]
    [InlineData("profileVersion", "\"standard_v1\"", "standard_v2")]
    [InlineData("clientVersion", "\"0.0.9\"", "standard_v2")]
    [InlineData("platform", "\"linux\"", "standard_v2")]
    [InlineData(null, null, "standard_v1")]
    public void Validate_RefusesOtherVersionsOrProfile(string? field, string? raw, string expectedProfile) =>
        Assert.Equal(PairingImportError.UnsupportedVersion, Mutated(field, raw, Expect(expectedProfile)));

    [Fact]
    public void Validate_RequiresPinnedWorkerAndDefinition()
    {
        Assert.Equal(PairingImportError.ArtifactMismatch, Mutated("executableSha256", "\"" + new string('e', 64) + "\""));
        Assert.Equal(PairingImportError.ArtifactMismatch, Mutated("definitionSha256", "\"" + new string('e', 64) + "\""));
        // An expected definition text whose hash is not the pinned Definition is an artifact
        // mismatch even with the pairing untouched.
        Assert.Equal(PairingImportError.ArtifactMismatch, Mutated(null, null, Expect(definitionJson: "{\"profile\":\"standard_v2\"}")));

        // Accepted when the pairing, the expectations and the definition text all agree on the
        // text's hash.
        const string definition = "{\"profile\":\"standard_v2\"}";
        var pinned = Sha(definition);
        var pairing = Pairing(3, Now.AddMinutes(10));
        pairing["definitionSha256"] = pinned;
        var expected = Expect(definitionJson: definition) with { DefinitionSha256 = pinned };
        Assert.Equal("standard_v2", PairingImport.Validate(Bytes(pairing), expected, Now).ProfileVersion);
    }

    /// <summary>
    /// Rows: another session id, plain http, a trailing slash, and a longer host refused even when
    /// the expected origin names it.
    /// </summary>
    [Theory]
    [InlineData("\"https://alratix.com/api/v1/certification/sessions/4f2a1b4c-5d6e-4f70-8a9b-0c1d2e3f4a5b/evidence\"", "https://alratix.com")]
    [InlineData("\"http://alratix.com/api/v1/certification/sessions/" + Session + "/evidence\"", "https://alratix.com")]
    [InlineData("\"https://alratix.com/api/v1/certification/sessions/" + Session + "/evidence/\"", "https://alratix.com")]
    [InlineData("\"https://alratix.com.example/api/v1/certification/sessions/" + Session + "/evidence\"", "https://alratix.com.example")]
    public void Validate_RefusesUploadOutsideSessionEvidencePath(string uploadUrl, string origin) =>
        Assert.Equal(PairingImportError.UntrustedEndpoint, Mutated("uploadUrl", uploadUrl, Expect(origin: origin)));

    [Fact]
    public void Validate_RefusesPairingAtItsExpiry()
    {
        var bytes = Bytes(Pairing(3, Now));
        // Expiry equal to the clock already fails; one tick earlier the same bytes pass, so
        // validity ends strictly before expiresAt.
        Assert.Equal(PairingImportError.Expired, Refusal(bytes, Expect(), Now));
        Assert.Equal(Now, PairingImport.Validate(bytes, Expect(), Now.AddTicks(-1)).ExpiresAt);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{")]
    [InlineData("{\"standardEvidenceFormats\":[\"standard-run-v3\"],\"standardDeviceSelectionVersions\":[\"standard-device-selection-v1\"]}")]
    [InlineData("{\"standardEvidenceFormats\":[\"standard-run-v4\",\"standard-run-v4\"],\"standardDeviceSelectionVersions\":[\"standard-device-selection-v1\"]}")]
    [InlineData("{\"standardEvidenceFormats\":[\"standard-run-v4\"],\"standardDeviceSelectionVersions\":[\"standard-device-selection-v2\"]}")]
    public void Validate_BoundPairingNeedsWorkerStandardCapabilities(string? capabilities) =>
        Assert.Equal(PairingImportError.UnsupportedCapability, Mutated(null, null, Expect(capabilities: capabilities)));

    const string Order = "9b1deb4d-3b7d-4bad-9bdd-2b0d7b3dcb6d", Request = "1c6f2e1a-8d4b-4c3e-9f2a-7b6d5e4c3b2a";

    [Fact]
    public void Parse_AcceptsPlainCheckLinkAndRoundTripsIt()
    {
        // No order or request, and Uri rebuilds the exact input.
        var intent = BuyerActivation.Parse("alratix://buyer/check");

        Assert.Equal(new BuyerActivationIntent(null, null), intent);
        Assert.Equal("alratix://buyer/check", intent.Uri);
    }

    [Theory]
    [InlineData("alratix://buyer/check?order=" + Order, Order, null)]
    [InlineData("alratix://buyer/return?request=" + Request + "&order=" + Order, Order, Request)]
    public void Parse_AcceptsOrderAndReturnLinksAndRoundTripsThem(string link, string order, string? request)
    {
        var intent = BuyerActivation.Parse(link);

        Assert.Equal(new BuyerActivationIntent(Guid.Parse(order), request is null ? null : Guid.Parse(request)), intent);
        // IsReturn follows whether a request id is present.
        Assert.Equal(request is not null, intent.IsReturn);
        Assert.Equal(link, intent.Uri);
    }

    /// <summary>
    /// Refused: uppercase scheme, trailing slash, newline, uppercase or braced GUID, nil order, a
    /// non-ASCII suffix, a return without order, a repeated order, and padding past MaximumBytes.
    /// </summary>
    public static TheoryData<string> RefusedLinks => new()
    {
        "ALRATIX://buyer/check",
        "alratix://buyer/check/",
        "alratix://buyer/check\n",
        "alratix://buyer/check?order=" + Order.ToUpperInvariant(),
        "alratix://buyer/check?order={" + Order + "}",
        "alratix://buyer/check?order=00000000-0000-0000-0000-000000000000",
        "alratix://buyer/check?order=" + Order + "é",
        "alratix://buyer/return?request=" + Request,
        "alratix://buyer/return?request=" + Request + "&order=" + Order + "&order=" + Order,
        "alratix://buyer/check" + new string(' ', BuyerActivation.MaximumBytes),
    };

    [Theory]
    [MemberData(nameof(RefusedLinks))]
    public void Parse_RefusesOtherLinks(string link) => Assert.Throws<IOException>(() => BuyerActivation.Parse(link));

    [Fact]
    public void MatchesReturn_RequiresReturnForActiveRequestAndExpectedOrder()
    {
        // True only when the intent's request equals the active request and its order equals the
        // expected one; a null expected order, other ids or a non-return intent give false.
        Guid order = Guid.Parse(Order), request = Guid.Parse(Request);
        var back = new BuyerActivationIntent(order, request);

        Assert.True(BuyerActivation.MatchesReturn(back, request, order));
        Assert.False(BuyerActivation.MatchesReturn(back, request, null));
        Assert.False(BuyerActivation.MatchesReturn(back, Guid.NewGuid(), order));
        Assert.False(BuyerActivation.MatchesReturn(back, request, Guid.NewGuid()));
        Assert.False(BuyerActivation.MatchesReturn(new BuyerActivationIntent(order, null), request, order));
    }
}
