/*
 * Parses the links that open the buyer GPU check and holds a short-lived connection grant whose
 * upload token is wiped on dispose. It also checks the local worker package, its capability report
 * and the observation file it writes. Parse yields an intent, and a grant supplies the device and
 * challenge that Arguments passes to the worker. ValidateObservation then checks the worker's
 * output against that same grant. Most failures raise BuyerGpuConnectionException carrying a
 * recovery step, whose message text comes from BuyerRecoveryText.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GpuWindows;

public sealed partial record BuyerActivationIntent(Guid? OrderId, Guid? RequestId) { public string Uri => IsReturn ? $"alratix://buyer/return?request={RequestId:D}&order={OrderId:D}" : OrderId is { } order ? $"alratix://buyer/check?order={order:D}" : "alratix://buyer/check"; }
public sealed partial record BuyerActivationIntent { public bool IsReturn => RequestId is not null; }
/// <summary>The user text for each buyer recovery step.</summary>
public static class BuyerRecoveryText
{
    /// <summary>
    /// The returned text also becomes the Message of BuyerGpuConnectionException; any recovery
    /// value without its own arm gets the connectivity message.
    /// </summary>
    public static string Repair(BuyerGpuRecovery recovery) => recovery switch
    {
        BuyerGpuRecovery.Reconnect => "This connection expired or was cancelled. Connect to the order again in the browser.",
        BuyerGpuRecovery.Recapture => "The identifiers were not accepted. Read the GPU identifiers again, then review and send them.",
        BuyerGpuRecovery.CheckClock => "This computer's date or time looks wrong. Set the clock automatically, then read the identifiers again.",
        BuyerGpuRecovery.Wait => "Too many attempts. Wait a few minutes, then try again.",
        BuyerGpuRecovery.UpdatePackage => "This app package cannot check a received GPU. Install the current reviewed package, then try again.",
        BuyerGpuRecovery.CheckDriver => "The GPU could not be read. Check that it is connected and its driver is installed, then retry GPU discovery.",
        BuyerGpuRecovery.SelectGpu => "The GPU list changed or another GPU was selected. Choose the GPU that came with this order.",
        _ => "AlraTix could not be reached. Check your internet connection, then try again.",
    };
}
public static class BuyerActivation
{
    /// <summary>
    /// Compared with the character count, but since only ASCII characters pass the next check,
    /// characters and bytes are the same here.
    /// </summary>
    public const int MaximumBytes = 256;
    public static BuyerActivationIntent Parse(string value)
    {
        // Non-ASCII and control characters are rejected before any prefix test, so the exact
        // ordinal comparisons below only ever see printable ASCII.
        if (value.Length > MaximumBytes || value.Any(c => c > 127 || char.IsControl(c))) throw new IOException("Invalid GPUVerify opening link.");
        // The round-trip comparison requires the canonical lowercase hyphenated form, so uppercase
        // hex or braced text is rejected even though TryParseExact accepted it; Guid.Empty is
        // rejected too.
        static Guid Id(string text) { if (!Guid.TryParseExact(text, "D", out var id) || id == Guid.Empty || id.ToString("D") != text) throw new IOException("Invalid GPUVerify opening context."); return id; }
        if (value == "alratix://buyer/check") return new(null, null);
        // 28 is the length of the check-with-order prefix, so the slice is exactly the order text;
        // any extra parameter after it makes Id throw.
        if (value.StartsWith("alratix://buyer/check?order=", StringComparison.Ordinal)) return new(Id(value[28..]), null);
        if (value.StartsWith("alratix://buyer/return?request=", StringComparison.Ordinal))
        {
            // Slices past the 31-character return prefix; the request comes first and the order
            // second, matching the record's (OrderId, RequestId) order. For example "R&order=O"
            // splits into ["R","O"], while a repeated "&order=" gives three parts and falls
            // through to the throw.
            var parts = value[31..].Split("&order="); if (parts.Length == 2) return new(Id(parts[1]), Id(parts[0]));
        }
        throw new IOException("Invalid GPUVerify opening link.");
    }
    /// <summary>
    /// Holds only for a return link whose request is the one in progress and whose order equals the
    /// expected one; a null expected order never matches.
    /// </summary>
    public static bool MatchesReturn(BuyerActivationIntent intent, Guid activeRequest, Guid? expectedOrder) { return intent.IsReturn && intent.RequestId == activeRequest && expectedOrder is not null && intent.OrderId == expectedOrder; }
    public static Uri SavedComparison(Guid order, Guid attempt)
    {
        // Empty identifiers throw here, so neither a grant's OrderUri nor BuyerComparisonReturn
        // can build a link without both ids.
        if (order == Guid.Empty || attempt == Guid.Empty) throw new IOException("Saved comparison context unavailable.");
        return new Uri($"https://alratix.com/dashboard/orders/{order:D}?gpuCheck={attempt:D}#buyer-gpu-check-title");
    }
}
/// <summary>
/// Opens the saved comparison at most once per instance. The flag is set only after the link is
/// built, so a throw from SavedComparison leaves a retry possible, while a throw from open still
/// counts as attempted.
/// </summary>
public sealed class BuyerComparisonReturn { bool attempted; public bool OpenOnce(Guid order, Guid attempt, Action<Uri> open) { if (attempted) return false; var saved = BuyerActivation.SavedComparison(order, attempt); attempted = true; open(saved); return true; } }
public sealed class BuyerGpuConnectionException(BuyerGpuRecovery recovery) : IOException(BuyerRecoveryText.Repair(recovery)) { public BuyerGpuRecovery Recovery { get; } = recovery; }
public sealed class ConnectedBuyerGpu : IDisposable
{
    /// <summary>
    /// Kept as bytes so Dispose can overwrite them; null marks the grant as disposed.
    /// </summary>
    byte[]? token;
    internal ConnectedBuyerGpu(Guid connection, Guid order, Guid attempt, string title, string gpu, string challenge, string uploadToken, DateTimeOffset expires, int device, Uri uploadUri)
    {
        ConnectionId = connection; OrderId = order; AttemptId = attempt;
        Title = title; GpuLabel = gpu; Challenge = challenge;
        token = Encoding.ASCII.GetBytes(uploadToken);
        ExpiresAt = expires; Device = device; UploadUri = uploadUri;
    }
    public Guid ConnectionId { get; } public Guid OrderId { get; } public Guid AttemptId { get; }
    public string Title { get; } public string GpuLabel { get; } public string Challenge { get; }
    public DateTimeOffset ExpiresAt { get; } public int Device { get; } public Uri UploadUri { get; }
    public Uri OrderUri => BuyerActivation.SavedComparison(OrderId, AttemptId);
    /// <summary>
    /// Each read builds a fresh string from the stored bytes; after Dispose it throws
    /// ObjectDisposedException instead.
    /// </summary>
    internal string UploadToken => token is null ? throw new ObjectDisposedException(nameof(ConnectedBuyerGpu)) : Encoding.ASCII.GetString(token);
    /// <summary>
    /// Zeroes the bytes before dropping the reference; a second call finds null and does nothing.
    /// </summary>
    public void Dispose() { var bytes = token; if (bytes is not null) CryptographicOperations.ZeroMemory(bytes); token = null; }
    /// <summary>
    /// Keeps the identifiers and token out of any text produced by formatting or logging the
    /// object.
    /// </summary>
    public override string ToString() => "Private buyer GPU connection";
}
public static class BuyerGpuIdentity
{
    /// <summary>
    /// The worker must match this hex digest twice: in the package manifest entry and in the hash
    /// of the file on disk.
    /// </summary>
    public const string WorkerSha256 = "43a8f55c22d750f8a85a4b8807ce706e89f5eccda9beba78bbddde656dbd86a6";
    /// <summary>
    /// The worker must list this name in deliveryIdentityVersions and write it as the observation's
    /// schemaVersion.
    /// </summary>
    public const string Format = "gpu-delivery-observation-v1";
    /// <summary>
    /// Measured in UTF-8 bytes of the observation text, checked before parsing.
    /// </summary>
    public const int MaximumObservationBytes = 16 * 1024;
    /// <summary>
    /// Preselects device 0 only when exactly one GPU is listed; -1 leaves the choice to the user.
    /// </summary>
    public static int InitialDeviceIndex(Inventory inventory) => inventory.Devices.Length == 1 ? 0 : -1;
    public static string ResolveWorker(string directory)
    {
        Package package;
        // Only these three exception kinds become UpdatePackage; any other exception from Verify
        // propagates unchanged.
        try { package = Package.Verify(directory); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { throw new BuyerGpuConnectionException(BuyerGpuRecovery.UpdatePackage); }
        // Prefers the buyer-specific worker and falls back to the general one; Single throws if
        // neither entry exists or if the fallback name appears more than once.
        var file = package.Files.SingleOrDefault(f => f.Path == "buyer-gpuverify.exe") ?? package.Files.Single(f => f.Path == "gpuverify.exe");
        var path = Path.Combine(directory, file.Path); Contract.SafePath(path);
        if (file.Sha256 != WorkerSha256 || Contract.Hash(path) != WorkerSha256) throw new BuyerGpuConnectionException(BuyerGpuRecovery.UpdatePackage);
        return path;
    }
    public static void RequireCapabilities(string json)
    {
        using var document = JsonDocument.Parse(json); var root = document.RootElement;
        BrowserConnectionClient.Unique(root);
        // A missing property throws from GetProperty rather than producing the recovery exception;
        // every condition must hold or the package is treated as outdated.
        if (root.GetProperty("schemaVersion").GetString() != "client-version-v1" || root.GetProperty("version").GetString() != Contract.ClientVersion ||
            root.GetProperty("targetOs").GetString() != "windows" || root.GetProperty("targetArch").GetString() != "x86_64" ||
            root.GetProperty("networkUsed").ValueKind != JsonValueKind.False || !root.GetProperty("deliveryIdentityVersions").EnumerateArray().Any(v => v.GetString() == Format))
            throw new BuyerGpuConnectionException(BuyerGpuRecovery.UpdatePackage);
    }
    public static string[] Arguments(ConnectedBuyerGpu grant, string output)
    {
        // Checked before launching so an expired grant never starts a capture.
        if (grant.ExpiresAt <= DateTimeOffset.UtcNow) throw new BuyerGpuConnectionException(BuyerGpuRecovery.Reconnect);
        Contract.SafePath(output);
        // The device index is formatted with the invariant culture so the worker always receives
        // plain digits.
        return ["identity", "--device", grant.Device.ToString(CultureInfo.InvariantCulture), "--challenge", grant.Challenge, "--output", output, "--no-network"];
    }
    public static JsonElement ValidateObservation(string json, ConnectedBuyerGpu grant, DateTimeOffset now)
    {
        if (Encoding.UTF8.GetByteCount(json) > MaximumObservationBytes) throw new BuyerGpuConnectionException(BuyerGpuRecovery.Recapture);
        // Input deeper than MaxDepth throws JsonException while parsing.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 }); var root = document.RootElement;
        BrowserConnectionClient.Unique(root);
        BrowserConnectionClient.Fields(root, "schemaVersion", "challenge", "capturedAt", "deviceIndex", "identity");
        // Expiry is tested against the caller's clock, the same one used for the capture window
        // below.
        if (grant.ExpiresAt <= now) throw new BuyerGpuConnectionException(BuyerGpuRecovery.Reconnect);
        // With now at 12:00, capture times from 11:00 to 12:05 pass; 10:59, 12:06 or an
        // unparseable date string all give CheckClock.
        if (!root.GetProperty("capturedAt").TryGetDateTimeOffset(out var captured) || captured > now.AddMinutes(5) || captured < now.AddHours(-1)) throw new BuyerGpuConnectionException(BuyerGpuRecovery.CheckClock);
        // A wrong challenge or device index means the file belongs to another capture, so the
        // buyer is asked to read again.
        if (root.GetProperty("schemaVersion").GetString() != Format || root.GetProperty("challenge").GetString() != grant.Challenge || root.GetProperty("deviceIndex").GetInt32() != grant.Device)
            throw new BuyerGpuConnectionException(BuyerGpuRecovery.Recapture);
        ValidateIdentity(root.GetProperty("identity"));
        // Cloned because the document is disposed when this method returns, which would invalidate
        // the element otherwise.
        return root.Clone();
    }
    internal static void ValidateIdentity(JsonElement identity)
    {
        BrowserConnectionClient.Fields(identity, "schemaVersion", "trust", "source", "reportedUuid", "reportedSerial", "vbiosVersion");
        // Identity problems raise a plain IOException, not a recovery exception.
        if (identity.GetProperty("schemaVersion").GetString() != "gpu-identity-v1" || identity.GetProperty("trust").GetString() != "unverified_client_reported") throw new IOException("Unsupported identity file.");
        ValidateIdentityLabel(identity.GetProperty("source"));
        // These three fields may be JSON null; any other non-string value fails in SafeLabel.
        foreach (var name in new[] { "reportedUuid", "reportedSerial", "vbiosVersion" })
            if (identity.GetProperty(name).ValueKind != JsonValueKind.Null) ValidateIdentityLabel(identity.GetProperty(name));
    }
    static void ValidateIdentityLabel(JsonElement value)
    {
        var text = SafeLabel(value, 160);
        // Walks the string by index with the string overload, so format characters encoded as
        // surrogate pairs are caught; SafeLabel's per-char test sees only surrogates there.
        if (Enumerable.Range(0, text.Length).Any(i => CharUnicodeInfo.GetUnicodeCategory(text, i) == UnicodeCategory.Format)) throw new IOException("Invalid connection text.");
    }
    internal static string SafeLabel(JsonElement value, int maximum = 240)
    {
        if (value.ValueKind != JsonValueKind.String) throw new IOException("Invalid connection text.");
        var text = value.GetString()!;
        // The length limit counts UTF-16 units; blank text, control characters and format
        // characters are all refused.
        if (string.IsNullOrWhiteSpace(text) || text.Length > maximum || text.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format)) throw new IOException("Invalid connection text.");
        return text;
    }
    /// <summary>
    /// True only for exactly 64 lowercase hex digits, the length of a SHA-256 hex digest; uppercase
    /// fails.
    /// </summary>
    internal static bool Hex(string? value) => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
public sealed record BuyerIdentityField(string Name, string Status, string UnavailableOn);
public sealed record BuyerIdentityResult(Guid Id, DateTimeOffset SubmittedAt, string Status, BuyerIdentityField[] Fields)
{
    /// <summary>
    /// Only the two listed statuses get specific headings; any other value, null included, gives
    /// the partial-comparison heading.
    /// </summary>
    public string Heading => Status switch { "matches_report" => "Reported identifiers match", "mismatch" => "Some reported identifiers differ", _ => "Identity could not be fully compared" };
}
