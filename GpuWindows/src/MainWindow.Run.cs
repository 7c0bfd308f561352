/*
 * Runs one GPU diagnostic attempt from the Start button to the results page. OnStartClicked passes
 * any exception that escapes RunAttemptAsync to ShowOperationError. RunAttemptAsync first clears
 * the window's per-attempt state and re-verifies the package and the device list. It then creates
 * and locks a session and runs each planned step through a WorkerJob, polling it until it stops or
 * reaches its deadline. After each step it drains and inspects that step's evidence. The finally
 * block always restores the busy and cancel flags and the buttons, then switches to the results
 * tab.
 */
using System.Diagnostics;
using System.Text.Json;

namespace GpuWindows;

internal sealed partial class MainWindow : Form
{
    private async void OnStartClicked(object? sender, EventArgs e)
    {
        if (!start.Enabled) return;
        try { await RunAttemptAsync(DiagnosticPlan); }
        catch (Exception error) { ShowOperationError(error, FailureCategory.ActiveTest); }
    }

    /// <summary>
    /// Runs one attempt: rechecks the package and GPU list, creates and locks the session, runs
    /// each step of the plan through the worker under its deadline, inspects each step's evidence
    /// and goes on only while the plan may continue; then shows the results page.
    /// </summary>
    private async Task RunAttemptAsync(TestPlan plan, ConnectedListing? listing = null)
    {
        // Returns silently while another operation runs, after an earlier stop could not be
        // confirmed, or when no device is chosen. busy is set before the first await, so a second
        // click cannot start an overlapping attempt.
        if (busy || viewing || exporting || discovering || terminationUnknown || inventory is null || devices.SelectedIndex < 0) return;
        // The index is captured before any await, so changing the selection during the run does
        // not change which device this attempt tests.
        var device = devices.SelectedIndex;
        var adapter = inventory.Devices[device];
        busy = true; cancelling = false; testDeadlineReached = false; stopTask = null;
        managedVerificationActive = listing is not null;
        ResetPrivateSharing(true);
        current = null;
        currentReportAvailable = false;
        inspectedReports.Clear();
        reviewedAttemptOutcome = SellerAttemptOutcome.None;
        resultGpuName = adapter.Name;
        resultListingTitle = listing?.Title;
        attemptNotice = null;
        report.Text = "";
        feedback = new();
        elapsed = Stopwatch.StartNew();
        status.Text = TestStageText();
        UpdateButtons();
        refreshSellerJourney?.Invoke();
        // planned stays 0 when a failure happens before the steps are built, so finalized stays
        // false and the summary reports nothing planned.
        var planned = 0;
        var finalized = false;
        string heading = "Diagnostic finished.";
        try
        {
            package = await Task.Run(() => { WindowsHost.ValidateAcl(packageDir); return Package.Verify(packageDir); });
            await Task.Run(() => WindowsHost.Preflight(sessions.Root));
            // The device list is read again from the worker with no network and a 20-second limit,
            // and compared against the chosen index before any session is created.
            inventory.Recheck(device, Inventory.Parse(await ChildCommand.Read(WorkerExe, ["devices", "--json", "--no-network"], TimeSpan.FromSeconds(20))));
            // Listing runs pass the service address and the expected binding; plain diagnostic
            // runs pass null for both.
            current = sessions.Create(package.WorkerSha256, device, adapter, plan, listing is null ? null : "https://alratix.com", listing?.ExpectedSessionBinding);
            // The session record stays open for reading only, so it cannot change during the run.
            sessionLock = new FileStream(Path.Combine(current, "session.json"), FileMode.Open, FileAccess.Read, FileShare.Read);
            var record = Contract.ReadSession(Contract.BoundedText(Path.Combine(current, "session.json"), 16_384));
            var id = Path.GetFileName(current);
            // A listing that carries an expected session binding runs only its single listing step
            // instead of the plan's steps.
            var steps = listing?.ExpectedSessionBinding is { } binding ? [ListingStep(device, current, binding)] : Plans.Build(plan, device, current);
            planned = steps.Length;
            foreach (var step in steps)
            {
                // The placeholder profile "standard_v1" is replaced by the profile derived from
                // the locked session record.
                var profile = step.Profile == "standard_v1" ? Contract.StandardProfile(record) : step.Profile;
                finalJsonMode = step.OutputMode == WorkerOutputMode.FinalJson;
                worker = new WorkerJob(WorkerExe, Plans.WorkerArguments(step, id));
                // Final-JSON steps collect standard output whole; other steps read it live with
                // this session id and profile.
                if (finalJsonMode) finalOutput = new FinalJsonDrain(worker.StandardOutput);
                else streamReader = new LiveStreamReader(worker.StandardOutput, id, profile);
                var deadline = Stopwatch.StartNew();
                // Polls every 200 ms. For example, with DeadlineSeconds 60, the first poll at or
                // after 60 s marks the deadline as reached and calls Cancel. Polling then
                // continues until the worker stops or termination becomes unknown.
                while (!worker.Stopped && !terminationUnknown)
                {
                    if (!cancelling && deadline.Elapsed.TotalSeconds >= step.DeadlineSeconds) { testDeadlineReached = true; await Cancel(); }
                    else await Task.Delay(200);
                }
                // A pending stop decides whether termination was confirmed; a false result marks
                // it unknown, which ends the loop below and blocks further tests.
                if (stopTask is not null) terminationUnknown = !await stopTask;
                await DrainLive();
                // -1 stands for a worker that never reported stopping.
                var exitCode = worker.Stopped ? worker.ExitCode : -1;
                worker.Dispose();
                // Clearing these per step lets the next step start fresh and keeps the finally
                // block from disposing the same worker twice.
                worker = null; streamReader = null; finalOutput = null; finalJsonMode = false;
                if (terminationUnknown) break;
                inspectingRunEvidence = true;
                status.Text = TestStageText();
                string projection;
                // inspectingRunEvidence is true only while Inspect runs, so TestStageText shows
                // the inspection stage just then.
                try { projection = await Inspect(step.Output, record.WorkerHash, device, profile); }
                finally { inspectingRunEvidence = false; }
                var presentation = ReportPresentation.FromProjection(projection);
                inspectedReports.Add(presentation);
                report.Text += presentation.Details;
                using var result = JsonDocument.Parse(projection);
                // The run stops after a cancel, or when CanContinue rejects this step's exit code
                // and projection.
                if (cancelling || !Plans.CanContinue(exitCode, result.RootElement)) break;
            }
            // Every planned step must have produced an inspected report; with 3 steps planned, a
            // break after 2 leaves the run unfinalized.
            finalized = !cancelling && !terminationUnknown && inspectedReports.Count == planned;
            heading = cancelling ? testDeadlineReached ? "Diagnostic stopped at its time limit." : "Diagnostic cancelled." : heading;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException or FormatException or System.ComponentModel.Win32Exception)
        {
            // A failure before the session exists is reported as preflight; any later failure is
            // reported as evidence.
            attemptNotice = UserFeedback.Describe(error, current is null ? FailureCategory.Preflight : FailureCategory.Evidence).Text;
            // A stopped worker may leave evidence that cannot be inspected; the stop is what happened.
            heading = cancelling ? testDeadlineReached ? "Diagnostic stopped at its time limit." : "Diagnostic cancelled." : "Diagnostic could not finish.";
            report.Text += "INCOMPLETE — interrupted, missing or corrupt original evidence. Retained partial files can be exported privately. No automatic restart.";
            // A worker still running is stopped, reusing any stop already pending, and the result
            // decides whether termination is known.
            if (worker is not null) { stopTask ??= worker.Stop(); terminationUnknown = !await stopTask; }
        }
        finally
        {
            worker?.Dispose(); worker = null; streamReader = null; finalOutput = null; finalJsonMode = false;
            sessionLock?.Dispose(); sessionLock = null;
            elapsed.Stop();
            busy = false; cancelling = false; managedVerificationActive = false;
            // A listing attempt keeps its session for private sharing even when it failed or was
            // cancelled.
            if (listing is not null && current is not null) { shareableAttempt = current; shareableConnection = listing; }
            currentReportAvailable = report.Text.Length > 0;
            SetReportSummary(heading, planned, finalized, feedback.Errors > 0);
            status.Text = terminationUnknown ? "Test stop unconfirmed. Another test is blocked." : heading;
            live.Text = "No test is running.";
            UpdateActivity();
            UpdatePrivateSharing(true);
            UpdateButtons();
            RefreshHistory();
            // The results tab is shown after every attempt, including one that failed in
            // preflight.
            tabs.SelectedTab = results;
            showingResults?.Invoke();
            FinishQueuedClose();
        }
    }
}
