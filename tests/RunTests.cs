/*
 * Drives the main window through its run path with the packaged worker. Each test opens the window
 * and awaits device discovery, then invokes the private RunAttemptAsync by name and reads private
 * fields and controls to check the outcome, report text and selected tab. The tests share one
 * collection, so none runs while another changes the process-wide mismatch variable.
 * SavedAttemptTests runs a quick attempt, reloads the saved history and opens that attempt,
 * checking that viewing it shows the same report and writes no files.
 */
using System.Windows.Forms;
using Xunit;

namespace GpuWindows.Tests;

// The mismatch test sets the worker stand-in's environment for the whole process, so every test
// that runs the stand-in shares this collection.
/// <summary>Local diagnostics through the window's run path against the packaged stand-in worker.</summary>
[Collection("Stand-in worker")]
public class RunTests
{
    /// <summary>
    /// Awaits the window's Discover step so every test starts after a completed device scan; the
    /// caller owns and disposes the returned harness.
    /// </summary>
    private static AppHarness Scanned()
    {
        var app = new AppHarness().Open();
        app.Await("Discover");
        return app;
    }

    [Fact]
    public void QuickRunEndsWithCompletedChecksAndItsReport()
    {
        using var app = Scanned();
        // The null listing argument makes this a local diagnostic run with no connected listing.
        app.Await("RunAttemptAsync", TestPlan.Quick, null);
        Assert.Equal(SellerAttemptOutcome.ChecksCompleted, app.Get<SellerAttemptOutcome>("reviewedAttemptOutcome"));
        Assert.Equal("Checks completed", app.Get<Label>("resultHeadline").Text);
        Assert.Contains("Component 1: Defined checks completed", app.Get<Label>("reportSummary").Text);
        Assert.NotEmpty(app.Get<TextBox>("report").Text);
        Assert.Same(app.Get<TabPage>("results"), app.Get<TabControl>("tabs").SelectedTab);
    }

    [Fact]
    public void DetectedMismatchEndsInTheMismatchOutcome()
    {
        using var app = Scanned();
        // The worker process started by the run sees this variable, and the finally clears it even
        // if the run throws, so later tests in the collection get a normal worker.
        Environment.SetEnvironmentVariable("GPUVERIFY_STANDIN_MISMATCH", "1");
        try { app.Await("RunAttemptAsync", TestPlan.Quick, null); }
        finally { Environment.SetEnvironmentVariable("GPUVERIFY_STANDIN_MISMATCH", null); }
        Assert.Equal(SellerAttemptOutcome.Mismatch, app.Get<SellerAttemptOutcome>("reviewedAttemptOutcome"));
    }

    [Fact]
    public void CancelledRunEndsIncomplete()
    {
        using var app = Scanned();
        UiThread.Run(async () =>
        {
            // The Full plan is started without being awaited so that Cancel lands mid-run: the
            // loop waits until a worker job exists, and the extra 500 ms lets it get under way.
            var run = app.Call("RunAttemptAsync", TestPlan.Full, null);
            while (app.Get<WorkerJob?>("worker") is null) await Task.Delay(50);
            await Task.Delay(500);
            await app.Call("Cancel");
            await run;
        });
        // Cancellation must still leave a known termination; both outcomes are accepted because
        // how far the worker got before stopping depends on timing.
        Assert.False(app.Get<bool>("terminationUnknown"));
        Assert.Contains(app.Get<SellerAttemptOutcome>("reviewedAttemptOutcome"), new[] { SellerAttemptOutcome.Incomplete, SellerAttemptOutcome.Unavailable });
        Assert.Contains("cancelled", app.Get<Label>("reportSummary").Text);
    }

    [Fact]
    public void StandardRunPassesTheStandardBindingChecks()
    {
        using var app = Scanned();
        app.Await("RunAttemptAsync", TestPlan.Standard, null);
        // A null attemptNotice means the window raised no notice about the Standard binding checks
        // for this run.
        Assert.Null(app.Get<string?>("attemptNotice"));
        Assert.Equal(SellerAttemptOutcome.ChecksCompleted, app.Get<SellerAttemptOutcome>("reviewedAttemptOutcome"));
    }
}

[Collection("Stand-in worker")]
public class SavedAttemptTests
{
    [Fact]
    public void SavedAttemptOpensToTheReportOfItsRunWithoutRunningAgain()
    {
        using var app = new AppHarness().Open();
        app.Await("Discover");
        app.Await("RunAttemptAsync", TestPlan.Quick, null);
        var ran = app.Get<TextBox>("report").Text;
        var sessions = app.Get<Sessions>("sessions");
        // Counts every file under the sessions root so the final comparison can show that viewing
        // the saved attempt created no files.
        var before = Directory.GetFiles(sessions.Root, "*", SearchOption.AllDirectories).Length;
        app.Await("LoadSessionsAsync");
        var history = app.Get<ListBox>("history");
        // Exactly one saved attempt is expected, the run just made, and it records the device name
        // the packaged worker reports.
        var attempt = Assert.IsType<AttemptHistory>(Assert.Single(history.Items.Cast<object>()));
        Assert.Equal("Stand-in Vulkan GPU (no hardware)", attempt.Device);
        // The selection is set on the UI thread because the list box belongs to the window.
        UiThread.Run(() => history.SelectedIndex = 0);
        app.Await("ViewSelectedAttemptAsync");
        // The viewed report must contain the text shown right after the run, so viewing rebuilds
        // the same report from the saved files.
        Assert.Contains(ran, app.Get<TextBox>("report").Text);
        Assert.Equal(SellerAttemptOutcome.ChecksCompleted, app.Get<SellerAttemptOutcome>("reviewedAttemptOutcome"));
        Assert.Equal("Checks completed", ((AttemptHistory)history.Items[0]).Outcome);
        Assert.Equal(before, Directory.GetFiles(sessions.Root, "*", SearchOption.AllDirectories).Length);
    }
}
