using System.Diagnostics;
using System.Drawing;

namespace GpuWindows;

internal sealed partial class MainWindow : Form
{
    // Mono's Windows Forms has no Control.DeviceDpi; the screen's DPI stands in for it.
    private new int DeviceDpi => DisplayDpi.Value;

    /// <summary>The connected listing and the required checks that the setup page summarizes.</summary>
    private (ConnectedListing? ActiveConnection, string RequiredCheckSummary) CurrentFieldGuide
    {
        get
        {
            var listing = connectedListing is { } connection && connection.Validation.ExpiresAt > DateTimeOffset.UtcNow ? connection : null;
            if (listing is null) return (null, OwnerStandardSummary.BeforeConnection);
            if (listing.AttemptStarted) return (listing, "Selected-listing evidence recorded: this connection's attempt is retained on this computer.");
            try { return (listing, OwnerStandardSummary.Read(packageDir)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
            { return (listing, "The required checks could not be read from this package. Reconnect your listing with the complete matching GPUVerify package."); }
        }
    }

    private void Reveal(Control target)
    {
        tabs.SelectedTab = run;
        panel.ScrollControlIntoView(target);
    }

    private void ShowVerificationGuide(VerificationGuideTopic topic)
    {
        using var guide = new VerificationGuideDialog(Font, topic);
        guide.ShowDialog(this);
    }

    /// <summary>The guide topic for the results page: sharing recovery, website status or results.</summary>
    private VerificationGuideTopic ResultsGuideTopic() =>
        preUploadRecovery is not null && current == preUploadRecoveryAttempt ? VerificationGuideTopic.SharingRecovery
        : HasCurrentSharingStatusLink || HasHistoricalStatusLink ? VerificationGuideTopic.Website
        : VerificationGuideTopic.Results;

    private void SetPage(int step)
    {
        SelectStage(step);
        MarkStage(step);
    }

    private void OpenPublications() => tabs.SelectedTab = publication;

    private void LayoutStepAssembly()
    {
        // The check summary wraps inside the listing's width.
        checkDetails.MaximumSize = new Size(Math.Max(1, listing.Width), 0);
        detailsLink.MaximumSize = checkDetails.MaximumSize;
    }

    private void LayoutConnectionAssembly()
    {
        // The listing name takes what the heading and the connect link leave of the listing row.
        var fixedColumns = listing.Padding.Horizontal + listing.GetColumnWidths()[0] + connectListing.Width + connectListing.Margin.Horizontal + listingName.Margin.Horizontal;
        listingName.MaximumSize = new Size(Math.Max(60, listing.Width - fixedColumns), 0);
    }

    private void OnDetectedDeviceTextChanged(object? sender, EventArgs e) => LayoutSections();
    private void OnDetectedDeviceFontChanged(object? sender, EventArgs e) => LayoutSections();
    private void OnPlansSizeChanged(object? sender, EventArgs e) => LayoutSections();
    private void OnListingStatusResized(object? sender, EventArgs e) => LayoutListing();

    private void OnTabChanged(object? sender, EventArgs e)
    {
        // The rail, the compact picker and the toolbar follow the page shown.
        MarkStage(tabs.SelectedTab == run ? selectedVerificationView ?? suggestedVerificationView : tabs.SelectedTab == results ? 2 : tabs.SelectedTab == previous ? -1 : 3);
        selfTest.Checked = tabs.SelectedTab != previous;
        saved.Checked = tabs.SelectedTab == previous;
        if (tabs.SelectedTab == results) relayoutResults?.Invoke();
        else if (tabs.SelectedTab == run) relayoutFieldGuide?.Invoke();
        else if (tabs.SelectedTab == publication) LayoutListing();
    }

    /// <summary>Applies the seller journey wording of the current context to the rail and pages.</summary>
    private void RefreshSellerJourney()
    {
        var context = CurrentSellerContext();
        var journey = preUploadRecovery is not null && current == preUploadRecoveryAttempt
            ? SellerWorkflow.PresentRecovery(context, preUploadRecovery)
            : SellerWorkflow.PresentLocal(context);
        for (var i = 0; i < journey.Stages.Count && i < steps.Count; i++)
        {
            var stage = journey.Stages[i];
            stepStatuses[i].Text = stage.StatusText;
            steps[i].AccessibleName = stage.Title + ": " + stage.StatusText;
            finishStages[i].Text = stage.StatusText + ". " + stage.Detail;
        }
        suggestedVerificationView = Math.Min(journey.CurrentStage, 1);
        resultHeadline.Text = journey.Headline;
        localOutcome.Text = journey.LocalOutcomeSummary ?? "";
        localOutcome.Visible = journey.LocalOutcomeSummary is not null;
        resultCustody.Text = journey.UploadStatus is { } upload ? journey.Detail + "\r\n" + upload : journey.Detail;
        resultContext.Text = ResultContextText();
        resultNotice.Text = attemptNotice ?? "";
        resultNotice.Visible = attemptNotice is not null;
        resultNextStep.Text = journey.NextStep;
        finishContext.Text = ResultContextText();
        finishCustody.Text = journey.UploadStatus ?? journey.Detail;
        finishNext.Text = journey.NextStep;
        finishReviewDetails.Visible = current is not null && journey.UploadNeedsReview;
        finishReturnToResults.Visible = current is not null && !journey.UploadNeedsReview;
        if (tabs.SelectedTab == run) MarkStage(selectedVerificationView ?? suggestedVerificationView);
        relayoutResults?.Invoke();
    }

    private void OnPrivateSharingStatusChanged(object? sender, EventArgs e)
    {
        privateSharingStatus.AccessibleDescription = privateSharingStatus.Text;
        refreshSellerJourney?.Invoke();
    }

    private void OnSharingButtonEnabledChanged(object? sender, EventArgs e) => relayoutResults?.Invoke();

    private void OnScenarioChanged(object? sender, EventArgs e) { consent.Checked = false; UpdateButtons(); }
    private void OnDeviceChanged(object? sender, EventArgs e) { consent.Checked = false; UpdateDevicePresentation(); UpdateButtons(); }
    private void OnPlanChanged(object? sender, EventArgs e) { consent.Checked = false; UpdateButtons(); }
    private void OnEngineeringChanged(object? sender, EventArgs e) => UpdateButtons();
    private void OnConsentChanged(object? sender, EventArgs e) => UpdateButtons();

    private void OpenGpuSetupHelp(object? sender, LinkLabelLinkClickedEventArgs e) =>
        ShowVerificationGuide(packageSetupHelpNeeded ? VerificationGuideTopic.Package : VerificationGuideTopic.Gpu);

    private void ReportBackgroundFailure(Exception error)
    {
        if (IsDisposed) return;
        BeginInvoke(new Action(() => UpdateHistoryState(UserFeedback.Describe(error, FailureCategory.Evidence).Text)));
    }

    private async void OnWindowShown(object? sender, EventArgs e)
    {
        LayoutSections();
        await Discover();
    }

    private void OnWindowClosing(object? sender, FormClosingEventArgs e)
    {
        // A running test or export is stopped first; the window closes once it has ended.
        if (busy)
        {
            e.Cancel = true;
            if (closeAfterTest || !Confirm("A test is running. Stop it and close GPUVerify? Files from the unfinished test stay on this computer.", "Close GPUVerify", "Stop test and close", "Keep testing")) return;
            closeAfterTest = true;
            _ = Cancel();
        }
        else if (exporting)
        {
            e.Cancel = true;
            closeAfterExport = true;
            CancelPrivateExport();
        }
    }

    private void OnWindowClosed(object? sender, FormClosedEventArgs e)
    {
        timer.Stop();
        connectionCancellation?.Cancel();
        ReleaseBrowserRequest();
        connectedListing?.Dispose();
        ResetPrivateSharing();
        sessionLock?.Dispose();
    }

    // The buyer dialog holds the browser opening setup.
    private void OpenBuyerBrowserSetup(object? sender, EventArgs e) => OpenBuyerJourney(null);
    /// <summary>Shows the last saved export in the file manager.</summary>
    private void OpenLastExportLocation()
    {
        if (savedExportPath is null || !File.Exists(savedExportPath)) return;
        var folder = Path.GetDirectoryName(savedExportPath)!;
        Contract.SafePath(folder);
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = false,
            ArgumentList = { "/select,", savedExportPath }
        });
    }

    /// <summary>Re-inspects the selected attempt's original evidence and shows its results.</summary>
    private async Task ViewSelectedAttemptAsync()
    {
        if (busy || viewing || exporting || terminationUnknown || history.SelectedItem is not AttemptHistory attempt) return;
        ResetPrivateSharing(true);
        current = sessions.Resolve(attempt.Id);
        viewing = true;
        UpdateButtons();
        try { await OpenSelectedAttemptAsync(); }
        finally { viewing = false; UpdateButtons(); refreshSellerJourney?.Invoke(); }
        tabs.SelectedTab = results;
        showingResults?.Invoke();
    }

    private Task LoadSessionsAsync() => Task.Run(() => { if (!IsDisposed) Invoke(new Action(RefreshHistory)); });

    private void DrawHistoryItem(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index >= 0 && e.Index < history.Items.Count && history.Items[e.Index] is AttemptHistory attempt)
        {
            var bounds = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 5, Math.Max(1, e.Bounds.Width - 16), Math.Max(1, e.Bounds.Height - 10));
            TextRenderer.DrawText(e.Graphics, HistoryRowText(attempt), e.Font ?? history.Font, bounds, (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : history.ForeColor, HistoryTextFlags);
        }
        e.DrawFocusRectangle();
    }

    private void OnHistorySelectionChanged(object? sender, EventArgs e) => UpdateButtons();

    private async void OnHistoryDoubleClick(object? sender, MouseEventArgs e)
    {
        if (history.IndexFromPoint(e.Location) < 0 || viewAttemptButton?.Enabled != true) return;
        try { await ViewSelectedAttemptAsync(); }
        catch (Exception error) { ShowOperationError(error, FailureCategory.Evidence); }
    }

    private void OnHistoryResized(object? sender, EventArgs e) => ResizeHistoryRows();
    private void OnHistoryFontChanged(object? sender, EventArgs e) => ResizeHistoryRows();
}
