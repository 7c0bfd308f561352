/*
 * Turns server readbacks, local attempt state and sharing failures into the status text, next
 * steps and four-stage progress shown to a seller, and checks saved Standard run files before they
 * are used. Evaluate works out a workflow phase from a server readback, which must match the
 * expected session and listing. SummarizeAttempt reduces per-component reports to one
 * SellerAttemptOutcome, the kind of Outcome that a SellerLocalContext carries into PresentLocal.
 * PresentRecovery lays a SharingRecoverySummary, rebuilt from a UserRecovery, over the
 * PresentLocal result. StandardBinding parses run and projection JSON, rejects duplicate property
 * names, and throws IOException when versions, device ordinals, selections or adapter fields
 * differ from what the caller expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace GpuWindows;

/// <summary>
/// Recovery wording for one failed or cancelled private-sharing attempt. It is built only through
/// FromRecovery, which maps a UserRecovery back to a failure category and two flags.
/// </summary>
public sealed class SharingRecoverySummary
{
    public PrivateSharingFailure Category { get; }
    /// <summary>
    /// When true, the upload may have reached the server, so every text property switches to
    /// website-review wording, whatever the category.
    /// </summary>
    public bool RequiresWebsiteReview { get; }
    /// <summary>
    /// Set only by the cancellation match in FromRecovery, and that match always passes false for
    /// website review.
    /// </summary>
    public bool WasCancelledBeforeUpload { get; }
    /// <summary>
    /// Recomputed in the constructor from the category and flags rather than kept from the recovery
    /// passed to FromRecovery, so it is the canonical description for this summary.
    /// </summary>
    public UserRecovery Recovery { get; }

    /// <summary>
    /// Unknown or catch-all categories fall through to the generic label. This label also becomes
    /// the heading when there is no website review and no cancellation.
    /// </summary>
    public string CategoryLabel => Category switch
    {
        PrivateSharingFailure.Package => "App package needs attention",
        PrivateSharingFailure.Permissions => "Saved files inaccessible",
        PrivateSharingFailure.Disk => "Local storage is full",
        PrivateSharingFailure.MissingFiles => "A saved file is missing",
        PrivateSharingFailure.InvalidEvidence => "Saved files need review",
        PrivateSharingFailure.ConnectionUnavailable => "Connection unavailable",
        PrivateSharingFailure.Network => "Internet connection failed",
        _ => "Saved attempt needs review",
    };

    /// <summary>
    /// Website review takes precedence over cancellation, and cancellation takes precedence over
    /// the category label.
    /// </summary>
    public string Heading => RequiresWebsiteReview
        ? "Check the website first"
        : (WasCancelledBeforeUpload ? "Private sharing cancelled" : CategoryLabel);

    /// <summary>
    /// Only two states are reported: a cancellation before upload and any category failure both
    /// read as no upload started.
    /// </summary>
    public string UploadState => RequiresWebsiteReview
        ? "The upload outcome is unconfirmed."
        : "No upload started.";

    /// <summary>
    /// Same precedence as Heading. Categories without their own arm, such as MissingFiles or
    /// InvalidEvidence, get the generic review step.
    /// </summary>
    public string FirstStep => RequiresWebsiteReview
        ? "Check this attempt on AlraTix before another submission."
        : (WasCancelledBeforeUpload
            ? "Review the sharing preview when you are ready."
            : Category switch
            {
                PrivateSharingFailure.Package => "Restore the complete matching reviewed app package.",
                PrivateSharingFailure.Permissions => "Ask your Windows administrator to review access without changing the saved files.",
                PrivateSharingFailure.Disk => "Free space on the local drive without deleting the saved test files.",
                PrivateSharingFailure.Network => "Check your internet connection.",
                PrivateSharingFailure.ConnectionUnavailable => "Review this attempt's existing session on AlraTix.",
                _ => "Review the saved attempt details.",
            });

    /// <summary>
    /// Every branch tells the user to keep the originals. Only the category arms differ in whether
    /// a fresh review of sharing or support contact follows.
    /// </summary>
    public string SecondStep => RequiresWebsiteReview
        ? "Keep the originals. Do not rerun the GPU test."
        : (WasCancelledBeforeUpload
            ? "Keep the original evidence on this computer. Nothing is sent automatically."
            : Category switch
            {
                PrivateSharingFailure.Package or PrivateSharingFailure.Disk or PrivateSharingFailure.Network
                    => "Keep the originals, then review sharing for this saved attempt again.",
                PrivateSharingFailure.ConnectionUnavailable
                    => "Keep the originals; reconnecting does not authorize sending this earlier attempt.",
                _ => "Keep the remaining originals and contact support.",
            });

    /// <summary>
    /// Plain text with CRLF line breaks, suitable for copying into a support request. It carries
    /// only the label and state, never evidence content.
    /// </summary>
    public string Text => "GPUVerify sharing help\r\nApp version: 0.1.0-alpha.1\r\nError type: " + CategoryLabel +
        "\r\nState: " + (RequiresWebsiteReview
            ? "Upload outcome unconfirmed; website review required."
            : "Sharing stopped before upload; private evidence is not attached.");

    /// <summary>
    /// The caller's cancellation flag decides which Describe input is used: a fresh
    /// OperationCanceledException for cancellations, otherwise a preparation exception for the
    /// stored category.
    /// </summary>
    private SharingRecoverySummary(
        PrivateSharingFailure category,
        bool requiresWebsiteReview,
        bool cancelledBeforeUpload = false)
    {
        // An out-of-range enum value falls back to the enum's default member, so the label and
        // step switches always see a declared value.
        Category = Enum.IsDefined(category) ? category : default;
        RequiresWebsiteReview = requiresWebsiteReview;
        WasCancelledBeforeUpload = cancelledBeforeUpload;
        // Recovery is computed from Category, which has already been normalized, and not from the
        // raw argument.
        Recovery = cancelledBeforeUpload
            ? PrivateSharingRecovery.Describe(new OperationCanceledException(), false)
            : PrivateSharingRecovery.Describe(
                new PrivateUploadPreparationException(Category), requiresWebsiteReview);
    }

    /// <summary>
    /// Identifies a recovery by comparing it with ==, in a fixed order, against each description
    /// PrivateSharingRecovery.Describe produces for a known case. The first match wins.
    /// </summary>
    public static SharingRecoverySummary FromRecovery(UserRecovery recovery)
    {
        // An upload failure that needs owner review is checked first, so it is never taken for a
        // preparation failure.
        if (recovery == PrivateSharingRecovery.Describe(new PrivateUploadException(), requiresOwnerReview: true))
        {
            return new SharingRecoverySummary(PrivateSharingFailure.SavedEvidence, true);
        }
        if (recovery == PrivateSharingRecovery.Describe(new OperationCanceledException(), requiresOwnerReview: false))
        {
            return new SharingRecoverySummary(
                PrivateSharingFailure.SavedEvidence, false, cancelledBeforeUpload: true);
        }
        // Tries every declared category as a preparation failure without owner review, in the
        // enum's declared order.
        foreach (PrivateSharingFailure category in Enum.GetValues<PrivateSharingFailure>())
        {
            if (recovery == PrivateSharingRecovery.Describe(
                new PrivateUploadPreparationException(category), requiresOwnerReview: false))
            {
                return new SharingRecoverySummary(category, false);
            }
        }
        // Nothing matched, so the most cautious outcome is assumed: the saved-evidence category
        // with website review required.
        return new SharingRecoverySummary(PrivateSharingFailure.SavedEvidence, true);
    }
}

public static class SellerWorkflow
{
    internal const string LegacyConnectionOrigin =
        "https://acceptance.seller-portal.example";
    /// <summary>
    /// Initial readiness before any listing connection. Its stages come from PresentLocal with a
    /// disconnected, idle context, so they stay in step with the normal presentation.
    /// </summary>
    public static SellerReadiness CurrentPackage { get; } = new(
        CanStartVerification: false,
        PrimaryAction: "Connect listing in browser",
        Status: "Not connected to a listing",
        Blocker: "Choose a listing in the browser before starting. Local diagnostics remain available in Advanced.",
        Stages: PresentLocal(new SellerLocalContext(
            false, false, SellerAttemptOutcome.None, SellerSharingState.None, false, false)).Stages);

    /// <summary>
    /// Maps an expected binding and the server's readback to one phase. Server-confirmed state
    /// decides every phase past Connected, and local activity only refines the created-session
    /// case. For example, a created session with activity Running yields Running, but with no
    /// activity it yields Connected.
    /// </summary>
    public static SellerWorkflowProgress Evaluate(
        SellerWorkflowBinding expected,
        SellerAuthoritativeWorkflow? server,
        SellerLocalActivity activity = SellerLocalActivity.None)
    {
        static SellerWorkflowProgress State(
            SellerWorkflowPhase phase, string status, string detail) => new(phase, status, detail);
        // Any empty expected id, missing readback, mismatched session or listing, or status other
        // than created or submitted counts as not connected. No later check runs.
        if (expected.SessionId == Guid.Empty || expected.ListingId == Guid.Empty ||
            expected.ExpectedResultId == Guid.Empty || server is null ||
            server.SessionId != expected.SessionId || server.ListingId != expected.ListingId ||
            server.SessionStatus is not ("created" or "submitted"))
        {
            return State(
                SellerWorkflowPhase.NotConnected,
                "Not connected to a listing",
                "A matching owner-authorized session and listing readback is required.");
        }
        // Anything short of a submitted session with a non-empty result the server accepted,
        // matching the expected result id, stays at or below Connected.
        if (server.SessionStatus != "submitted" ||
            server.ResultId is not { } resultId || resultId == Guid.Empty ||
            server.ResultValidationStatus != "accepted" ||
            (expected.ExpectedResultId is { } expectedResultId && expectedResultId != resultId))
        {
            // Local activity is honoured only while the server still shows the session as created.
            // A submitted session without an accepted result falls to Connected.
            if (server.SessionStatus == "created" && activity == SellerLocalActivity.Running)
            {
                return State(
                    SellerWorkflowPhase.Running,
                    "Verification running",
                    "Local work is in progress; no server result or report has been established.");
            }
            if (server.SessionStatus == "created" && activity == SellerLocalActivity.UploadPending)
            {
                return State(
                    SellerWorkflowPhase.UploadPending,
                    "Upload pending",
                    "The server has not confirmed acceptance of this result.");
            }
            return State(
                SellerWorkflowPhase.Connected,
                "Listing session connected",
                "A matching session was read back; server result acceptance is not established.");
        }
        // A certificate counts only when its id is present and not Guid.Empty. Without one, every
        // accepted result ends in ServerAccepted.
        var hasCertificate = server.SessionCertificateId is { } certificateId && certificateId != Guid.Empty;
        // An issued certificate that is not funding-eligible is treated like a failed or withdrawn
        // one, so it never reaches Published.
        if (hasCertificate &&
            (server.SessionCertificateStatus is "signing_failed" or "suspended" or "revoked" or "superseded" ||
            server.SessionCertificateStatus == "issued" && !server.SessionCertificateFundingEligible))
        {
            return State(
                SellerWorkflowPhase.ReportUnavailable,
                "Report unavailable",
                "The server has not confirmed a currently available, funded report. No listing publication is established.");
        }
        if (hasCertificate && server.SessionCertificateStatus == "pending_signature")
        {
            return State(
                SellerWorkflowPhase.IssuancePending,
                "Report issuance pending",
                "The server has a pending signature; no issued or published report is established.");
        }
        if (hasCertificate && server.SessionCertificateStatus == "issued" &&
            server.SessionCertificateFundingEligible)
        {
            // Published needs the listing's linked certificate to be this session's certificate
            // and to be issued. Otherwise issuance is confirmed but display is still pending.
            return server.LinkedCertificateId == server.SessionCertificateId &&
                server.LinkedCertificateStatus == "issued"
                ? State(
                    SellerWorkflowPhase.Published,
                    "Report shown on listing",
                    "The server confirms this session's issued report is associated with this listing. Measurements remain client-reported and unverified.")
                : State(
                    SellerWorkflowPhase.IssuedAwaitingListing,
                    "Report issued; listing display pending",
                    "Issuance is confirmed, but this report's listing association is not established.");
        }
        // Reached when a certificate exists with a status none of the checks above name, or when
        // there is no certificate at all.
        return State(
            SellerWorkflowPhase.ServerAccepted,
            "Result accepted by server",
            "Result intake is confirmed. Report issuance and listing publication are separate and remain unconfirmed.");
    }

    /// <summary>
    /// Reduces inspected component reports to one outcome by comparing exact outcome strings.
    /// Throws on a null list or a negative planned count.
    /// </summary>
    public static SellerAttemptOutcome SummarizeAttempt(
        IReadOnlyList<ReportPresentation> inspected,
        int plannedComponents,
        bool finalized,
        bool observedMismatch = false)
    {
        ArgumentNullException.ThrowIfNull(inspected);
        ArgumentOutOfRangeException.ThrowIfNegative(plannedComponents);
        // A mismatch wins over every other rule, even when the list is empty, because the caller's
        // flag can report one.
        if (observedMismatch || inspected.Any(item => item.Outcome == "A checked output mismatch was detected"))
        {
            return SellerAttemptOutcome.Mismatch;
        }
        if (inspected.Count == 0)
        {
            return SellerAttemptOutcome.Unavailable;
        }
        // For example, with 3 planned components and 2 inspected reports that both completed, the
        // count check fails and the result is Incomplete. A plan of 0 is always Incomplete once
        // reports exist.
        if (!finalized || plannedComponents == 0 || inspected.Count != plannedComponents ||
            !inspected.All(item => item.Outcome == "Defined checks completed"))
        {
            return SellerAttemptOutcome.Incomplete;
        }
        return SellerAttemptOutcome.ChecksCompleted;
    }

    /// <summary>
    /// Builds headline, detail, next step, primary action, the index of the current stage and four
    /// stages from one local context. The defaults set first are overridden in order by the
    /// historical, running, sharing and failed-outcome rules.
    /// </summary>
    public static SellerLocalPresentation PresentLocal(SellerLocalContext context)
    {
        var terminal = context.Outcome != SellerAttemptOutcome.None;
        // Sharing and running controls apply only to a live connection for this same attempt that
        // is not a historical record.
        var retained = context.Connected && context.SameAttemptConnection && !context.Historical;
        // Received and Uncertain are always shown, even without retention, because the upload may
        // already have happened. Other sharing states are dropped unless the attempt is retained.
        var sharing = context.Sharing is SellerSharingState.Received or SellerSharingState.Uncertain || retained
            ? context.Sharing
            : SellerSharingState.None;
        var running = context.Running && retained;
        var headline = context.Outcome switch
        {
            SellerAttemptOutcome.ChecksCompleted => "Checks completed",
            SellerAttemptOutcome.Mismatch => "A checked output did not match",
            SellerAttemptOutcome.Incomplete => "This attempt is incomplete",
            SellerAttemptOutcome.Unavailable => "A result could not be read",
            _ => context.Connected ? "Ready to prepare verification" : "Connect your listing",
        };
        // Kept so that a terminal attempt can restore its outcome headline after the sharing
        // switch overwrites headline.
        var verificationHeadline = headline;
        var detail = terminal
            ? "Saved on this computer."
            : "Choose your listing in the browser. GPU tests start only after your consent.";
        var nextStep = !terminal
            ? "Save your work and close other GPU apps before starting."
            : retained
                ? "Review the result before deciding whether to share it privately."
                : "Open Test details and measurements to review what the diagnostic recorded.";
        var primary = terminal && retained
            ? "Review and share privately"
            : terminal
                ? "Review saved evidence"
                : context.Connected ? "Start verification" : "Connect listing in browser";
        // Points at the stage array below: 0 connect, 1 run, 2 review, 3 finish. Running is tested
        // first, so a running attempt stays on stage 1 even when terminal.
        var primaryIndex = running ? 1 : terminal ? 2 : context.Connected ? 1 : 0;
        // Historical text is applied before the running check, but running requires retention,
        // which excludes historical, so the two never combine.
        if (context.Historical)
        {
            detail = "Retained local attempt. A new listing connection cannot share it.";
            nextStep = "Review or export the preserved evidence. Do not rerun a GPU test to recover an upload status.";
            primary = "Review saved evidence";
        }
        // Running takes precedence over sharing, so sharing text never appears while a test runs.
        if (running)
        {
            headline = "Verification is running";
            detail = "Keep this window open. Results stay on this computer; Cancel test remains available.";
            nextStep = "Wait for the test to finish, or cancel it. Files from the unfinished test stay on this computer.";
            primary = "Cancel test";
        }
        else if (sharing != SellerSharingState.None)
        {
            (headline, nextStep, primary) = sharing switch
            {
                SellerSharingState.Preparing => (
                    "Checking evidence before sharing",
                    "The privacy preview will open when the files are ready. No upload has started.",
                    "Cancel sharing preparation"),
                SellerSharingState.Local => (
                    "Nothing was uploaded",
                    "Review the preview to share privately.",
                    "Review and share privately"),
                SellerSharingState.Uploading => (
                    "Sharing results privately",
                    "Keep this window open. Cancellation cannot recall data already received.",
                    "Cancel private upload"),
                SellerSharingState.Stopping => (
                    "Stopping private sharing",
                    "Keep this window open until the app reports the upload status. The original files stay on this computer.",
                    "Wait for sharing to stop"),
                SellerSharingState.Received => (
                    "Private upload received",
                    "Check AlraTix for processing status. Server acceptance, report issuance and listing display are unconfirmed.",
                    "Check private result on AlraTix"),
                SellerSharingState.Uncertain => (
                    "Upload outcome is unconfirmed",
                    "Check AlraTix before another submission. Keep the originals and do not rerun the GPU test.",
                    "Check private result on AlraTix"),
                _ => (headline, nextStep, primary),
            };
            // For a finished attempt, the outcome stays as the headline and the sharing message is
            // merged into detail. Local appends it ("Saved on this computer. Nothing was
            // uploaded."), and other states put it first.
            if (terminal)
            {
                var sharingOutcome = headline;
                headline = verificationHeadline;
                detail = sharing == SellerSharingState.Local
                    ? $"{detail} {sharingOutcome}."
                    : $"{sharingOutcome}. {detail}";
            }
            // An upload that was received or is in doubt moves the current stage to the website
            // stage.
            if (sharing is SellerSharingState.Received or SellerSharingState.Uncertain)
            {
                primaryIndex = 3;
            }
        }
        // Failed outcomes always put their review advice before whatever next step was chosen
        // above, including any sharing step.
        if (context.Outcome is SellerAttemptOutcome.Mismatch or SellerAttemptOutcome.Incomplete or SellerAttemptOutcome.Unavailable)
        {
            var issueDetail = context.Outcome == SellerAttemptOutcome.Mismatch
                ? "Review the mismatch details. No passing conclusion is established."
                : context.Outcome == SellerAttemptOutcome.Incomplete
                    ? "Review the incomplete checks and interruption details. No passing conclusion is established."
                    : "Review the retained evidence to find why the result could not be read. No passing conclusion is established.";
            nextStep = $"{issueDetail} {nextStep}";
            // The primary action becomes test review only when no upload is active or done, so
            // upload-related actions are not hidden.
            if (sharing is SellerSharingState.None or SellerSharingState.Local)
            {
                primary = "Review test details";
            }
        }
        // The stage statuses follow the same running, terminal and retained flags as primaryIndex.
        // The website stage is always Pending, because this app never confirms server acceptance
        // or publication.
        var stages = new[]
        {
            new SellerStage(
                "Connect listing",
                context.Connected ? SellerStageStatus.Completed : SellerStageStatus.NotStarted,
                context.Connected
                    ? "Connected for this desktop session."
                    : "Choose your listing in the browser. Earlier uploads do not reconnect it."),
            new SellerStage(
                "Run verification",
                running ? SellerStageStatus.Current : terminal && retained ? SellerStageStatus.Completed : SellerStageStatus.Pending,
                running
                    ? "Listing verification is running. Cancellation remains available."
                    : terminal && retained
                        ? "Attempt retained. Review its outcome; completion does not mean a pass."
                        : "Start the required checks after connecting and consenting. Local diagnostics do not complete the listing workflow."),
            new SellerStage(
                "Review results",
                terminal ? SellerStageStatus.Current : SellerStageStatus.Pending,
                terminal
                    ? (sharing is SellerSharingState.Received or SellerSharingState.Uncertain
                        ? "Review the retained outcome. Check AlraTix for the upload status."
                        : context.Historical ? "Review or export this saved attempt. A new listing connection cannot share it." : retained ? "Review the retained outcome and choose whether to share this attempt privately." : "Review the diagnostic outcome and save a local copy if needed.")
                    : "Review results after the attempt. This app does not issue reports."),
            new SellerStage(
                "Finish on website",
                SellerStageStatus.Pending,
                (sharing is SellerSharingState.Received or SellerSharingState.Uncertain
                    ? nextStep
                    : "Server acceptance, report issuance and listing display remain unconfirmed.")),
        };
        // UploadStatus is null when sharing is None or Local. Only the Uncertain state sets
        // UploadNeedsReview.
        return new SellerLocalPresentation(headline, detail, nextStep, primary, primaryIndex, Array.AsReadOnly(stages))
        {
            UploadStatus = sharing switch
            {
                SellerSharingState.Preparing => "Upload status: not started",
                SellerSharingState.Uploading => "Upload status: in progress",
                SellerSharingState.Stopping => "Upload status: checking after cancellation",
                SellerSharingState.Received => "Upload status: received — check the website",
                SellerSharingState.Uncertain => "Upload status: unconfirmed — check the website",
                _ => null,
            },
            UploadNeedsReview = sharing == SellerSharingState.Uncertain,
        };
    }

    /// <summary>
    /// Starts from PresentLocal and replaces headline, detail, next step and primary action with
    /// recovery wording. Stages and the current stage index are kept from the local result.
    /// </summary>
    public static SellerLocalPresentation PresentRecovery(SellerLocalContext context, UserRecovery recovery)
    {
        var local = PresentLocal(context);
        // A received upload needs no recovery text, so the recovery argument is ignored and the
        // local presentation is returned unchanged.
        if (context.Sharing == SellerSharingState.Received)
        {
            return local;
        }
        var summary = SharingRecoverySummary.FromRecovery(recovery);
        // Doubt about the upload can come from either the local sharing state or the recovery
        // summary, and either one forces the website-review wording.
        var uploadReview = local.UploadNeedsReview || summary.RequiresWebsiteReview;
        var reviewRecovery = uploadReview
            ? PrivateSharingRecovery.Describe(new PrivateUploadException(), requiresOwnerReview: true)
            : summary.Recovery;
        // A with-expression copy, so the local presentation is not changed.
        var reviewed = local with
        {
            Headline = uploadReview ? "Upload outcome is unconfirmed" : "Sharing needs attention",
            Detail = reviewRecovery.Problem,
            NextStep = reviewRecovery.Remedy,
            PrimaryAction = uploadReview ? "Check private result on AlraTix" : "Review saved attempt details",
            UploadNeedsReview = uploadReview,
        };
        // Set after the copy, so it appears only on recovery presentations. It stays null when
        // there is no outcome.
        reviewed.LocalOutcomeSummary = context.Outcome switch
        {
            SellerAttemptOutcome.ChecksCompleted => "Checks completed; saved locally.",
            SellerAttemptOutcome.Mismatch => "A checked output did not match; saved locally.",
            SellerAttemptOutcome.Incomplete => "This attempt is incomplete; saved locally.",
            SellerAttemptOutcome.Unavailable => "Saved attempt; the result could not be read.",
            _ => null,
        };
        return reviewed;
    }

    /// <summary>
    /// Preselects a device only when exactly one was found. For 0 or 2 or more it returns -1,
    /// meaning no selection, and a negative count throws.
    /// </summary>
    public static int InitialDeviceSelection(int discoveredCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(discoveredCount);
        return discoveredCount == 1 ? 0 : -1;
    }

    /// <summary>
    /// Returns the reports page for a configured origin, or null. The origin must be an exact,
    /// whitespace-free HTTPS origin on the default port, with no user info, path, query or
    /// fragment, and its host must be one of the allowed names.
    /// </summary>
    public static Uri? ReportsUri(string configuredOrigin)
    {
        // Uri reports AbsolutePath "/" both with and without a trailing slash, so either form
        // passes this check.
        if (string.IsNullOrEmpty(configuredOrigin) || configuredOrigin != configuredOrigin.Trim() ||
            !Uri.TryCreate(configuredOrigin, UriKind.Absolute, out var origin) ||
            origin.Scheme != Uri.UriSchemeHttps || !origin.IsDefaultPort || origin.UserInfo.Length > 0 ||
            origin.AbsolutePath != "/" || origin.Query.Length > 0 || origin.Fragment.Length > 0)
        {
            return null;
        }
        // IdnHost gives the ASCII form of the host, so internationalized look-alike names do not
        // compare equal to an allowed name.
        var host = origin.IdnHost;
        if (host is not "seller-portal.example" and not ("staging.seller-portal.example") and
            not ("acceptance.seller-portal.example") and not "alratix.example")
        {
            return null;
        }
        // The leading slash makes the relative URI replace the whole path of the origin.
        return new Uri(origin, "/dashboard/reports");
    }
    /// <summary>
    /// The owner's status page of the session recorded in report-binding.json, or null when the
    /// attempt was not bound to a listing on AlraTix or the binding names another worker or GPU.
    /// </summary>
    public static Uri? OriginalSessionStatusUri(string bindingJson, string workerHash, int device, string? origin)
    {
        // Only this one exact origin string produces a status page. Every other origin returns
        // null before any parsing.
        if (origin != "https://alratix.com") return null;
        try
        {
            using var document = JsonDocument.Parse(bindingJson, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // Runs on the root before any property is read. Only JsonException is caught below, so
            // any other exception from this call reaches the caller.
            BrowserConnectionClient.Unique(root);
            // The object-kind check comes first so that TryGetProperty is never called on a
            // non-object, because the && chain stops at the first false.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("schemaVersion", out var schema) && schema.ValueKind == JsonValueKind.String && schema.GetString() == "report-binding-v1"
                && root.TryGetProperty("sessionId", out var id) && id.ValueKind == JsonValueKind.String && Guid.TryParseExact(id.GetString(), "D", out var session) && session != Guid.Empty
                && root.TryGetProperty("executableSha256", out var worker) && worker.ValueKind == JsonValueKind.String && worker.GetString() == workerHash
                && root.TryGetProperty("deviceIndex", out var index) && index.ValueKind == JsonValueKind.Number && index.TryGetInt32(out var ordinal) && ordinal == device
                ? new Uri(origin + "/dashboard/certification/" + session.ToString("D"))
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// True only for exactly 64 characters, each 0-9 or a-f. Uppercase hex and null both return
    /// false.
    /// </summary>
    internal static bool LowercaseSha256(string? value) =>
        value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

public static class StandardBinding
{
    /// <summary>
    /// The deadline is chosen by profile. An unknown profile throws IOException, the same failure
    /// type the validators use.
    /// </summary>
    public static TimeSpan InspectionDeadline(string profile) => profile switch
    {
        "standard_v1" => TimeSpan.FromSeconds(30),
        "standard_v2" => TimeSpan.FromSeconds(55),
        _ => throw new IOException("Unsupported Standard inspection profile."),
    };

    /// <summary>
    /// Validates an unbound run, which must be schema standard-run-v4 with profile standard_v1.
    /// </summary>
    public static void Validate(string original, int device, string expectedBinding) =>
        ValidateRun(original, device, expectedBinding, null);

    /// <summary>
    /// Validates a run bound to a session, which must be schema standard-run-v5 with profile
    /// standard_v2. The binding's own checks and the device comparison run before the file is
    /// parsed.
    /// </summary>
    public static void ValidateSessionBound(
        string original,
        int device,
        string expectedBinding,
        StandardSessionBinding expectedSession)
    {
        expectedSession.Validate();
        if (expectedSession.ExpectedDeviceIndex != device)
        {
            throw new IOException("Standard session ordinal changed.");
        }
        ValidateRun(original, device, expectedBinding, expectedSession);
    }

    /// <summary>
    /// Accepts a GUI result projection only if it is a Standard, standard_v2, session-bound result
    /// whose binding passes StandardSessionBinding.Require.
    /// </summary>
    public static void ValidateProjection(string projection, StandardSessionBinding expectedSession)
    {
        // The limit counts UTF-16 characters, not bytes, and is checked before parsing.
        if (projection.Length > 1_048_576)
        {
            throw new IOException("Projection exceeds limit.");
        }
        // A missing property makes GetProperty throw KeyNotFoundException, and a non-string value
        // makes GetString throw InvalidOperationException. Those failures are not IOException.
        using var document = JsonDocument.Parse(projection);
        // Duplicate names are rejected before any read, so GetProperty cannot pick one of two
        // conflicting values.
        Unique(document.RootElement);
        var root = document.RootElement;
        if (root.GetProperty("schemaVersion").GetString() != "windows-gui-result-v1" ||
            root.GetProperty("kind").GetString() != "standard" ||
            root.GetProperty("profileVersion").GetString() != "standard_v2")
        {
            throw new IOException("Session-bound Standard projection required.");
        }
        StandardSessionBinding.Require(root.GetProperty("sessionBinding"), expectedSession);
    }

    /// <summary>
    /// Shared run checks. Whether a session is expected selects the schema and profile pair. With
    /// no selections, the run must not claim a selected device, an adapter or completion. Otherwise
    /// each recorded phase must name the caller's device and adapter binding.
    /// </summary>
    private static void ValidateRun(
        string original,
        int device,
        string expectedBinding,
        StandardSessionBinding? expectedSession)
    {
        // The same 0 to 31 range that Ordinal enforces, checked before parsing.
        if (device is < 0 or > 31)
        {
            throw new IOException("Invalid selected ordinal.");
        }
        using var document = JsonDocument.Parse(original, new JsonDocumentOptions { MaxDepth = 32 });
        Unique(document.RootElement);
        var root = document.RootElement;
        if (root.GetProperty("schemaVersion").GetString() != (expectedSession is null ? "standard-run-v4" : "standard-run-v5")
            || root.GetProperty("profile").GetString() != (expectedSession is null ? "standard_v1" : "standard_v2")
            || Ordinal(root.GetProperty("requestedDeviceIndex")) != device)
        {
            throw new IOException("Standard run version/request changed.");
        }
        if (expectedSession is not null)
        {
            StandardSessionBinding.Require(root.GetProperty("sessionBinding"), expectedSession);
        }
        var raw = root.GetProperty("deviceSelections");
        // At most two selections, one per phase.
        if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() > 2)
        {
            throw new IOException("Invalid Standard selections.");
        }
        var length = raw.GetArrayLength();
        // A run that never selected a device is valid only while not completed. It returns early,
        // so no adapter check applies.
        if (length == 0)
        {
            if (root.GetProperty("selectedDeviceIndex").ValueKind != JsonValueKind.Null
                || root.GetProperty("selectedAdapter").ValueKind != JsonValueKind.Null
                || root.GetProperty("execution").GetString() == "completed")
            {
                throw new IOException("Missing Standard selection.");
            }
            return;
        }
        if (Ordinal(root.GetProperty("selectedDeviceIndex")) != device)
        {
            throw new IOException("Standard ordinal changed.");
        }
        var selectedAdapter = ReadAdapter(root.GetProperty("selectedAdapter"));
        if (selectedAdapter.Binding != expectedBinding)
        {
            throw new IOException("Standard inventory binding changed.");
        }
        var index = 0;
        foreach (var item in raw.EnumerateArray())
        {
            // Exactly five properties are allowed, and all five are checked. Entry 0 must be the
            // correctness phase and entry 1 the load phase, with sequence equal to position.
            if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Count() != 5
                || item.GetProperty("version").GetString() != "standard-device-selection-v1"
                || Ordinal(item.GetProperty("sequence")) != index
                || item.GetProperty("phase").GetString() != (index == 0 ? "correctness" : "load")
                || Ordinal(item.GetProperty("deviceIndex")) != device
                || ReadAdapter(item.GetProperty("adapter")).Binding != expectedBinding)
            {
                throw new IOException("Standard phase selection changed.");
            }
            index++;
        }
        // For example, a completed run with only the correctness entry throws here. An unfinished
        // run may stop after one phase.
        if (root.GetProperty("execution").GetString() == "completed" && length != 2)
        {
            throw new IOException("Incomplete Standard selections.");
        }
    }

    /// <summary>
    /// Accepts only a JSON number that fits an Int32 and lies in 0 to 31. For example, 1.5 or 32
    /// throws.
    /// </summary>
    private static int Ordinal(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var ordinal)
            && ordinal is >= 0 and <= 31
            ? ordinal
            : throw new IOException("Invalid Standard ordinal.");

    /// <summary>
    /// Requires exactly the eleven listed names. Because duplicates were rejected earlier, the
    /// matching count and presence checks mean no other field exists.
    /// </summary>
    private static Adapter ReadAdapter(JsonElement raw)
    {
        string[] fields = ["name", "vendorId", "deviceId", "backend", "driver", "driverInfo", "deviceType", "software", "telemetryBinding", "totalMemoryBytes", "freeMemoryBytes"];
        if (raw.ValueKind != JsonValueKind.Object || raw.EnumerateObject().Count() != fields.Length ||
            fields.Any(key => !raw.TryGetProperty(key, out _)))
        {
            throw new IOException("Invalid adapter fields.");
        }
        // Contract.Json supplies the serializer options, and a JSON null deserializes to null and
        // throws.
        var adapter = JsonSerializer.Deserialize<Adapter>(raw.GetRawText(), Contract.Json)
            ?? throw new IOException("Missing adapter.");
        // Text fields are limited by UTF-8 byte count. The backend must be Vulkan and not
        // software, free memory must be absent, and total memory, if present, is at most 16384 <<
        // 30 bytes, which is 17,592,186,044,416 bytes.
        return Bounded(adapter.Name, 1024)
               && Bounded(adapter.Driver, 1024)
               && Bounded(adapter.DriverInfo, 2048)
               && Bounded(adapter.DeviceType, 64)
               && Bounded(adapter.TelemetryBinding, 128)
               && adapter.Backend == "Vulkan"
               && adapter.Software is false
               && adapter.FreeMemoryBytes is null
               && adapter.TotalMemoryBytes is null or <= 16384UL << 30
                ? adapter
                : throw new IOException("Invalid Standard adapter.");
    }

    /// <summary>
    /// Walks every object and array and throws on the first property name that repeats within one
    /// object, at any depth. Scalars pass unchanged.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Ordinal comparison, so names that differ only in case are treated as distinct.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new IOException("Ambiguous Standard JSON.");
                }
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                Unique(item);
            }
        }
    }

    /// <summary>
    /// Counts UTF-8 bytes, not characters, so "é" counts as 2 toward the limit. Null is always out
    /// of bounds.
    /// </summary>
    internal static bool Bounded(string? value, int max) =>
        value is not null && Encoding.UTF8.GetByteCount(value) <= max;
}
