/*
 * Enumerations describing seller workflow state: overall phase, local activity, attempt outcome,
 * sharing state, per-stage status, and blockers for the sharing preview.
 */
namespace GpuWindows;

/// <summary>
/// Members take values from 0 upward in declared order, so any numeric comparison of phases follows
/// this sequence.
/// </summary>
public enum SellerWorkflowPhase
{
    NotConnected,
    Connected,
    Running,
    UploadPending,
    ServerAccepted,
    IssuancePending,
    IssuedAwaitingListing,
    Published,
    ReportUnavailable
}

public enum SellerLocalActivity { None, Running, UploadPending }
public enum SellerAttemptOutcome { None, ChecksCompleted, Mismatch, Incomplete, Unavailable }
public enum SellerSharingState
{
    None, Preparing, Local, Uploading, Received, Uncertain, Stopping
}

public enum SellerStageStatus { NotConnected, Unavailable, NotStarted, Current, Completed, Pending }
public enum SharingPreviewBlocker
{
    DisclosureUnapproved,
    ConsentRequired,
    TransportNotImplemented
}
