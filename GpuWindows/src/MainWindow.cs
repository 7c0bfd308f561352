/*
 * Holds the main window's handling of buyer activations, its screen-fitted sizing, and the state
 * behind the private sharing controls. Activation requests can come from any thread; they are
 * posted to the UI thread and either passed to an open buyer journey dialog or used to open one
 * later. The sharing fields record which attempt and which listing may be shared, and which status
 * link belongs to which attempt. UpdatePrivateSharing turns that state into button visibility and
 * text. CancelPrivateSharing and ResetPrivateSharing change the state and then refresh the buttons
 * and status labels.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using GpuWindows.Native;
#pragma warning disable CA1416

namespace GpuWindows;

internal sealed partial class MainWindow : Form {
    internal const string StagingDisclosureVersion = "staging-private-results-2026-11-17";
    /// <summary>
    /// Non-null only while OpenBuyerJourney is showing the modal dialog; the finally block clears
    /// it before the dialog is disposed.
    /// </summary>
    private BuyerJourneyDialog? buyerJourney;
    private Button shareResultsButton = null!, cancelSharingButton = null!, ownerSharingStatusButton = null!;

    private readonly bool fixture;
    private readonly string? fixtureExportRoot;
    private readonly Sessions sessions;
    private readonly string packageDir;
    private readonly Label status;
    private readonly Label startHelp;
    private readonly Label actionHelp;
    private Button saveReportButton = null!;
    private Button privateExportButton = null!;
    private Button openFolderButton = null!;
    private Button viewAttemptButton = null!;
    private Button deleteAttemptButton = null!;
    private Button lastExportButton = null!;
    private bool currentReportAvailable;
    private bool exporting;
    private bool discovering;
    private readonly Label attemptIdentity;
    private readonly Label reportSummary;
    private readonly List<ReportPresentation> inspectedReports;
    private CancellationTokenSource? exportCancellation;
    private string? privateExportProgress;
    private string? exportOutcome;
    private bool closeAfterExport;
    private Label historyState = null!;
    private const TextFormatFlags HistoryTextFlags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    private string? savedExportPath;
    private readonly Label detectedDevice;
    private readonly Button primaryVerification;
    private ToolStripControlHost cancelToolbar = null!;
    private Label activityStatus = null!;
    private const string PersistentAssurance = "Self-Tested / unverified. No GPU health, identity or warranty guarantee.\nExperimental results. Reports and listing display require website confirmation.";
    private Action? relayoutFieldGuide;
    private Action? revealConnectionFeedback;
    private string? connectionFeedback;
    private Action? relayoutResults;
    private Func<bool>? showingResults;
    private Action? refreshSellerJourney;
    private readonly Label resultHeadline;
    private readonly Label resultContext;
    private readonly Label resultNextStep;
    private string? resultGpuName;
    private string? resultListingTitle;
    private string? attemptNotice;
    private SellerAttemptOutcome reviewedAttemptOutcome;
    private string? discoveryFailure;
    private bool packageSetupHelpNeeded;
    private readonly LinkLabel gpuHelp;
    private readonly Button importPairing;
    private readonly LinkLabel connectListing;
    private readonly LinkLabel openPendingConnection;
    private readonly Button disconnectListing;
    private readonly Label listingName;
    private readonly Label connectionStatus;
    private BrowserConnectionClient? connectionClient;
    private BrowserConnectionRequest? connectionRequest;
    private ConnectedListing? connectedListing;
    private CancellationTokenSource? connectionCancellation;
    private bool connecting;
    private bool managedVerificationActive;
    private readonly Label managedRunStatus;
    private readonly SharingStatusLabel verificationHelp;
    private readonly SharingStatusLabel pairingStatus;
    private readonly string websiteOrigin;
    private readonly Label deviceInfo;
    private readonly Label live;
    private readonly ComboBox devices;
    private readonly Button localDiagnosticSetup;
    private readonly ComboBox plans;
    private readonly ComboBox scenarios;
    private readonly CheckBox engineering;
    private readonly CheckBox consent;
    private readonly Button start;
    private readonly Button cancel;
    private readonly Button discover;
    private readonly TextBox report;
    private Control emptyHistoryView = null!;
    private Label emptyHistoryTitle = null!;
    private Label emptyHistoryGuidance = null!;
    private Button emptyHistoryAction = null!;
    private bool historyUnavailable;
    private readonly ListBox history;
    private readonly System.Windows.Forms.Timer timer;
    private Inventory? inventory;
    private Package? package;
    private WorkerJob? worker;
    private Task<bool>? stopTask;
    private FileStream? sessionLock;
    private bool busy;
    private bool cancelling;
    private bool terminationUnknown;
    private bool closeAfterTest;
    private bool testDeadlineReached;
    private bool inspectingRunEvidence;
    private string? current;
    private Feedback? feedback;
    private LiveStreamReader? streamReader;
    private FinalJsonDrain? finalOutput;
    private bool finalJsonMode;
    private bool standardAvailable;
    private readonly ProgressBar phaseProgress;
    private Stopwatch? elapsed;
    private readonly Dictionary<Control, float> originalTextSizes;
    private bool viewing;

    /// <summary>
    /// Can be called from any thread. The work runs on the UI thread through BeginInvoke, and the
    /// returned task gives AcceptBuyerActivation's answer. The task is false when the form is
    /// disposed or when BeginInvoke or the handler throws InvalidOperationException. Continuations
    /// run asynchronously, so code awaiting the task does not run inline inside the posted UI
    /// callback.
    /// </summary>
    internal Task<bool> DispatchBuyerActivation(BuyerActivationIntent intent) {
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsDisposed) return Task.FromResult(false);
        try {
            BeginInvoke(new Action(() => {
                try { completion.TrySetResult(AcceptBuyerActivation(intent)); }
                catch (InvalidOperationException) { completion.TrySetResult(false); }
            }));
        } catch (InvalidOperationException) {
            completion.TrySetResult(false);
        }
        return completion.Task;
    }
    /// <summary>
    /// A null intent only brings a window forward: the open buyer dialog if there is one, otherwise
    /// this form. A non-null intent goes to an open dialog first; otherwise it may schedule a new
    /// dialog.
    /// </summary>
    internal bool AcceptBuyerActivation(BuyerActivationIntent? intent) {
        if (intent is null) {
            Form target = buyerJourney is { IsDisposed: false } shown ? shown : this;
            return BuyerAppActivation.BringForward(target);
        }
        if (buyerJourney is { IsDisposed: false } open) return open.AcceptActivation(intent);
        // Return intents, fixture mode, a running test and an active listing connection all refuse
        // to open a new journey.
        if (intent.IsReturn || fixture || busy || connecting) return false;
        // The open is posted rather than done here because ShowDialog blocks until the dialog
        // closes. This way the caller gets true at once.
        BeginInvoke(new Action(() => OpenBuyerJourney(intent.OrderId)));
        return true;
    }
    private void OpenBuyerJourney(Guid? order) {
        // The same conditions are checked again, because a test or connection may have started
        // between posting and running.
        if (fixture || busy || connecting) return;
        if (buyerJourney is { IsDisposed: false } open) {
            // A dialog may have been opened by an earlier posted call; the order is passed to it
            // as a new intent instead of opening a second dialog.
            open.AcceptActivation(new BuyerActivationIntent(order, null));
            return;
        }
        using BuyerJourneyDialog journey = new(packageDir, Font, order);
        buyerJourney = journey;
        try {
            BuyerAppActivation.BringForward(this);
            journey.ShowDialog(this);
        } finally {
            buyerJourney = null;
        }
    }
    /// <summary>
    /// Sizes are given in 96-DPI units, scaled by DeviceDpi and capped at the screen's working
    /// area. Example: at 144 DPI the scale is 1.5, so the 750x650 minimum becomes 1125x975 pixels.
    /// With an 11pt font or smaller, textScale is 1 and the compact size equals the minimum. With a
    /// 16.5pt font, textScale is 1.5 and the compact size becomes 900x800 before scaling.
    /// </summary>
    private void FitMainWindow(bool useDefault = false, bool compact = false) {
        if (!IsHandleCreated) return;
        Rectangle work = Screen.FromControl(this).WorkingArea;
        double dpi = DeviceDpi / 96d;
        Size Pixels(double width, double height) => new(Math.Max(1, Math.Min(work.Width, (int)Math.Ceiling(width * dpi))), Math.Max(1, Math.Min(work.Height, (int)Math.Ceiling(height * dpi))));
        double textScale = Math.Max(1d, Font.Size / 11d);
        Size minimum = Pixels(750d, 650d);
        Size compactSize = Pixels(750d + 300d * (textScale - 1d), 650d + 300d * (textScale - 1d));
        MinimumSize = minimum;
        // A minimized or maximized window only gets its minimum size updated; its size and
        // position are left alone.
        if (WindowState != FormWindowState.Normal) return;
        Size size = useDefault ? compact ? compactSize : Pixels(1160d, 900d) : Size;
        size = new(Math.Clamp(size.Width, minimum.Width, work.Width), Math.Clamp(size.Height, minimum.Height, work.Height));
        Size = size;
        // Width and height were already capped to the working area, so Right minus Width is never
        // below Left. This keeps each Clamp range valid while the window is pulled back fully on
        // screen.
        Location = new(Math.Clamp(Left, work.Left, work.Right - Width), Math.Clamp(Top, work.Top, work.Bottom - Height));
    }
    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        FitMainWindow(useDefault: true);
    }

    /// <summary>
    /// The cancel and status-check buttons start hidden; UpdatePrivateSharing shows them when the
    /// sharing state allows.
    /// </summary>
    private void InitializePrivateSharing(FlowLayoutPanel actions) {
        shareResultsButton = AddAsyncButton(actions, "Share results privately…", SharePrivatelyAsync, FailureCategory.Operation);
        shareResultsButton.AccessibleDescription = "Review the recipient, files and retention terms before choosing whether to send this attempt.";
        cancelSharingButton = AddButton(actions, "Cancel sharing preparation", CancelPrivateSharing, FailureCategory.Operation);
        cancelSharingButton.Visible = false;
        ownerSharingStatusButton = AddButton(actions, "Check private result on AlraTix", OpenPrivateSharingStatus, FailureCategory.Operation);
        ownerSharingStatusButton.Visible = false;
        actions.Controls.Add(privateSharingStatus);
        // The status label follows the panel width minus 12, never below 120 pixels. Its
        // auto-sized text then wraps instead of widening the panel.
        actions.ClientSizeChanged += (_, _) => privateSharingStatus.MaximumSize = new(Math.Max(120, actions.ClientSize.Width - 12), 0);
    }
    /// <summary>
    /// The available flag affects only Enabled. Visibility comes from the sharing state, so a
    /// temporarily blocked action stays on screen but cannot be clicked.
    /// </summary>
    private void UpdatePrivateSharing(bool available) {
        bool ownerSession = privateSharingOwnerAttempt is not null && current == privateSharingOwnerAttempt;
        // The status label is hidden only when a different attempt owns the recorded upload and no
        // preparation is running.
        privateSharingStatus.Visible = ownerSession || sellerSharingState == SellerSharingState.Preparing || privateSharingOwnerAttempt is null;
        if (shareResultsButton is not null) {
            // Offered only for a shareable context that has not uploaded yet and is not waiting
            // for owner review. While sharing, the button is hidden and the cancel button takes
            // its place.
            bool visible = HasShareableContext && !privateUploadSucceeded && privateUpload?.RequiresOwnerReview != true;
            shareResultsButton.Visible = visible && !sharing;
            shareResultsButton.Enabled = available && visible;
        }
        if (recoveryHelp is not null) {
            // Shown on the conditions that OpenSharingRecoveryHelp checks.
            bool help = !sharing && preUploadRecovery is not null && current == preUploadRecoveryAttempt && CurrentSellerContext().Sharing != SellerSharingState.Received;
            recoveryHelp.Visible = help;
            recoveryHelp.Enabled = available && help;
        }
        if (cancelSharingButton is not null) {
            cancelSharingButton.Text = sellerSharingState switch {
                SellerSharingState.Uploading => "Cancel private upload",
                SellerSharingState.Stopping => "Stopping…",
                _ => "Cancel sharing preparation"
            };
            cancelSharingButton.AccessibleName = cancelSharingButton.Text;
            cancelSharingButton.Visible = sharing;
            // Disabled once cancellation has been requested, so the Stopping state is not
            // requested again.
            cancelSharingButton.Enabled = sharing && sharingCancellation is { IsCancellationRequested: false };
        }
        if (ownerSharingStatusButton is not null) {
            ownerSharingStatusButton.Text = HasCurrentSharingStatusLink ? "Check private result on AlraTix" : "Check original session on website";
            ownerSharingStatusButton.AccessibleName = ownerSharingStatusButton.Text;
            // The link is read again rather than Visible, which stays false while the results tab is hidden.
            bool link = HasCurrentSharingStatusLink || HasHistoricalStatusLink;
            ownerSharingStatusButton.Visible = link;
            ownerSharingStatusButton.Enabled = available && link;
        }
    }
    /// <summary>
    /// Does nothing if there is no sharing token or it was already cancelled. The state is set to
    /// Stopping before the token is cancelled, so the status text and buttons refreshed below show
    /// the stop that is in progress.
    /// </summary>
    private void CancelPrivateSharing() {
        CancellationTokenSource? cancellation = sharingCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested) return;
        sellerSharingState = SellerSharingState.Stopping;
        privateSharingStatus.Text = "Stopping private sharing. Wait for the upload status before taking another action.";
        cancellation.Cancel();
        UpdateManagedSharingStatus();
        UpdateButtons();
    }

    /// <summary>
    /// The historical link and the recovery, upload and shareable fields are always cleared. Any
    /// running sharing operation is cancelled first, then the upload object is disposed.
    /// </summary>
    private void ResetPrivateSharing(bool preserveReceivedOrUncertainStatus = false) {
        // A status link may survive only after the owner-only proof reports a
        // sent/uncertain upload. Cancellation or a preparation failure clears it.
        bool keepStatusLink = preserveReceivedOrUncertainStatus && privateSharingOwnerUri is not null && privateSharingSentOrUncertain;
        preUploadRecovery = null;
        preUploadRecoveryAttempt = null;
        sharingCancellation?.Cancel();
        privateUpload?.Dispose();
        privateUpload = null;
        shareableAttempt = null;
        shareableConnection = null;
        privateUploadSucceeded = false;
        historicalOwnerUri = null;
        historicalOwnerAttempt = null;
        if (!keepStatusLink) {
            privateSharingSentOrUncertain = false;
            privateSharingOwnerUri = null;
            privateSharingOwnerAttempt = null;
            sellerSharingState = SellerSharingState.None;
            privateSharingStatus.Text = "Results stay on this computer until you explicitly choose to share them.";
            return;
        }
        // In this branch, sellerSharingState and the owner URI and attempt stay as they were, so
        // HasCurrentSharingStatusLink can still be true.
        privateSharingStatus.Text = "Check the earlier private upload on AlraTix. Local originals remain retained; no report purchase or publication was performed.";
    }

    private string? shareableAttempt;
    private ConnectedListing? shareableConnection;
    /// <summary>
    /// True only outside fixture mode, when the shown attempt is the one marked shareable and the
    /// connected listing equals the one recorded with it. That listing must have started an
    /// attempt, and its validation must not yet have expired in UTC.
    /// </summary>
    private bool HasShareableContext => !fixture && current is not null && current == shareableAttempt && connectedListing is not null && connectedListing == shareableConnection && connectedListing.AttemptStarted
        && connectedListing.Validation.ExpiresAt > DateTimeOffset.UtcNow;
    private readonly SharingStatusLabel privateSharingStatus = new() { AutoSize = true, MaximumSize = new(560, 0), AccessibleName = "Selected-results sharing status" };
    private PrivateUploadAttempt? privateUpload;
    private UserRecovery? preUploadRecovery;
    private string? preUploadRecoveryAttempt;
    private bool privateUploadSucceeded;
    private Uri? privateSharingOwnerUri;
    private string? privateSharingOwnerAttempt;
    private bool privateSharingSentOrUncertain;
    /// <summary>
    /// The link is tied to the attempt that uploaded, so it disappears when another attempt is
    /// shown.
    /// </summary>
    private bool HasCurrentSharingStatusLink => privateSharingOwnerUri is not null && privateSharingSentOrUncertain && current == privateSharingOwnerAttempt;
    private Uri? historicalOwnerUri;
    private string? historicalOwnerAttempt;
    private bool HasHistoricalStatusLink => historicalOwnerUri is not null && current == historicalOwnerAttempt;
    private SellerSharingState sellerSharingState;
    private CancellationTokenSource? sharingCancellation;
    private bool sharing;
    // Recover only the original receiver URL from disclosure already present
    // in the local session.
    private void RecoverOriginalSessionStatus(string folder, SessionRecord session) {
        if (current == privateSharingOwnerAttempt && privateSharingSentOrUncertain) return;
        Uri? recovered;
        try { recovered = SellerWorkflow.OriginalSessionStatusUri(Contract.BoundedText(Path.Combine(folder, "report-binding.json"), 65_536), session.WorkerHash, session.Device, session.ListingConnectionOrigin); }
        catch (IOException) { return; } catch (UnauthorizedAccessException) { return; }
        if (recovered is null) return;
        // Stored with the current attempt, so HasHistoricalStatusLink becomes false once a
        // different attempt is shown.
        historicalOwnerUri = recovered; historicalOwnerAttempt = current;
    }

    private void UpdateManagedSharingStatus() {
        // The sharing text is copied to the managed run and connection labels only when the shown
        // attempt and listing are the shareable ones. Otherwise those labels keep describing
        // something else.
        if (current != shareableAttempt || connectedListing is null || connectedListing != shareableConnection) return;
        managedRunStatus.Text = connectionStatus.Text = privateSharingStatus.Text;
        managedRunStatus.AccessibleDescription = connectionStatus.AccessibleDescription = privateSharingStatus.Text;
        relayoutFieldGuide?.Invoke();
    }
    private void OpenSharingRecoveryHelp() {
        // Uses the same attempt and recovery checks that UpdatePrivateSharing uses to show the
        // help button. It also refuses while any other operation is running.
        if (sharing || busy || viewing || exporting || discovering || terminationUnknown || preUploadRecovery is null || current != preUploadRecoveryAttempt) return;
        SellerLocalContext context = CurrentSellerContext();
        if (context.Sharing == SellerSharingState.Received) return;
        // The dialog gets the seller-facing detail and next step built for this context, not the
        // raw recovery record.
        SellerLocalPresentation recovery = SellerWorkflow.PresentRecovery(context, preUploadRecovery);
        using SharingRecoveryDialog dialog = new(new UserRecovery(recovery.Detail, recovery.NextStep), Font, fixture);
        dialog.ShowDialog(this);
    }
    private void OpenPrivateSharingStatus() {
        // A current upload's link is preferred over one recovered from the session's binding file.
        Uri? returned = HasCurrentSharingStatusLink ? privateSharingOwnerUri : HasHistoricalStatusLink ? historicalOwnerUri : null;
        if (sharing || busy || viewing || exporting || terminationUnknown || returned is null) return;
        try { Process.Start(ShellOpen.For(returned.AbsoluteUri)); }
        catch (Win32Exception) {
            MessageBox.Show(this, "Windows couldn’t open the browser. Open your AlraTix account in a browser and find the original session under Reports.", "Couldn’t open AlraTix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ownerSharingStatusButton?.Focus();
        }
    }
}
