/*
 * Handles the main window's actions: GPU discovery, teardown of a browser listing connection,
 * confirmation and error dialogs, text scaling, and one pass that sets every control's enabled
 * state and help text. That pass reads shared flags: busy, viewing, exporting, discovering,
 * connecting, terminationUnknown and sharing. Discover runs the bundled worker to check the
 * package and list adapters, then fills inventory and the devices list. It finishes by calling
 * UpdateDevicePresentation and UpdateButtons so the window matches the new state. Buttons made
 * through AddButton or AddAsyncButton send any exception from their action to ShowOperationError.
 */
using System.Diagnostics;
using System.Text.Json;

namespace GpuWindows;

sealed partial class MainWindow : Form {
    /// <summary>
    /// Acts only when a close was queued. The flag is cleared first so the close is attempted once.
    /// Close goes through BeginInvoke so it runs after the current handler returns. If termination
    /// is unknown, the flag is still cleared but the close is skipped.
    /// </summary>
    void FinishQueuedClose() {
        if (!closeAfterTest) return;
        closeAfterTest = false;
        if (!terminationUnknown) BeginInvoke(Close);
    }

    /// <summary>
    /// Alt+C clicks Cancel only while Cancel is enabled. Enter in the history list opens the
    /// selected attempt when the view button exists and is enabled. Returning true consumes the
    /// key; any other key falls through to the default handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
        if (keyData == (Keys.Alt | Keys.C) && cancel.Enabled) { cancel.PerformClick(); return true; }
        if (keyData == Keys.Enter && history.Focused && viewAttemptButton?.Enabled == true) {
            viewAttemptButton.PerformClick();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// Shows a two-button warning dialog and returns true only when the accept button closed it.
    /// Without custom labels, the standard Yes and No buttons are used. Decline is the default
    /// button, so Enter declines. AllowCancel lets Escape or the close box dismiss the dialog,
    /// which also returns false.
    /// </summary>
    bool Confirm(string text, string title, string? acceptLabel = null, string? declineLabel = null) {
        var accept = acceptLabel is null ? TaskDialogButton.Yes : new TaskDialogButton(acceptLabel, enabled: true, allowCloseDialog: true);
        var decline = declineLabel is null ? TaskDialogButton.No : new TaskDialogButton(declineLabel, enabled: true, allowCloseDialog: true);
        var page = new TaskDialogPage {
            Caption = title,
            Text = text,
            Icon = TaskDialogIcon.Warning,
            AllowCancel = true,
            DefaultButton = decline,
        };
        page.Buttons.Add(accept);
        page.Buttons.Add(decline);
        return TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner) == accept;
    }

    /// <summary>
    /// Takes the request and client out of their fields before any background work, so later code
    /// sees no pending request. When both exist, the cancel is sent on a thread-pool task and both
    /// are disposed in finally, whether or not the cancel succeeded. If only one exists, it is
    /// disposed at once with no cancel call.
    /// </summary>
    void ReleaseBrowserRequest() {
        var request = connectionRequest;
        var client = connectionClient;
        connectionRequest = null; connectionClient = null;
        if (request is not null && client is not null) {
            _ = Task.Run(async () => {
                try {
                    await client.CancelAsync(request);
                } catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or ObjectDisposedException or JsonException or FormatException or InvalidOperationException) {
                } finally {
                    request.Dispose(); client.Dispose();
                }
            });
        } else {
            request?.Dispose(); client?.Dispose();
        }
    }

    /// <summary>
    /// Resets the listing side of the window: clears feedback, resets private sharing, disposes the
    /// connected listing and unchecks consent, so verification needs a fresh confirmation. The
    /// browser request is released only when no connection is in progress; during connecting it is
    /// left in place.
    /// </summary>
    void ClearListingConnection() {
        connectionFeedback = null;
        ResetPrivateSharing(true);
        if (!connecting) ReleaseBrowserRequest();
        connectedListing?.Dispose();
        connectedListing = null;
        consent.Checked = false;
        listingName.Text = "No listing connected";
        managedRunStatus.Visible = false;
        connectionStatus.Text = "Choose your listing in the browser. Sign in there if needed, then return here.";
    }

    /// <summary>
    /// Stores the message so UpdateButtons shows it in verificationHelp ahead of every computed
    /// message. It also copies the text to the status label's accessible description.
    /// </summary>
    void SetConnectionFeedback(string message) {
        connectionFeedback = message;
        connectionStatus.Text = connectionStatus.AccessibleDescription = message;
    }

    /// <summary>
    /// Does nothing unless a connection is in progress with a request that has not been cancelled.
    /// A request whose ExpiresAt is at or before the current UTC time is not opened. Otherwise the
    /// authorization URI goes to the shell and the expiry is shown in local short-time format. If
    /// the browser fails to launch, the status points to Reopen listing chooser.
    /// </summary>
    void OpenPendingConnection() {
        if (!connecting || connectionRequest is not { } request || (connectionCancellation?.IsCancellationRequested ?? false)) return;
        if (request.ExpiresAt <= DateTimeOffset.UtcNow) { connectionStatus.Text = "This request expired. Choose your listing again after it closes."; return; }
        try {
            Process.Start(ShellOpen.For(request.AuthorizationUri.AbsoluteUri));
            connectionStatus.Text = $"Choose your listing in the browser by {request.ExpiresAt.ToLocalTime():t}. Return here after confirming. You can reopen the same chooser if you close the tab.";
        } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
            connectionStatus.Text = "Windows couldn’t open the browser. Open your default browser, then select Reopen listing chooser.";
        }
    }

    /// <summary>
    /// The checks run in order: an active operation blocks first, then a missing reports URI for
    /// the configured origin, then fixture mode, which reports without launching anything. The
    /// browser starts only when all three pass.
    /// </summary>
    void OpenReportsWebsite() {
        if (busy || viewing || exporting || terminationUnknown)
            MessageBox.Show(this, "Finish or stop the current diagnostic before opening the website.", "Diagnostic active");
        else if (SellerWorkflow.ReportsUri(websiteOrigin) is not { } uri)
            MessageBox.Show(this, "This build has no approved website connection. Local diagnostics remain available in Advanced.", "Website unavailable");
        else if (fixture)
            MessageBox.Show(this, "Synthetic fixture: no browser was opened and no listing was connected.", "Synthetic website handoff");
        else {
            try { Process.Start(ShellOpen.For(uri.AbsoluteUri)); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { MessageBox.Show(this, "AlraTix could not be opened. Open the website shown in Help → Website connection in your browser.", "Website unavailable"); }
        }
    }

    /// <summary>
    /// With two or more adapters the combo box is shown; with zero or one, the single label is
    /// shown instead. The label shows a discovery failure first, then the single adapter, then the
    /// scanning text. For the selected adapter, deviceInfo shows its blocker or its free memory in
    /// whole MiB; for example, 8589934592 bytes / 1048576 shows as 8,192 MiB.
    /// </summary>
    void UpdateDevicePresentation() {
        gpuHelp.Text = packageSetupHelpNeeded ? "Help with package setup" : "Help with GPU setup";
        int deviceCount = inventory?.Devices.Length ?? 0;
        devices.Visible = deviceCount > 1;
        detectedDevice.Visible = deviceCount <= 1;
        detectedDevice.Text = discoveryFailure is not null ? "GPU discovery unavailable" : deviceCount == 1 ? inventory!.Devices[0].ToString() : discovering ? "Detecting your GPU…" : "No GPU detected";
        detectedDevice.AccessibleDescription = detectedDevice.Text;
        if (discovering) deviceInfo.Text = "Checking which GPUs are available for testing.";
        else if (discoveryFailure is not null) deviceInfo.Text = discoveryFailure;
        else if (inventory is not null && devices.SelectedIndex >= 0) {
            var adapter = inventory.Devices[devices.SelectedIndex];
            deviceInfo.Text = adapter.Blocker.Length > 0 ? adapter.Blocker + " Check your GPU and driver, then select Scan again." : $"Free GPU memory at last scan: {adapter.FreeMemoryBytes / 1_048_576:N0} MiB.";
        } else deviceInfo.Text = deviceCount > 1 ? $"We found {deviceCount} GPUs. Choose the one you intend to test." : "Check your Vulkan-capable GPU driver, then select Scan again.";
    }

    /// <summary>
    /// Scales every control's font from the sizes recorded on the first call, which walks the whole
    /// control tree under the window. Later calls reuse that snapshot, so controls added afterwards
    /// are not rescaled. The ratio is the requested size over the window's recorded size: with 9
    /// recorded and 12 requested, a 9-point control becomes 12 and a 13.5-point one becomes 18.
    /// Layout is suspended during the changes, then the window and the optional relayout callbacks
    /// refit.
    /// </summary>
    void ApplyTextSize(Control control, float size) {
        void Remember(Control item) {
            originalTextSizes[item] = item.Font.Size;
            foreach (Control child in item.Controls) Remember(child);
        }
        if (originalTextSizes.Count == 0) Remember(this);
        float ratio = size / originalTextSizes[this];
        SuspendLayout();
        foreach (var item in originalTextSizes)
            item.Key.Font = new Font(item.Key.Font.FontFamily, item.Value * ratio, item.Key.Font.Style);
        ResumeLayout(true);
        FitMainWindow(false, false); relayoutFieldGuide?.Invoke(); refreshSellerJourney?.Invoke(); relayoutResults?.Invoke();
    }
    /// <summary>
    /// UserFeedback.Describe turns the exception and category into a problem and remedy, shown as
    /// the heading and text of an error dialog. Only the Export category gets its own caption.
    /// </summary>
    void ShowOperationError(Exception error, FailureCategory category) {
        var recovery = UserFeedback.Describe(error, category);
        var page = new TaskDialogPage { Caption = category == FailureCategory.Export ? "Export could not be saved" : "AlraTix | GPUVerify", Heading = recovery.Problem, Text = recovery.Remedy, Icon = TaskDialogIcon.Error, AllowCancel = true };
        page.Buttons.Add(TaskDialogButton.OK);
        TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
    }
    /// <summary>
    /// The accessible name is the text with the &amp; mnemonic markers removed. The click handler
    /// awaits the action and passes any exception, with the given category, to ShowOperationError,
    /// so the async handler never rethrows.
    /// </summary>
    Button AddAsyncButton(Control panel, string text, Func<Task> action, FailureCategory operation = FailureCategory.Preflight) {
        var button = new Button { AutoSize = true, Text = text, AccessibleName = text.Replace("&", "") };
        button.Click += async (_, _) => { try { await action(); } catch (Exception ex) { ShowOperationError(ex, operation); } };
        panel.Controls.Add(button);
        return button;
    }
    /// <summary>
    /// Synchronous counterpart of AddAsyncButton, with the same naming and error routing.
    /// </summary>
    Button AddButton(Control panel, string text, Action action, FailureCategory operation = FailureCategory.Preflight) {
        var button = new Button { AutoSize = true, Text = text, AccessibleName = text.Replace("&", "") };
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { ShowOperationError(ex, operation); } };
        panel.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Returns at once while any other operation is active. Scanning drops a connected listing, so
    /// the user is asked first, and declining leaves everything unchanged. Old results, consent and
    /// Standard availability are then reset, and the window refreshes before the first await, so
    /// controls are disabled while the scan runs.
    /// </summary>
    async Task Discover() {
        if (busy || viewing || exporting || discovering || connecting || terminationUnknown) return;
        bool reconnectAfterScan = connectedListing is not null;
        if (reconnectAfterScan && !Confirm("Scanning again disconnects this listing. You can reconnect it after the scan. Continue?", "Scan for GPUs")) return;
        if (reconnectAfterScan) ClearListingConnection();
        // The failure category starts as Package and moves to Discovery only
        // after the package, version and capability checks pass. An error is therefore reported
        // against the step that raised it, and only package-stage failures set
        // packageSetupHelpNeeded.
        discovering = true; var operation = FailureCategory.Package;
        consent.Checked = false;
        discoveryFailure = null; packageSetupHelpNeeded = false;
        standardAvailable = false;
        inventory = null; devices.Items.Clear();
        status.Text = "Discovering adapters…";
        UpdateDevicePresentation(); UpdateButtons();
        // The finally block always clears discovering and refreshes the device area and buttons.
        // When the scan dropped a listing, it also tells the user to choose the listing again.
        try {
            // Fixture mode builds a synthetic inventory instead of running the worker, and the
            // scenario index picks a variant. Index 4 throws a discovery failure and 3 empties the
            // list. Indexes 5 and 6 change the telemetry binding, 8 adds a second device with
            // another device id, and 9 sets free memory to 512 MiB.
            if (fixture) {
                standardAvailable = true;
                if (scenarios.SelectedIndex == 4) throw new UserActionException(FailureCategory.Discovery);
                inventory = new("gpu-adapters-v1", "synthetic_fixture", new[] { new Adapter("SYNTHETIC NVIDIA fixture — no hardware measurement", 4318, 1, "Vulkan", "synthetic", "synthetic", "DiscreteGpu", false, "unique_vendor_device_match_not_physical_attestation", 12884901888, 8589934592) }, false);
                if (scenarios.SelectedIndex == 3) inventory = inventory with { Devices = Array.Empty<Adapter>() };
                if (scenarios.SelectedIndex == 5) inventory = inventory with { Devices = new[] { inventory.Devices[0] with { TelemetryBinding = "unavailable" } } };
                if (scenarios.SelectedIndex == 6) inventory = inventory with { Devices = new[] { inventory.Devices[0] with { TelemetryBinding = "ambiguous" }, inventory.Devices[0] with { Name = "SYNTHETIC second GPU", TelemetryBinding = "ambiguous" } } };
                if (scenarios.SelectedIndex == 8) inventory = inventory with { Devices = new[] { inventory.Devices[0], inventory.Devices[0] with { Name = "SYNTHETIC second GPU", DeviceId = 2 } } };
                if (scenarios.SelectedIndex == 9) inventory = inventory with { Devices = new[] { inventory.Devices[0] with { FreeMemoryBytes = 512UL * 1_048_576 } } };
            } else {
                package = await Task.Run(() => { WindowsHost.ValidateAcl(packageDir); return Package.Verify(packageDir); });
                // The worker's version report is accepted only if it has the expected schema,
                // reports no network use, matches the client version and targets Windows x86_64.
                // Otherwise an IOException is thrown while the category is still Package.
                string versionText = await ChildCommand.Read(WorkerExe, new[] { "version", "--json", "--no-network" }, TimeSpan.FromSeconds(15));
                using (var version = JsonDocument.Parse(versionText)) if (version.RootElement.GetProperty("schemaVersion").GetString() != "client-version-v1" || version.RootElement.GetProperty("networkUsed").GetBoolean() || version.RootElement.GetProperty("version").GetString() != Contract.ClientVersion || version.RootElement.GetProperty("targetOs").GetString() != "windows" || version.RootElement.GetProperty("targetArch").GetString() != "x86_64") throw new IOException("Incompatible bundled worker version/target.");
                else {
                    // Worker capabilities are required. Standard capabilities are optional: if
                    // they are missing, standardAvailable stays false and the other plans stay
                    // usable.
                    Contract.RequireWorkerCapabilities(version.RootElement);
                    try { Contract.RequireStandardCapabilities(version.RootElement); standardAvailable = true; }
                    catch (IOException) { standardAvailable = false; }
                }
                // From here on, failures count as Discovery. Listing devices has a 20-second
                // limit, against 15 seconds for the version query.
                operation = FailureCategory.Discovery;
                string devicesText = await ChildCommand.Read(WorkerExe, new[] { "devices", "--json", "--no-network" }, TimeSpan.FromSeconds(20));
                inventory = Inventory.Parse(devicesText);
            }
            foreach (var adapter in inventory.Devices) devices.Items.Add(adapter);
            // SellerWorkflow picks the initial selection from the device count alone.
            devices.SelectedIndex = SellerWorkflow.InitialDeviceSelection(inventory.Devices.Length);
            UpdateDevicePresentation();
            status.Text = inventory.Devices.Length == 0 ? "No adapter found. Check the installed Vulkan-capable driver; no test started." : inventory.Devices.Length == 1 ? "GPU detected automatically. No test has started." : "Choose a GPU before starting a diagnostic.";
            // In fixture mode, scenario 7 replaces the status with the Evidence feedback text.
            if (fixture && scenarios.SelectedIndex == 7) status.Text = UserFeedback.For(FailureCategory.Evidence).Text + " Retained prior attempts are in Local attempts; no tests restarted.";
        } catch (Exception ex) when (ex is IOException or JsonException or OperationCanceledException or InvalidOperationException or KeyNotFoundException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) {
            // Only the exception types listed above become a shown discovery failure. A failure in
            // the package stage also switches the help button to package setup.
            packageSetupHelpNeeded = operation == FailureCategory.Package;
            discoveryFailure = UserFeedback.Describe(ex, operation).Text;
            status.Text = discoveryFailure;
        } finally { discovering = false; if (reconnectAfterScan) SetConnectionFeedback("Scanning disconnected the listing. Choose your listing again when your GPU is ready."); UpdateDevicePresentation(); UpdateButtons(); }
    }
    /// <summary>
    /// Path of the worker executable inside the package directory; both the version query and the
    /// device query run it.
    /// </summary>
    string WorkerExe => Path.Combine(packageDir, "gpuverify.exe");
    /// <summary>
    /// True only when none of the blocking operations is running. Connecting is not part of it;
    /// callers check it separately where it applies.
    /// </summary>
    bool ActionsAvailable => !busy && !viewing && !exporting && !discovering && !terminationUnknown && !sharing;
    /// <summary>
    /// Casts the selected index straight to TestPlan, so the order of the plans list must match the
    /// enum values.
    /// </summary>
    TestPlan DiagnosticPlan => (TestPlan)plans.SelectedIndex;
    /// <summary>
    /// The listing chooser needs a real run rather than the fixture, no active operation or
    /// connection, Standard capabilities, and a selected GPU that meets the Standard plan's
    /// requirements.
    /// </summary>
    bool CanChooseListing => !fixture && ActionsAvailable && !connecting && standardAvailable && DeviceRequirement(TestPlan.Standard) is null;
    /// <summary>
    /// Returns null when the selected adapter can run the plan. Otherwise it returns the first
    /// reason found, in this order: scan in progress, no inventory, empty inventory, no selection,
    /// adapter blocker, too little free memory. Unknown free memory (null) passes the memory check.
    /// A requirement of 2147483648 bytes is shown as 2,048 MiB.
    /// </summary>
    string? DeviceRequirement(TestPlan plan) {
        if (discovering) return "Scanning for GPUs…";
        if (inventory is null) return "GPU readiness is unavailable. Review the details above or select Scan again.";
        if (inventory.Devices.Length == 0) return "No GPU detected. Check your GPU driver, then select Scan again.";
        if (devices.SelectedIndex < 0) return "Choose the GPU you intend to test.";
        var adapter = inventory.Devices[devices.SelectedIndex];
        if (adapter.Blocker.Length > 0) return "The selected GPU cannot run this test. Review GPU readiness above.";
        ulong required = Plans.RequiredFreeMemoryBytes(plan);
        return adapter.FreeMemoryBytes is { } free && free < required ? $"This test needs {required / 1_048_576:N0} MiB of free GPU memory. Close other GPU apps, then select Scan again." : null;
    }
    string CancelAction => managedVerificationActive ? "Cancel listing verification" : "Cancel test";
    /// <summary>
    /// Recomputes every control from the shared flags, so call it after any of them change. Cancel
    /// is enabled only while busy and not already cancelling. The cancel toolbar also stays visible
    /// while termination is unconfirmed.
    /// </summary>
    void UpdateButtons() {
        cancel.Enabled = busy && !cancelling;
        cancel.Text = managedVerificationActive ? "&Cancel listing verification" : "&Cancel test";
        cancel.AccessibleName = CancelAction;
        if (cancelToolbar is not null) cancelToolbar.Visible = busy || terminationUnknown;
        bool allowed = ActionsAvailable;
        // blocked combines device readiness for the chosen plan with Standard availability. Start
        // also needs no connection in progress and both acknowledgement boxes checked.
        string? blocked = DeviceRequirement(DiagnosticPlan) ?? (DiagnosticPlan == TestPlan.Standard && !standardAvailable ? "Choose another local diagnostic or install the matching package for Standard." : null);
        start.Enabled = allowed && !connecting && blocked is null && engineering.Checked && consent.Checked;
        // Shows the first state that matches, following the same priority as the blocking flags,
        // so the user sees why Start is disabled.
        startHelp.Text = busy ? (cancel.Enabled ? "Test active. Cancel is available in the toolbar." : "Waiting for the test to stop.") : terminationUnknown ? "Process termination is unconfirmed. Wait for confirmation before starting another test." : exporting ? "Wait for the export to finish." : viewing ? "Wait for evidence inspection to finish." : sharing ? "Wait for private sharing to finish." : connecting ? "Finish choosing your listing in the browser, or cancel the connection above." : blocked ?? (!engineering.Checked ? "Acknowledge experimental access before starting." : !consent.Checked ? "Save your work, close other GPU apps, then check the consent box." : "Ready to run the selected local diagnostic.");
        // Listing verification is always checked against the Standard plan, whatever plan is
        // selected.
        string? managedBlocker = DeviceRequirement(TestPlan.Standard) ?? (!standardAvailable ? "Install the matching GPUVerify package to run listing verification." : null);
        primaryVerification.Text = connectedListing is null ? "Choose your &listing" : "Start &verification";
        primaryVerification.AccessibleName = connectedListing is null ? "Choose your listing in browser" : "Start listing verification";
        // With no listing, the button opens the chooser. With one, it also needs consent and the
        // listing's CanRun check against the selected device and its binding at the current time.
        // Because of short-circuiting, CanRun is reached only when managedBlocker is null, which
        // means inventory exists and a device is selected.
        primaryVerification.Enabled = connectedListing is null ? CanChooseListing : !fixture && allowed && !connecting && consent.Checked && managedBlocker is null && connectedListing.CanRun(devices.SelectedIndex, inventory!.Devices[devices.SelectedIndex].Binding, DateTimeOffset.UtcNow);
        // Stored connection feedback wins over every computed message. The last fallback, which
        // suggests renewing the connection, covers the case where every other check passes but
        // CanRun refuses.
        verificationHelp.Text = connectionFeedback ?? (busy && managedVerificationActive ? "Listing verification is running. Cancel listing verification stays available in the toolbar." : connectedListing?.AttemptStarted == true ? "This attempt is retained. Choose your listing again to start a new attempt." : connecting ? "Finish choosing your listing in the browser, or cancel the connection above." : managedBlocker ?? (connectedListing is null ? "Select a listing to continue." : !allowed ? "Wait for the current operation to finish." : !consent.Checked ? "Save your work, close other GPU apps and confirm before starting." : primaryVerification.Enabled ? "Ready to start verification." : "Choose your listing again to renew the connection."));
        // While connecting, the connect button becomes a cancel button. Once cancellation has been
        // requested, it is disabled and reads Cancelling….
        bool cancellationPending = connecting && connectionCancellation?.IsCancellationRequested == true;
        connectListing.Enabled = connecting ? !cancellationPending : CanChooseListing;
        connectListing.Text = connecting ? cancellationPending ? "Cancelling…" : "Cancel connection" : connectedListing is null ? "Choose your listing" : "Change listing";
        connectListing.AccessibleName = connecting ? connectListing.Text : connectListing.Text + " in browser";
        // Reopen is shown only while connecting, with a request that has not been cancelled and no
        // listing connected yet.
        openPendingConnection.Visible = connecting && !cancellationPending && connectionRequest is not null && connectedListing is null;
        disconnectListing.Visible = connectedListing is not null;
        disconnectListing.Enabled = allowed && !connecting;
        importPairing.Enabled = allowed && !connecting;
        localDiagnosticSetup.Enabled = allowed;
        if (emptyHistoryAction is not null) emptyHistoryAction.Enabled = allowed;
        // Checks on each refresh that the saved export file still exists on disk.
        if (lastExportButton is not null) lastExportButton.Enabled = allowed && savedExportPath is not null && System.IO.File.Exists(savedExportPath);
        if (saveReportButton is not null) saveReportButton.Enabled = allowed && currentReportAvailable;
        if (privateExportButton is not null) privateExportButton.Enabled = allowed && current is not null;
        if (openFolderButton is not null) openFolderButton.Enabled = allowed && current is not null;
        if (viewAttemptButton is not null) viewAttemptButton.Enabled = allowed && history.SelectedItem is AttemptHistory;
        if (deleteAttemptButton is not null) deleteAttemptButton.Enabled = allowed && history.SelectedItem is AttemptHistory;
        history.Enabled = allowed;
        UpdatePrivateSharing(allowed);
        // Shows the first matching state. While exporting, any progress text replaces the default
        // saving message; otherwise the export outcome, if set, wins over the generic hint.
        actionHelp.Text = busy ? "Actions become available after the test and evidence inspection finish." : viewing ? "Inspecting retained evidence…" : exporting ? privateExportProgress ?? "Saving private evidence…" : terminationUnknown ? "Actions are blocked until process termination is resolved." : exportOutcome ?? (currentReportAvailable ? "The redacted TXT is for sharing. The private ZIP includes raw diagnostic files and device identifiers." : "Open a saved attempt or run a local diagnostic to save a copy.");
        refreshSellerJourney?.Invoke();
        UpdateActivity();
        // Scanning and device choice are also locked while a connection is in progress. The plan,
        // acknowledgement, consent and scenario controls follow only the general availability.
        discover.Enabled = allowed && !connecting; devices.Enabled = allowed && !connecting; plans.Enabled = allowed; engineering.Enabled = allowed; consent.Enabled = allowed; scenarios.Enabled = allowed;
    }
}
