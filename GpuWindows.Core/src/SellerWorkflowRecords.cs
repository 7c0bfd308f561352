/*
 * Immutable records that carry seller workflow data: identifiers tying a session to a listing, an
 * authoritative status snapshot, and text for showing stages and progress.
 */
namespace GpuWindows;

public sealed record SellerLocalPresentation(
    string Headline,
    string Detail,
    string NextStep,
    string PrimaryAction,
    int CurrentStage,
    IReadOnlyList<SellerStage> Stages)
{
    /// <summary>
    /// Always false, whatever the stage or upload state.
    /// </summary>
    public bool CanStartVerification => false;
    public string? UploadStatus { get; init; }
    public bool UploadNeedsReview { get; init; }
    /// <summary>
    /// Unlike the other members, this one has a setter, so it can change after construction.
    /// </summary>
    public string? LocalOutcomeSummary { get; set; }
}

public sealed record SellerWorkflowBinding(
    Guid SessionId,
    Guid ListingId,
    Guid? ExpectedResultId = null)
{
    /// <summary>
    /// Returns fixed text instead of the generated record output, so the ids are left out of string
    /// conversion.
    /// </summary>
    public override string ToString() => "Seller workflow binding";
}

public sealed record SellerAuthoritativeWorkflow(
    Guid SessionId,
    Guid ListingId,
    string SessionStatus,
    Guid? ResultId = null,
    string? ResultValidationStatus = null,
    Guid? SessionCertificateId = null,
    string? SessionCertificateStatus = null,
    Guid? LinkedCertificateId = null,
    string? LinkedCertificateStatus = null,
    bool SessionCertificateFundingEligible = false)
{
    /// <summary>
    /// Fixed text here too, so ids and statuses are left out of string conversion.
    /// </summary>
    public override string ToString() => "Seller workflow status context";
}

public sealed record SellerWorkflowProgress(
    SellerWorkflowPhase Phase,
    string Status,
    string Detail)
{
    public bool CanStartVerification => false;
    /// <summary>
    /// For Status "Uploading" and Detail "2 of 3", this gives "Uploading: 2 of 3".
    /// </summary>
    public override string ToString() => $"{Status}: {Detail}";
}
