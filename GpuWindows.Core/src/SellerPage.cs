using System.Collections.Generic;

namespace GpuWindows;

/// <summary>
/// One sequential segment of the client-orchestrated seller journey. Every instance is a local,
/// unsigned UI signal; no current or blocked state asserts website approval or grants entitlement.
/// </summary>
public sealed record SellerStage(string Title, SellerStageStatus Status, string Detail)
{
    /// <summary>
    /// Titles are matched as exact strings, so renaming a stage changes its label to the generic
    /// wording. Any status not listed reads "Not confirmed" rather than a positive state, and
    /// Completed never says more than that the step was recorded locally.
    /// </summary>
    public string StatusText => Status switch
    {
        SellerStageStatus.NotConnected => "Not connected",
        SellerStageStatus.Unavailable => "Unavailable",
        SellerStageStatus.NotStarted => "Not started",
        SellerStageStatus.Current => Title == "Review results" ? "Needs review" : "In progress",
        SellerStageStatus.Completed => Title switch
        {
            // Never let a green segment imply that the website or an operator has accepted the
            // listing or granted entitlement. Completion at the run stage is only a terminal,
            // local attempt/evidence outcome.
            "Connect listing" => "Connected for this session",
            "Run verification" => "Attempt saved",
            _ => "Local step recorded"
        },
        // Any sign-in or publish reconciliation that follows a report is a website operation,
        // not proof that the seller may publish or that review passed.
        SellerStageStatus.Pending => "Website confirmation pending",
        _ => "Not confirmed"
    };
}

/// <summary>Local readiness signal for the seller controls and the journey stages.</summary>
public sealed record SellerReadiness(
    bool CanStartVerification,
    string PrimaryAction,
    string Status,
    string Blocker,
    IReadOnlyList<SellerStage> Stages);

/// <summary>
/// Untrusted, same-session UI state. None is signed, tamper-proof, or a website outcome; the
/// server derives listed status, review, publication, licensing, and entitlement independently.
/// </summary>
public sealed record SellerLocalContext(
    bool Connected = false,
    bool Running = false,
    SellerAttemptOutcome Outcome = SellerAttemptOutcome.None,
    SellerSharingState Sharing = SellerSharingState.None,
    bool SameAttemptConnection = false,
    bool Historical = false);
