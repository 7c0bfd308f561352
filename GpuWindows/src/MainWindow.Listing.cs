/*
 * Connects the main window to a listing and runs that listing's verification. ChooseListingAsync
 * builds pairing expectations from the package pins and the worker's capabilities, and begins a
 * browser request. It then polls until a listing arrives and stores it in connectedListing; on
 * cancellation or a listed failure it releases the request and leaves feedback. The primary
 * verification click either opens that chooser or, once a listing is connected, marks the attempt
 * started and runs the Standard plan. ConfirmSharingPackageAsync checks the session record against
 * the verified package and the listing's binding before inspecting, and pairing files are
 * validated against the same expectations.
 */
using System.Text.Json;

namespace GpuWindows;

internal sealed partial class MainWindow : Form
{
    private async void OnPrimaryVerificationClick(object? sender, EventArgs e)
    {
        // With no listing connected, this button acts as the chooser, so an attempt only ever runs
        // for a listing connected earlier.
        if (connectedListing is null) { await ChooseListingAsync(); return; }
        // Both inventory and the device list are indexed by devices.SelectedIndex below, so a
        // missing inventory or an empty selection stops here.
        if (!primaryVerification.Enabled || inventory is null || devices.SelectedIndex < 0) return;
        // The local copy keeps this listing for the whole attempt even if connectedListing is
        // cleared or replaced during the await.
        var listing = connectedListing;
        try
        {
            // One attempt per connection: it is marked started before anything runs.
            listing.MarkAttemptStarted(devices.SelectedIndex, inventory.Devices[devices.SelectedIndex].Binding);
            await RunAttemptAsync(TestPlan.Standard, listing);
        }
        catch (Exception error) { ShowOperationError(error, FailureCategory.ActiveTest); }
    }

    /// <summary>
    /// The listing's session-bound Standard step: the paired report with standard_v2, into the
    /// same folder as the local Standard step, bound to the listing's session.
    /// </summary>
    private static Step ListingStep(int device, string session, StandardSessionBinding binding) => new(
        "Listing verification — three checked cycles",
        ["report", "--device", device.ToString(System.Globalization.CultureInfo.InvariantCulture), "--output", Path.Combine(session, "standard"), "--confirm-idle", "--no-network",
         "--evidence-format", "standard-run-v5", "--standard-session", binding.SessionId, "--nonce-sha256", binding.NonceSha256],
        920, WorkerOutputMode.FinalJson, "standard_v2");

    /// <summary>
    /// Inspects the preserved listing evidence again, with the package verified just before, for
    /// the private upload's preparation.
    /// </summary>
    private async Task<string> ConfirmSharingPackageAsync(ConnectedListing connection, string folder, Package verified, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // session.json sits one folder above the evidence: for a folder "<session>/standard", as
        // ListingStep writes, the record comes from "<session>/session.json".
        var record = Contract.ReadSession(Contract.BoundedText(Path.Combine(Path.GetDirectoryName(folder)!, "session.json"), 16_384));
        // Either mismatch refuses the package as a Package failure before any inspection runs.
        if (record.WorkerHash != verified.WorkerSha256 || record.StandardSessionBinding != connection.ExpectedSessionBinding)
            throw new UserActionException(FailureCategory.Package);
        // The record's worker hash, device and profile drive the inspection, not the window's
        // current selection.
        return await Inspect(folder, record.WorkerHash, record.Device, Contract.StandardProfile(record));
    }

    private async void OpenListingChooser(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        // While a request is pending the link reads "Cancel connection".
        if (connecting) { connectionCancellation?.Cancel(); UpdateButtons(); return; }
        await ChooseListingAsync();
    }

    /// <summary>The package's pins and the worker's capabilities that a pairing must match.</summary>
    private async Task<PairingExpectations> PairingExpectationsAsync()
    {
        // PackageStandardIdentity runs on a worker thread, while the version query below is
        // limited to 15 seconds.
        var pins = await Task.Run(PackageStandardIdentity);
        var capabilities = await ChildCommand.Read(WorkerExe, ["version", "--json", "--no-network"], TimeSpan.FromSeconds(15));
        return new PairingExpectations("https://alratix.com", Contract.ClientVersion, pins.WorkerSha256, pins.DefinitionSha256, capabilities, pins.ProfileVersion);
    }

    /// <summary>
    /// Begins a listing request for the selected GPU, opens its chooser in the browser and polls
    /// until the listing is approved, cancelled or expired.
    /// </summary>
    private async Task ChooseListingAsync()
    {
        // The previous connection is dropped before a new request starts, so at most one listing
        // is held.
        if (!CanChooseListing) return;
        if (connectedListing is not null) ClearListingConnection();
        // Setting connecting before the first await lets a second link click cancel this request
        // instead of starting another.
        connecting = true;
        connectionFeedback = null;
        // The using disposes the source at method end, after the finally has already cleared
        // connectionCancellation, so a later click finds no source to cancel.
        using var cancellation = connectionCancellation = new CancellationTokenSource();
        connectionStatus.Text = "Preparing the listing chooser…";
        UpdateButtons();
        try
        {
            connectionClient = new BrowserConnectionClient(await PairingExpectationsAsync());
            connectionRequest = await connectionClient.BeginAsync(devices.SelectedIndex, cancellation.Token);
            OpenPendingConnection();
            UpdateButtons();
            ConnectedListing? listing = null;
            // The loop waits 3 seconds before each poll and ends only when PollAsync returns a
            // listing. Cancellation surfaces as OperationCanceledException from either the delay
            // or the poll.
            while (listing is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), cancellation.Token);
                listing = await connectionClient.PollAsync(connectionRequest, cancellation.Token);
            }
            // On success the request and client are disposed here; the failure paths release them
            // through ReleaseBrowserRequest instead.
            connectionRequest.Dispose(); connectionClient.Dispose();
            connectionRequest = null; connectionClient = null;
            connectedListing = listing;
            listingName.Text = listing.Title;
            connectionStatus.Text = connectionStatus.AccessibleDescription = $"Connected for this session until {listing.Validation.ExpiresAt.ToLocalTime():t}. Confirm consent, then start verification.";
        }
        catch (OperationCanceledException)
        {
            ReleaseBrowserRequest();
            SetConnectionFeedback("Listing connection cancelled. Choose your listing again when ready.");
        }
        catch (Exception error) when (error is IOException or HttpRequestException or JsonException or InvalidOperationException or FormatException or KeyNotFoundException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ReleaseBrowserRequest();
            // A package identity failure is shown as the package message, and every other caught
            // error as a connection problem.
            SetConnectionFeedback(error is PackagedStandardIdentityException
                ? UserFeedback.For(FailureCategory.Package).Text
                : "The listing could not be connected. Check your internet connection, then choose your listing again.");
        }
        finally
        {
            connecting = false;
            connectionCancellation = null;
            UpdateButtons();
            relayoutFieldGuide?.Invoke();
            refreshSellerJourney?.Invoke();
        }
    }

    private void OnDisconnectListing(object? sender, EventArgs e)
    {
        // Disconnecting is ignored while a connection, test or share is in progress.
        if (connecting || busy || sharing) return;
        ClearListingConnection();
        SetConnectionFeedback("Listing disconnected on this computer. Choose your listing again to continue.");
        UpdateButtons();
        relayoutFieldGuide?.Invoke();
        refreshSellerJourney?.Invoke();
    }

    /// <summary>Imports a pairing file (chosen in a dialog when no path is given) and shows the result.</summary>
    private async Task ImportPairingAsync(string? path)
    {
        if (path is null)
        {
            // CheckFileExists makes the dialog reject a path that does not exist before it returns
            // OK.
            using var dialog = new OpenFileDialog { Title = "Import pairing file", Filter = "Pairing file (*.json)|*.json|All files (*.*)|*.*", CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        pairingStatus.Visible = true;
        try
        {
            var expected = await PairingExpectationsAsync();
            // Validation runs on a worker thread and compares the file's expiry with the current
            // UTC time.
            pairingStatus.Text = (await Task.Run(() => PairingImport.ValidateFile(path, expected, DateTimeOffset.UtcNow))).Status;
        }
        catch (PairingImportException error)
        {
            // The final arm covers every remaining code, which is reported as a worker capability
            // mismatch.
            pairingStatus.Text = error.Code switch
            {
                PairingImportError.FileUnavailable => "The pairing file could not be opened. Choose a local file that you can read.",
                PairingImportError.SizeLimit => "The pairing file is larger than 64 KiB. Get a fresh file from AlraTix.",
                PairingImportError.InvalidSchema => "This is not a valid pairing file. Get a fresh file from AlraTix.",
                PairingImportError.Expired => "This pairing file has expired. Get a fresh file from AlraTix.",
                PairingImportError.UntrustedEndpoint => "This pairing file sends results somewhere other than AlraTix. It was not imported.",
                PairingImportError.ArtifactMismatch => "This pairing file was made for another GPUVerify package. Use a file for this package.",
                PairingImportError.UnsupportedVersion => "This pairing file's version is not supported by this app. Get a fresh file from AlraTix.",
                _ => "The bundled worker cannot run what this pairing file requires. Install the matching package.",
            };
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Errors from the expectations step, such as reading the worker version, end up here
            // as a package failure.
            pairingStatus.Text = UserFeedback.For(FailureCategory.Package).Text;
        }
        // Every path that reaches this line leaves the accessible description equal to the visible
        // status text.
        pairingStatus.AccessibleDescription = pairingStatus.Text;
        relayoutFieldGuide?.Invoke();
    }
}
