/*
 * Builds a local, read-only preview of a private evidence share, and records a digest of the exact
 * set of nine artifact descriptors the preview covers. Create checks the destination, title,
 * package size and every descriptor, then stores the manifest digest and a disclosure only if that
 * disclosure is approved and its text is safe. Acknowledge and Blocker track consent on top of
 * that disclosure, while MatchesEvidence later checks whether a fresh descriptor set hashes to the
 * stored manifest. Submission stays disabled through constant properties.
 */
using System.Security.Cryptography;
using System.Text;

namespace GpuWindows;

/// <summary>
/// Returns fixed text so the record's generated ToString, which would print the name, size and
/// digest, is never used.
/// </summary>
public sealed record SharingEvidenceFile(string Name, long Bytes, string Sha256)
{
    public override string ToString() => "Private sharing evidence descriptor";
}

public sealed record SharingDisclosure(string Version, string RetentionAndDeletion, bool ProductApproved)
{
    public override string ToString() => "Private sharing disclosure";
}

public readonly record struct SharingGpuIdentity(bool HasUuid, bool HasBoardSerial, bool HasVbios);

public sealed class PrivateSharingPreview
{
    /// <summary>
    /// Wraps the static array read-only so callers cannot change the required names.
    /// </summary>
    public static IReadOnlyList<string> LogicalFiles => Array.AsReadOnly(names);
    public static IReadOnlyList<string> DataCategories => Array.AsReadOnly(categories);
    /// <summary>
    /// The nine artifacts a package must contain, one descriptor each.
    /// </summary>
    private static readonly string[] names = { "standard.json", "definition.json", "screening.events.jsonl", "compute.wgsl", "standard-numeric.wgsl", "standard-render.wgsl", "strong-memory.wgsl", "sustained.wgsl", "SHA256SUMS" };
    private static readonly string[] categories = { "GPU and driver details", "Test measurements and recorded telemetry", "Test timing and execution status", "Package and selected GPU bindings", "Private session linkage", "Test definitions, shaders and integrity checksums" };
    /// <summary>
    /// Uppercase hex SHA-256 of the sorted manifest lines.
    /// </summary>
    private readonly string manifestIdentity;
    /// <summary>
    /// Null when no approved disclosure was supplied; consent and the blocker state depend on it.
    /// </summary>
    private readonly string? disclosureIdentity;
    private bool acknowledged;
    /// <summary>
    /// The package cap also limits the sum of all descriptors except the events file, which has its
    /// own 128 MiB cap.
    /// </summary>
    public const long MaximumPackageBytes = 16L * 1024 * 1024;
    public const long MaximumArtifactBytes = 8L * 1024 * 1024;
    public const long MaximumEventsBytes = 128L * 1024 * 1024;

    private PrivateSharingPreview(
        string listing, long bytes, string manifest, SharingDisclosure? disclosure,
        SharingGpuIdentity? identity)
    {
        (ListingTitle, SerializedPackageBytes, manifestIdentity,
         ReviewedDisclosureVersion, ReviewedRetentionAndDeletion, disclosureIdentity) =
            (listing, bytes, manifest, disclosure?.Version, disclosure?.RetentionAndDeletion,
             disclosure is null ? null : Hash(disclosure.Version + "\n" + disclosure.RetentionAndDeletion));
        // Lists only the identifiers that were observed. For example, HasUuid and HasVbios give
        // "GPU identity observations sent privately: capture source, GPU UUID, firmware version
        // (VBIOS)."
        if (identity is SharingGpuIdentity observed)
        {
            List<string> terms = ["capture source"];
            if (observed.HasUuid)
            {
                terms.Add("GPU UUID");
            }
            if (observed.HasBoardSerial)
            {
                terms.Add("board serial");
            }
            if (observed.HasVbios)
            {
                terms.Add("firmware version (VBIOS)");
            }
            GpuIdentityDisclosure = "GPU identity observations sent privately: " + string.Join(", ", terms) + ".";
        }
    }

    public string ListingTitle { get; }
    public string? ReviewedDisclosureVersion { get; }
    public string? ReviewedRetentionAndDeletion { get; }
    public string GpuIdentityDisclosure { get; }
    public string Destination => "https://alratix.com";
    public long SerializedPackageBytes { get; }
    public bool RetainsLocalOriginals => true;
    public bool BuysReport => false;
    public bool PublishesListing => false;
    /// <summary>
    /// Consent needs both an approved disclosure and an acknowledgement made after it.
    /// </summary>
    internal bool HasReviewedConsent => disclosureIdentity is not null && acknowledged;
    public bool SubmissionEnabled => false;
    /// <summary>
    /// Without an approved disclosure, consent is never reached; with consent, the remaining
    /// blocker is the transport.
    /// </summary>
    public SharingPreviewBlocker Blocker => disclosureIdentity is null
        ? SharingPreviewBlocker.DisclosureUnapproved
        : acknowledged ? SharingPreviewBlocker.TransportNotImplemented : SharingPreviewBlocker.ConsentRequired;
    public string Notice => "Share results privately with AlraTix for the selected listing. Original files stay on this computer. Sharing does not buy a report or show results on a public listing.";

    public override string ToString() => "Private sharing preview — local preparation; submission disabled";

    // Manifest digest is the exact LF-joined NAME:BYTES:SHA256 binding.
    public static PrivateSharingPreview Create(
        string trustedOrigin, string listingTitle, IEnumerable<SharingEvidenceFile> files,
        long serializedPackageBytes, SharingDisclosure? disclosure = null, SharingGpuIdentity? identity = null)
    {
        if (trustedOrigin != "https://alratix.com")
        {
            throw new IOException("Untrusted sharing destination.");
        }
        // The title must be non-blank, at most 240 characters and free of control or format
        // characters; package bytes must be from 1 to 16 MiB.
        if (!SafeText(listingTitle, 240) || serializedPackageBytes is <= 0 or > PrivateSharingPreview.MaximumPackageBytes)
        {
            throw new IOException("Invalid sharing preview.");
        }
        ArgumentNullException.ThrowIfNull(files);
        // Takes at most one more than the required count, so an extra descriptor is detected
        // without enumerating a long or endless sequence.
        SharingEvidenceFile?[] observed = files.Take(PrivateSharingPreview.LogicalFiles.Count + 1).ToArray();
        // Rejects the set unless it has exactly nine non-null entries with distinct, listed names,
        // positive sizes and lowercase digests. Each file must fit its cap (SHA256SUMS 8 KiB), and
        // the non-events total must stay within 16 MiB.
        if (observed.Length != PrivateSharingPreview.LogicalFiles.Count
            || observed.Any(static file => file is null)
            || observed.Select(static file => file!.Name).Distinct(StringComparer.Ordinal).Count() != PrivateSharingPreview.LogicalFiles.Count
            || observed.Any(file => !PrivateSharingPreview.LogicalFiles.Contains(file!.Name, StringComparer.Ordinal) || file.Bytes <= 0
                || !Digest(file.Sha256) || file.Bytes > (file.Name == "screening.events.jsonl"
                    ? PrivateSharingPreview.MaximumEventsBytes : file.Name == "SHA256SUMS" ? 8L * 1024 : PrivateSharingPreview.MaximumArtifactBytes)
                || observed.Where(static file => file!.Name != "screening.events.jsonl").Sum(static file => file!.Bytes) > PrivateSharingPreview.MaximumPackageBytes))
        {
            throw new IOException("Exact bounded Standard artifacts required.");
        }
        // Ordinal sorting makes the digest independent of the order in which the descriptors
        // arrive.
        string digest = Hash(string.Join("\n", observed.OrderBy(static f => f!.Name, StringComparer.Ordinal).Select(static f => $"{f!.Name}:{f.Bytes}:{f.Sha256}")));
        // An unapproved disclosure, or one with unsafe text, is dropped, which leaves the preview
        // at DisclosureUnapproved.
        SharingDisclosure? reviewed = disclosure is not null && disclosure.ProductApproved && SafeText(disclosure.Version, 160) && SafeText(disclosure.RetentionAndDeletion, 2000) ? disclosure : null;
        return new PrivateSharingPreview(listingTitle, serializedPackageBytes, digest, reviewed, identity);
    }

    /// <summary>
    /// Passing false revokes consent, and passing true without an approved disclosure still leaves
    /// it false.
    /// </summary>
    public void Acknowledge(bool value) => acknowledged = value && disclosureIdentity is not null;

    /// <summary>
    /// Repeats the count, name and digest checks but not the size caps, and returns false instead
    /// of throwing; any change in a name, size or digest changes the recomputed hash.
    /// </summary>
    public bool MatchesEvidence(IEnumerable<SharingEvidenceFile>? files)
    {
        if (files is null)
        {
            return false;
        }
        SharingEvidenceFile?[] observed = files.Take(PrivateSharingPreview.LogicalFiles.Count + 1).ToArray();
        return observed.Length == PrivateSharingPreview.LogicalFiles.Count
            && observed.All(file => file is not null && PrivateSharingPreview.LogicalFiles.Contains(file.Name, StringComparer.Ordinal) && Digest(file.Sha256) && file.Bytes > 0)
            && observed.Select(static file => file!.Name).Distinct(StringComparer.Ordinal).Count() == PrivateSharingPreview.LogicalFiles.Count
            && Hash(string.Join("\n", observed.OrderBy(static file => file!.Name, StringComparer.Ordinal).Select(static file => $"{file!.Name}:{file.Bytes}:{file.Sha256}"))) == manifestIdentity;
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Lowercase only, matching the digest format the descriptors must use.
    /// </summary>
    private static bool Digest(string? text) => text is { Length: 64 } && text.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Null, blank, overlong text and any control or format character all fail.
    /// </summary>
    private static bool SafeText(string? text, int maximum) => !string.IsNullOrWhiteSpace(text) && text.Length <= maximum && !text.Any(static c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format);
}

/// <summary>
/// Carries the specific failure reason, while the message always states that the originals are
/// retained.
/// </summary>
public sealed class PrivateUploadPreparationException : IOException
{
    public PrivateUploadPreparationException(PrivateSharingFailure failure) : base("Private upload preparation stopped; originals are retained.") => Failure = failure;
    public PrivateSharingFailure Failure { get; }
}
