/*
 * Checks a test attempt's retained evidence files against their session before handing the folder
 * to a separate evidence program, and drives the window's live readings, attempt history and
 * report export. Inspect reads the session record from the attempt folder's parent. It matches the
 * record against the worker hash, the device and the adapter. The checks differ by profile, and
 * the program's output is returned as the projection. Tick runs periodically: while idle it only
 * expires the listing connection, and while busy it pulls stream frames into feedback and rebuilds
 * the live, activity and progress text.
 */
using System.Text.Json;
using System.Globalization;

namespace GpuWindows;
sealed partial class MainWindow : Form
{
    private async Task<string> Inspect(string folder, string hash, int device, string profile)
    {
        // session.json sits one level above the attempt folder, and its Id must equal that parent
        // folder's name. For example, for folder ".../abc/run1" the file ".../abc/session.json"
        // needs Id "abc". Schema version, worker hash and device must also match, or the attempt
        // is rejected with IOException. 16384 is passed as the read bound.
        var session = Contract.ReadSession(Contract.BoundedText(Path.Combine(Path.GetDirectoryName(folder)!, "session.json"), 16384)); if (session.SchemaVersion != Contract.Version || session.Id != Path.GetFileName(Path.GetDirectoryName(folder)) || session.WorkerHash != hash || session.Device != device) throw new IOException("Session binding mismatch.");
        if (profile is "standard_v1" or "standard_v2")
        {
            // The caller's profile must equal the one Contract.StandardProfile derives from the
            // saved session, so a v1 request cannot be accepted for a session recorded as v2 or
            // the reverse.
            if (profile != Contract.StandardProfile(session)) throw new IOException("Saved Standard profile changed.");
            var retained = Contract.BoundedText(Path.Combine(folder, "standard.json"), 8 * 1024 * 1024);
            // Only v2 also checks the retained file against the session's StandardSessionBinding;
            // v1 checks device and adapter binding only.
            if (profile == "standard_v2") StandardBinding.ValidateSessionBound(retained, device, session.AdapterBinding, session.StandardSessionBinding);
            else StandardBinding.Validate(retained, device, session.AdapterBinding);
            // Arguments are folder, hash, invariant-culture device number and profile. Standard
            // profiles take their deadline from InspectionDeadline rather than the fixed 30
            // seconds used below.
            var projected = await ChildCommand.Read(Path.Combine(packageDir, "gpu-windows-evidence.exe"), [folder, hash, device.ToString(CultureInfo.InvariantCulture), profile], StandardBinding.InspectionDeadline(profile));
            // For v2 the program's output is checked against the same session binding as the
            // input. The null-forgiving operator relies on v2 sessions carrying that binding.
            if (profile == "standard_v2") StandardBinding.ValidateProjection(projected, session.StandardSessionBinding!);
            return projected;
        }
        if (profile is "thorough_v1" or "thorough_exposure_v4")
        {
            // thorough_v1 keeps its plan in thorough.json and thorough_exposure_v4 in
            // exposure.json. The file must parse as JSON before the engineering binding check
            // runs.
            var nested = Path.Combine(folder, profile == "thorough_v1" ? "thorough.json" : "exposure.json");
            using var retained = JsonDocument.Parse(Contract.BoundedText(nested, 8 * 1024 * 1024));
            Plans.ValidateEngineeringBinding(retained.RootElement, device, session.AdapterBinding);
            return await ChildCommand.Read(Path.Combine(packageDir, "gpu-windows-evidence.exe"), [folder, hash, device.ToString(CultureInfo.InvariantCulture), profile], TimeSpan.FromSeconds(30));
        }
        if (profile is not "sustained")
        {
            // Every profile other than the standard, thorough and sustained ones is checked
            // through the adapter recorded in run.json.
            var retained = Contract.BoundedText(Path.Combine(folder, "run.json"), 8 * 1024 * 1024);
            using var retainedDocument = JsonDocument.Parse(retained);
            var selected = retainedDocument.RootElement.GetProperty("adapter"); // Required JSON null or exact metadata remains mandatory.
            // A JSON null adapter passes; any other value must deserialize to an Adapter whose
            // Binding equals the session's. If "adapter" is missing, GetProperty throws rather
            // than passing.
            if (selected.ValueKind != JsonValueKind.Null && (JsonSerializer.Deserialize<Adapter>(selected.GetRawText(), Contract.Json)?.Binding != session.AdapterBinding)) throw new IOException("Selected adapter binding changed.");
        }
        else
        {
            // The sustained runner records its adapter observation in events.jsonl
            // rather than in run.json. Validate that binding before projecting
            // the duration evidence.
            var sustainedAdapterObserved = false;
            // Each line must be a JSON object with an "event" property, or GetProperty throws.
            // Lines whose event is not "adapter" are skipped.
            foreach (var line in EvidenceFiles.Lines(Path.Combine(folder, "events.jsonl")))
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.GetProperty("event").GetString() != "adapter") continue;
                var adapter = JsonSerializer.Deserialize<Adapter>(document.RootElement.GetProperty("data").GetRawText(), Contract.Json);
                // Every adapter event must match, not just the first, so one mismatched
                // observation anywhere in the file rejects the attempt.
                if (adapter?.Binding != session.AdapterBinding) throw new IOException("Sustained adapter binding changed.");
                sustainedAdapterObserved = true;
            }
            // A file with no adapter event at all is rejected, so an empty events.jsonl cannot
            // pass.
            if (!sustainedAdapterObserved) throw new IOException("Sustained adapter observation missing.");
        }
        // Shared by the run.json and sustained paths once their adapter check has passed, with a
        // fixed 30-second limit.
        return await ChildCommand.Read(Path.Combine(packageDir, "gpu-windows-evidence.exe"), [folder, hash, device.ToString(CultureInfo.InvariantCulture), profile], TimeSpan.FromSeconds(30));
    }
    static string Format(string projection) => ReportFormatter.Format(projection);
    void SetReportSummary(string heading, int plannedComponents = 0, bool finalized = false, bool observedMismatch = false)
    {
        // The outcome is recomputed from all inspected reports on every call, while attemptNotice
        // below is set only once.
        reviewedAttemptOutcome = SellerWorkflow.SummarizeAttempt(inspectedReports, plannedComponents, finalized, observedMismatch);
        // The ??= keeps any notice already set. Otherwise the notice comes from the first report
        // whose Execution is one of the four listed texts; other values map to null and are
        // skipped. If none match, the notice stays null.
        attemptNotice ??= inspectedReports.Select(item => item.Execution).Select(execution => execution switch
        {
            "Deadline reached" => "The retained evidence records that the test reached its time limit.",
            "Worker failed" => "The retained evidence records that the test process failed.",
            "Operational failure" => "The retained evidence records a failure before the checks could finish.",
            "Prerequisites not supported" => "The retained evidence records that a test prerequisite was unavailable.",
            _ => null
        }).FirstOrDefault(notice => notice is not null);
        // Components are numbered from 1 in list order, so two reports give "Component 1: …" and
        // "Component 2: …". With no reports a fixed failure message replaces the list.
        var rows = inspectedReports.Count == 0 ? heading + "\r\nSelf-Tested / unverified.\r\n\r\nNo validated component summary is available. Review the failure or interruption details."
            : heading + "\r\nSelf-Tested / unverified.\r\n\r\n" + string.Join("\r\n\r\n", inspectedReports.Select((item, index) => $"Component {index + 1}: {item.Summary}"));
        reportSummary.Text = rows;
        refreshSellerJourney?.Invoke();
    }

    void Tick()
    {
        if (!busy)
        {
            // While idle, only listing expiry is checked, and not while sharing. Expiry compares
            // the validation's ExpiresAt with the current UTC time.
            if (!sharing && connectedListing is not null && connectedListing.Validation.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                ClearListingConnection();
                SetConnectionFeedback("The listing connection expired. Choose your listing again.");
                UpdateButtons();
                relayoutFieldGuide?.Invoke();
                revealConnectionFeedback?.Invoke();
            }
            return;
        }
        // Frames are applied before the texts are built, so the stage and progress below reflect
        // the newest frame.
        ApplyLive();
        UpdateActivity();
        // && binds tighter than ||, so a missing worker pauses readings only outside fixture mode.
        // The branch order matches TestStageText.
        if (cancelling || inspectingRunEvidence || worker is null && !fixture)
            live.Text = "Live readings pause while the app starts, stops or checks saved evidence.";
        else if (finalJsonMode)
            live.Text = "Review any retained measurements after the test finishes.";
        else if (LiveReadingsUnavailable)
            live.Text = "Live readings are unavailable. Review retained measurements after the app checks the saved evidence.";
        else
        {
            // Age is clamped at zero for a sample timestamp ahead of the clock, and is null when
            // no sample has been seen.
            var age = feedback.SampleUnixMs is { } sampleUnixMs
                ? Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sampleUnixMs)
                : (long?)null;
            // All metrics turn "unavailable / stale" once the sample is older than 3000 ms; an age
            // of 3500 ms hides every reading. Power arrives in milliwatts, so 250000 mW shows as
            // "250 W" after F0 rounding.
            string Metric(double? value, string unit) => age is not null and <= 3000 ? (value is { } actual ? $"{actual:F0} {unit}" : "unavailable") : "unavailable / stale";
            live.Text = $"Live diagnostic readings\nTemperature: {Metric(feedback.Temperature, "°C")} • utilization: {Metric(feedback.Utilization, "%")} • board power: {Metric(feedback.PowerMw / 1000, "W")} • sample age: {(age is { } actualAge ? actualAge + " ms" : "unavailable")}\nChecked values observed: {feedback.CheckedWords:N0} (cumulative across phases) • detected error lower bound: {feedback.Errors:N0}\nRemaining time unavailable. Evidence checks and cleanup follow the GPU checks.";
        }
    }

    /// <summary>
    /// Several stage names share one label, and any unlisted or null phase falls back to the
    /// waiting text.
    /// </summary>
    string DiagnosticPhaseText() => feedback.Phase switch
    {
        "starting" or "preflight" => "Preparing test",
        "idle" => "Idle baseline",
        "calibration" => "Calibrating workload",
        "compute" or "diverse_compute" => "Checking compute outputs",
        "vram" or "memory" => "Checking allocated memory",
        "broad_memory" => "Checking broad memory regions",
        "targeted_memory" => "Checking selected memory regions",
        "graphics" or "render" => "Checking graphics outputs",
        "mixed" => "Checking compute and memory",
        "transfer" => "Checking transfer outputs",
        "fp32" => "Checking floating-point outputs",
        "transitions" => "Checking load transitions",
        "recovery" => "Observing recovery",
        "finalizing" => "Finishing the test",
        _ => "Waiting for test readings"
    };

    /// <summary>
    /// Readings count as unavailable when feedback is marked invalid, the stream reader has
    /// faulted, or the last event is more than 10 seconds old.
    /// </summary>
    bool LiveReadingsUnavailable => feedback.Invalid || streamReader?.View.Fault is not null || DateTimeOffset.UtcNow - feedback.LastEvent > TimeSpan.FromSeconds(10);

    string TestStageText()
    {
        // Cancellation is checked first, so it overrides every other stage while the stop is
        // pending.
        if (cancelling) return testDeadlineReached ? "Time limit reached. Waiting for the test to stop." : "Stopping the test and cleaning up.";
        if (inspectingRunEvidence) return "Checking saved evidence.";
        if (worker is null && !fixture) return "Checking the GPU and test package.";
        if (finalJsonMode) return "GPU checks running. Exact progress unavailable.";
        if (LiveReadingsUnavailable) return "Live readings unavailable. The test may still be running.";
        return $"{DiagnosticPhaseText()}.";
    }
    void UpdateActivity()
    {
        // Called before the null check so the progress bar is still shown or hidden when there is
        // no activity label.
        var work = UpdatePhaseProgress();
        if (activityStatus is null) return;
        var prefix = managedVerificationActive ? "Listing verification" : "Diagnostic";
        // elapsed is assumed non-null whenever busy. When idle, an unconfirmed stop takes priority
        // over export progress, and otherwise the line after the assurance text is empty.
        activityStatus.Text = PersistentAssurance + (busy ? $"\n{prefix} active • {TestStageText()} • {elapsed!.Elapsed:mm\\:ss}{work}" : terminationUnknown ? "\nTest stop unconfirmed. Another test is blocked." : privateExportProgress is null ? "" : "\n" + privateExportProgress);
        activityStatus.AccessibleDescription = activityStatus.Text;
    }
    void ApplyLive()
    {
        if (streamReader is null) return;
        var view = streamReader.View;
        if (view.Frame is { } frame) feedback.Apply(frame, view.ReceivedAt);
        // A fault only changes the status text here; the last applied frame stays in feedback.
        if (view.Fault is not null) status.Text = "Live stream incompatible or disconnected; cancel remains available. Final results require original evidence.";
    }
    string UpdatePhaseProgress()
    {
        // The bar is shown only when live readings are, and only for a positive total. The "is not
        // > 0" pattern also hides it when the total is null.
        if (!busy || cancelling || inspectingRunEvidence || (worker is null && !fixture) || finalJsonMode || LiveReadingsUnavailable || feedback.ProgressTotal is not > 0)
        {
            phaseProgress.Visible = false;
            return "";
        }
        var total=feedback.ProgressTotal!.Value;
        // Overshoot is clamped: 1500 completed of 1000 gives 1.0. With a Maximum of 100, a
        // fraction of 0.37 sets the bar to 37.
        var fraction=Math.Clamp((double)feedback.ProgressCompleted/total,0,1);
        phaseProgress.Value=(int)(fraction*phaseProgress.Maximum); phaseProgress.Visible=true;
        // elapsed_ms values are shown as seconds, so 12500 of 60000 becomes "Phase time 12.5/60
        // sec". Other units are printed as counts with the unit name.
        return feedback.ProgressUnit=="elapsed_ms"
            ? $" • Phase time {feedback.ProgressCompleted/1000.0:0.#}/{total/1000.0:0.#} sec"
            : $" • Phase work {feedback.ProgressCompleted:N0}/{total:N0} {feedback.ProgressUnit}";
    }
    async Task DrainLive()
    {
        // When final output is in use, the live stream is not drained. Each source gets at most
        // one second to finish, and a timeout only adds a note to the report.
        if (finalOutput is not null)
        {
            if (await Task.WhenAny(finalOutput.Completion, Task.Delay(1000)) != finalOutput.Completion)
                report.Text += "Final output pipe did not close promptly; original evidence alone can establish a report.\r\n";
            if (finalOutput.Faulted)
                report.Text += "Final output was oversized or unreadable. The process is stopped and retained original files require independent inspection.\r\n";
            return;
        }
        if (streamReader is null) return;
        if (await Task.WhenAny(streamReader.Completion, Task.Delay(1000)) != streamReader.Completion)
            report.Text += "Live stream did not close promptly; only original evidence can establish a report.\r\n";
        // Applied once more after completion so the final frames reach feedback before the fault
        // check.
        ApplyLive();
        if (streamReader.View.Fault is not null)
            report.Text += "Live stream was incomplete or incompatible. Original evidence is inspected independently.\r\n";
    }
    async Task Cancel()
    {
        // Returns on a second call while stopping, and sets cancelling before any await so a
        // repeated click cannot start another stop.
        if (!busy || cancelling) return; cancelling = true; status.Text = TestStageText(); UpdateButtons();
        // stopTask ??= reuses an in-progress stop. A false result or any exception marks
        // termination unknown, which the activity text reports as blocking another test.
        if (worker is not null) try { stopTask ??= worker.Stop(); terminationUnknown = !await stopTask; } catch { terminationUnknown = true; }
    }
    async Task Replay()
    {
        status.Text = "SYNTHETIC fixture replay — no GPU workload or files";
        // Scenarios 3 and 4 stand for no eligible device or a discovery failure, so no frames are
        // replayed.
        if (scenarios.SelectedIndex is 3 or 4) { report.Text = "SYNTHETIC — no eligible device / discovery failure. No test ran."; return; }
        long sequence = 0;
        feedback.Apply(new LiveFrame(LiveStreamReader.Version, new string('0', 32), ++sequence, 0, "started", "consumer_quick", true, "starting", new("none", 0, null), 0, 0, new(null, null, null, null), 0, null, false, false, null), DateTimeOffset.UtcNow);
        // Eight frames, 500 ms apart, make about four seconds, and cancelling ends the loop early.
        // From the fourth frame on, scenario 1 reports an error count of 1.
        for (var i = 0; i < 8 && !cancelling; i++)
        {
            feedback.Apply(new LiveFrame(LiveStreamReader.Version, new string('0', 32), ++sequence, i * 500, "update", "consumer_quick", true, "render", new("frames", i + 1, 8), 0, scenarios.SelectedIndex == 1 && i >= 3 ? 1 : 0, new(null, null, null, null), 0, null, false, false, null), DateTimeOffset.UtcNow);
            await Task.Delay(500);
        }
        // An error outranks cancellation: scenario 1 still ends as FAIL if cancelled after the
        // third frame. Cancellation or scenario 2 gives INCOMPLETE, and anything else gives PASS.
        report.Text = $"SYNTHETIC GPU Self-Test Report — unsigned illustrative fixture\r\n{(feedback.Errors > 0 ? "FAIL — injected mismatch retained after interruption." : cancelling || scenarios.SelectedIndex is 2 ? "INCOMPLETE — cancelled or injected corrupt evidence." : "PASS — synthetic checked outputs only; execution complete; adequacy undetermined.")}\r\nNo real GPU observation, support approval, health or warranty claim. No upload.";
        status.Text = "Synthetic replay finished";
    }
    void RefreshHistory()
    {
        // The selection is kept by Id, because clearing the list drops the item objects.
        var selectedId = (history.SelectedItem as AttemptHistory)?.Id;
        history.Items.Clear();
        historyUnavailable = false;
        try
        {
            Contract.SafePath(sessions.Root);
            // Newest first; a null Created sorts last in descending order. Equal times are tied by
            // ordinal Id so the order stays stable.
            var prior = sessions.List().Select(id => AttemptHistory.Read(sessions, id)).OrderByDescending(a => a.Created).ThenBy(a => a.Id, StringComparer.Ordinal);
            foreach (var attempt in prior) history.Items.Add(attempt);
            for (var index = 0; index < history.Items.Count; index++)
                if (((AttemptHistory)history.Items[index]).Id == selectedId) history.SelectedIndex = index;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            historyUnavailable = true;
            status.Text = "Prior local evidence is inaccessible. Check private folder access; nothing was restarted.";
        }
        // The empty view and the list are never shown together; an access failure also leaves the
        // list empty.
        var empty = history.Items.Count == 0;
        if (emptyHistoryView is not null) emptyHistoryView.Visible = empty;
        history.Visible = !empty;
        ResizeHistoryRows();
        if (emptyHistoryTitle is not null) emptyHistoryTitle.Text = historyUnavailable ? "Saved attempts unavailable" : "No saved attempts yet";
        if (emptyHistoryGuidance is not null)
        {
            emptyHistoryGuidance.Text = historyUnavailable
                ? "The retained evidence folder could not be accessed. Check private folder permissions; existing files have not been deleted or restarted."
                : "Completed and interrupted local diagnostic attempts appear here. Opening an attempt never runs a test. Start a local diagnostic to create your first retained report." + (fixture ? " Synthetic fixture reports are illustrative and are not saved as hardware observations." : "");
            emptyHistoryGuidance.AccessibleDescription = emptyHistoryGuidance.Text;
        }
        UpdateHistoryState();
        UpdateButtons();
    }
    /// <summary>
    /// Text width excludes the scroll bar and 16 pixels of padding, and never drops below 1.
    /// </summary>
    int HistoryTextWidth => Math.Max(1, history.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 16);
    static string HistoryRowText(AttemptHistory attempt) => $"{attempt.Device}\r\n{attempt.Created?.ToLocalTime().ToString("g") ?? "Date unavailable"}  •  {attempt.Coverage}  •  {attempt.Outcome}";
    void ResizeHistoryRows()
    {
        // Before the handle exists, or below 80 pixels of width, measurement is skipped and the
        // previous row height stays.
        if (!history.IsHandleCreated || history.ClientSize.Width < 80) return;
        // All rows share the tallest measured height, or the font height when the list is empty.
        // 255 is the largest ItemHeight a ListBox accepts.
        var rowHeight = history.Items.Cast<AttemptHistory>().Select(item => TextRenderer.MeasureText(HistoryRowText(item), history.Font, new Size(HistoryTextWidth, 0), HistoryTextFlags).Height).DefaultIfEmpty(history.Font.Height).Max();
        history.ItemHeight = Math.Min(255, rowHeight + 10);
        history.Invalidate();
    }
    void UpdateHistoryState(string? notice = null)
    {
        if (historyState is null) return;
        // An explicit notice replaces the computed text, and an access failure outranks the count.
        historyState.Text = notice ?? (!historyUnavailable
            ? (history.Items.Count == 0 ? "Local evidence from previous tests will appear here."
                : $"{history.Items.Count:N0} saved {(history.Items.Count == 1 ? "attempt" : "attempts")}. Select an attempt and press Enter to check its original evidence.")
            : "The local evidence folder needs attention.");
    }
    void ExportReport()
    {
        // A stale button click cannot race a busy, viewing or exporting state.
        if (busy || viewing || exporting) return;
        // The export writes the summary followed by the full report text; ValidateExportPath
        // throws before anything is written.
        if (!currentReportAvailable) return;
        using var dialog = new SaveFileDialog { Title = "Save redacted report", Filter = "Redacted report (*.txt)|*.txt", FileName = "GPU-Self-Test-Report.txt", InitialDirectory = fixtureExportRoot ?? "", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        ValidateExportPath(dialog.FileName);
        File.WriteAllText(dialog.FileName, reportSummary.Text + "\r\n\r\n" + report.Text);
        savedExportPath = dialog.FileName;
        exportOutcome = $"Redacted report saved as {Path.GetFileName(savedExportPath)}.";
        UpdateButtons();
    }

    void ValidateExportPath(string path)
    {
        if (fixtureExportRoot is not null)
        {
            var exported = Path.GetFullPath(path);
            // The trailing separator stops a sibling folder from matching by prefix: a root of
            // "C:\fx" rejects "C:\fx2\a.txt". The match ignores case.
            if (!exported.StartsWith(fixtureExportRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Synthetic exports must stay inside the isolated fixture folder.");
        }
        // The sessions check runs for every export, fixture or not.
        sessions.ValidateExportPath(path);
    }
    void CancelPrivateExport()
    {
        // The source is read once into a local. An already-requested cancellation returns early,
        // so the progress text is not reset.
        var cancellation = exportCancellation;
        if (cancellation is null || cancellation.IsCancellationRequested) return;
        cancellation.Cancel();
        privateExportProgress = "Cancelling private export. Original evidence stays on this computer.";
        actionHelp.Text = privateExportProgress;
        UpdateActivity();
    }
}
