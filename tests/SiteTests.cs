/*
 * Runs end-to-end flows against a local copy of the website, started as a Python process, and a
 * scripted browser program. The window connects a listing through browser approval, runs a
 * Standard verification, and then shares the result, keeps it local or reopens the saved attempt.
 * SiteStandIn owns the site process and provides a handler that redirects the app's requests to
 * it, so the app's fixed website URLs still reach the local process. Dialog tests click a window
 * button on the UI thread while a timer answers the modal dialog it opens. The buyer test injects
 * a client and worker into private BuyerJourneyDialog fields by reflection.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace GpuWindows.Tests;

/// <summary>
/// The website stand-in over plain HTTP on a free local port; a forwarding handler carries the
/// app clients' https://alratix.com requests to it, and the browser stand-in approves.
/// </summary>
internal sealed class SiteStandIn : IDisposable
{
    /// <summary>
    /// Resolves the stubs folder four levels above the test output folder.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    private readonly Process site;
    public readonly int Port;

    public SiteStandIn()
    {
        // Port 0 lets the site pick a free port. It prints a first line whose last space-separated
        // word is that port.
        site = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Stubs, "alratix", "site.py"), "--http", "--port", "0" }, UseShellExecute = false, RedirectStandardOutput = true })!;
        var line = site.StandardOutput.ReadLine() ?? throw new IOException("The site stand-in did not start.");
        // int.Parse throws if that word is not a number, so the constructor fails instead of using
        // a wrong port.
        Port = int.Parse(line.Split(' ').Last());
    }

    public string Address => "http://127.0.0.1:" + Port;

    public HttpMessageHandler Handler() => new Forwarder(Port);

    /// <summary>Opens the page with the browser stand-in, which approves as the signed-in user.</summary>
    public void Open(Uri page)
    {
        // The browser program gets this site's address through an environment variable, so its
        // approval goes to this instance.
        var start = new ProcessStartInfo(Path.Combine(Stubs, "bin", "xdg-open")) { ArgumentList = { page.AbsoluteUri }, UseShellExecute = false };
        start.EnvironmentVariables["ALRATIX_SITE"] = Address;
        using var browser = Process.Start(start)!;
        // Waits up to 20 seconds for the browser program to finish; if it is still running, the
        // assertion fails.
        Assert.True(browser.WaitForExit(20_000));
    }

    /// <summary>
    /// Kills the site only if it is still running, then releases the Process handle.
    /// </summary>
    public void Dispose() { if (!site.HasExited) site.Kill(); site.Dispose(); }

    /// <summary>
    /// Redirects are not followed and cookies are not kept, so each response reaches the app client
    /// exactly as the site sent it.
    /// </summary>
    private sealed class Forwarder(int port) : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only requests to the fixed https website origin are expected; anything else fails
            // the test.
            Assert.Equal("https://alratix.com", request.RequestUri!.GetLeftPart(UriPartial.Authority));
            // Only the scheme, host and port are rewritten, so the site sees the same path and
            // query.
            request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }
}

[Collection("Stand-in worker")]
public class SiteTests
{
    private static async Task<ConnectedListing> ChooseListing(AppHarness app, SiteStandIn site)
    {
        // The expectations use the package's pinned hashes and the capabilities the worker reports
        // with version --json, so the site's pairing is checked against this package.
        var pins = PackagedStandardIdentity.Read(app.Package);
        var capabilities = await ChildCommand.Read(Path.Combine(app.Package, "gpuverify.exe"), ["version", "--json", "--no-network"], TimeSpan.FromSeconds(30));
        using var client = new BrowserConnectionClient(new PairingExpectations("https://alratix.com", Contract.ClientVersion, pins.WorkerSha256, pins.DefinitionSha256, capabilities, pins.ProfileVersion), site.Handler());
        using var request = await client.BeginAsync(0, CancellationToken.None);
        // Before the browser approves, a poll returns null; after site.Open returns, the next poll
        // yields the connected listing.
        Assert.Null(await client.PollAsync(request, CancellationToken.None));
        site.Open(request.AuthorizationUri);
        return await client.PollAsync(request, CancellationToken.None) ?? throw new IOException("Not approved.");
    }

    private static string FirstListingTitle()
    {
        using var data = JsonDocument.Parse(File.ReadAllText(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/alratix/data.json"))));
        var listings = data.RootElement.GetProperty("listings").EnumerateArray().ToArray();
        // Takes the listing marked browserChoice true, or the first listing if none is marked, as
        // the title the browser approval should connect.
        var chosen = listings.FirstOrDefault(l => l.TryGetProperty("browserChoice", out var c) && c.ValueKind == JsonValueKind.True);
        return (chosen.ValueKind == JsonValueKind.Object ? chosen : listings[0]).GetProperty("title").GetString()!;
    }

    /// <summary>
    /// Shows the window, which scans on showing, then connects the site's listing in it and runs
    /// its verification there.
    /// </summary>
    private static async Task<ConnectedListing> RunListingVerification(AppHarness app, SiteStandIn site)
    {
        // Showing the window starts the scan, so the loop waits for the discovering flag to clear
        // before connecting.
        UiThread.Run(async () => { app.Window.Show(); while (app.Get<bool>("discovering")) await Task.Delay(50); });
        var listing = await ChooseListing(app, site);
        // The listing is set on the UI thread, and the attempt is marked started on device 0 with
        // that device's binding before the Standard run.
        UiThread.Run(() => app.Set("connectedListing", listing));
        listing.MarkAttemptStarted(0, app.Get<Inventory>("inventory").Devices[0].Binding);
        app.Await("RunAttemptAsync", TestPlan.Standard, listing);
        return listing;
    }

    /// <summary>
    /// Depth-first walk over all nested controls, yielding each child before its descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Clicks a button of the window and, while its work runs, answers each modal dialog of type
    /// T that it opens; returns the text of every dialog answered.
    /// </summary>
    private static List<string> ClickAnswering<T>(AppHarness app, string button, Action<T> answer) where T : Form
    {
        var seen = new List<string>();
        UiThread.Run(async () =>
        {
            // A WinForms timer ticks on the UI thread, so it can find and answer the modal dialog
            // while the button's work is being awaited.
            using var answering = new System.Windows.Forms.Timer { Interval = 200 };
            answering.Tick += (_, _) =>
            {
                // Ticks with no visible dialog of type T do nothing. Each answered dialog is
                // recorded as all its control texts joined by spaces.
                if (Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible) is not { } dialog) return;
                seen.Add(string.Join(" ", All(dialog).Select(control => control.Text)));
                answer(dialog);
            };
            answering.Start();
            app.Get<Button>(button).PerformClick();
            while (app.Get<bool>("sharing") || Application.OpenForms.OfType<T>().Any(form => form.Visible)) await Task.Delay(50);
        });
        return seen;
    }

    [Fact]
    public async Task KeepingTheResultsLocalLetsTheSellerOpenThePreviewAgain()
    {
        using var site = new SiteStandIn();
        using var app = new AppHarness().Open();
        await RunListingVerification(app, site);
        // Pressing the preview's cancel button keeps the results local.
        static void Keep(PrivateSharingDialog preview) => preview.CancelButton!.PerformClick();
        Assert.Single(ClickAnswering<PrivateSharingDialog>(app, "shareResultsButton", Keep));
        Assert.Equal(SellerSharingState.Local, app.Get<SellerSharingState>("sellerSharingState"));
        // A second click opens the preview again, showing that keeping results local left sharing
        // available for this attempt.
        Assert.Single(ClickAnswering<PrivateSharingDialog>(app, "shareResultsButton", Keep));
    }

    [Fact]
    public async Task AnUnconfirmedUploadOffersRecoveryHelpInsteadOfASecondUpload()
    {
        using var site = new SiteStandIn();
        using var app = new AppHarness().Open();
        await RunListingVerification(app, site);
        // The window sends to the fixed https://alratix.com upload URL, where no site knows this
        // test site's session, so the outcome of the upload stays unconfirmed.
        Assert.Single(ClickAnswering<PrivateSharingDialog>(app, "shareResultsButton", preview =>
        {
            // Ticks the consent box and presses the share button, the same steps a seller takes.
            All(preview).OfType<CheckBox>().Single(box => box.Text.StartsWith("I agree")).Checked = true;
            All(preview).OfType<Button>().Single(button => button.Text == "Share results privately").PerformClick();
        }));
        Assert.Equal(SellerSharingState.Uncertain, app.Get<SellerSharingState>("sellerSharingState"));
        UiThread.Run(() =>
        {
            // After an unconfirmed upload, the share button is hidden and the status button offers
            // to check the private result instead.
            Assert.False(app.Get<Button>("shareResultsButton").Visible);
            Assert.Equal("Check private result on AlraTix", app.Get<Button>("ownerSharingStatusButton").Text);
            Assert.True(app.Get<Button>("ownerSharingStatusButton").Visible);
        });
        // The recovery help dialog is closed straight away; its recorded text must mention the
        // unconfirmed outcome.
        var help = Assert.Single(ClickAnswering<SharingRecoveryDialog>(app, "recoveryHelp", dialog => dialog.Close()));
        Assert.Contains("unconfirmed", help);
    }

    [Fact]
    public async Task ASavedListingAttemptOpensWithItsOriginalSessionLink()
    {
        using var site = new SiteStandIn();
        using var app = new AppHarness().Open();
        await RunListingVerification(app, site);
        UiThread.Run(async () =>
        {
            // Opens the saved view, selects the only attempt and views it, then waits for viewing
            // to finish before reading the status button.
            app.Get<ToolStripButton>("saved").PerformClick();
            app.Get<ListBox>("history").SelectedIndex = 0;
            app.Get<Button>("viewAttemptButton").PerformClick();
            while (app.Get<bool>("viewing")) await Task.Delay(50);
            var status = app.Get<Button>("ownerSharingStatusButton");
            Assert.Equal("Check original session on website", status.Text);
            Assert.True(status.Visible && status.Enabled);
        });
    }

    [Fact]
    public async Task ChoosingAListingInTheBrowserConnectsItWithItsSessionBoundPairing()
    {
        using var site = new SiteStandIn();
        using var app = new AppHarness();
        using var listing = await ChooseListing(app, site);
        Assert.Equal(FirstListingTitle(), listing.Title);
        Assert.Equal("standard_v2", listing.Validation.ProfileVersion);
        // The session-bound pairing expects device index 0, and CanRun accepts that device.
        Assert.Equal(0, listing.ExpectedSessionBinding!.ExpectedDeviceIndex);
        Assert.True(listing.CanRun(0, "adapter", DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task ListingVerificationRunsAndItsEvidenceIsSharedOnce()
    {
        using var site = new SiteStandIn();
        using var app = new AppHarness().Open();
        var listing = await RunListingVerification(app, site);
        Assert.Null(app.Get<string?>("attemptNotice"));
        Assert.Equal(SellerAttemptOutcome.ChecksCompleted, app.Get<SellerAttemptOutcome>("reviewedAttemptOutcome"));

        // The Standard evidence sits in a standard folder under the current attempt folder.
        var folder = Path.Combine(app.Get<string>("current"), "standard");
        var verified = Package.Verify(app.Package);
        PrivateUploadAttempt? upload = null;
        // Prepares the upload on the UI thread, using the window's private
        // ConfirmSharingPackageAsync as the inspect callback. It is invoked by reflection with the
        // listing, folder, verified package and token.
        UiThread.Run(async () => upload = await listing.PreparePrivateUploadAsync(folder, WebsiteSharingPolicy.Current,
            token => (Task<string>)typeof(MainWindow).GetMethod("ConfirmSharingPackageAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(app.Window, [listing, folder, verified, token])!, CancellationToken.None));
        using (upload)
        {
            // After consent the attempt can be submitted, and after one successful upload
            // CanSubmit turns false.
            upload!.Preview.Acknowledge(true);
            Assert.True(upload.CanSubmit);
            Assert.True((await upload.UploadWithHandlerAsync(site.Handler(), CancellationToken.None)).Uploaded);
            Assert.False(upload.CanSubmit);
            // Reads the owner status page through the same forwarding handler; it must report the
            // evidence as received.
            using var http = new HttpClient(site.Handler());
            Assert.Contains("received", await http.GetStringAsync(upload.OwnerStatusUri));
        }
    }

    /// <summary>
    /// The buyer dialog's connect, capture and send, past the pinned worker check that this
    /// package cannot pass: the dialog is given the packaged stand-in worker directly.
    /// </summary>
    [Fact]
    public void BuyerCheckConnectsTheOrderCapturesIdentifiersAndSavesTheComparison()
    {
        using var site = new SiteStandIn();
        using var app = new AppHarness();
        static System.Reflection.FieldInfo Field(string name) => typeof(BuyerJourneyDialog).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        BuyerJourneyDialog? dialog = null;
        UiThread.Run(async () =>
        {
            // The dialog's own client is disposed and replaced by one using the forwarding
            // handler, so the dialog talks to the local site.
            dialog = new BuyerJourneyDialog(app.Package, new System.Drawing.Font("DejaVu Sans", 9f), null);
            ((IDisposable)Field("client").GetValue(dialog)!).Dispose();
            Field("client").SetValue(dialog, new BuyerGpuConnectionClient(site.Handler()));
            var worker = Path.Combine(app.Package, "gpuverify.exe");
            // The device list comes from the packaged worker, and its first device is selected
            // directly in the dialog's combo box.
            var inventory = Inventory.Parse(await ChildCommand.Read(worker, ["devices", "--json", "--no-network"], TimeSpan.FromSeconds(30)));
            Field("workerPath").SetValue(dialog, worker);
            Field("inventory").SetValue(dialog, inventory);
            var devices = (ComboBox)Field("devices").GetValue(dialog)!;
            devices.Items.Add(inventory.Devices[0]);
            devices.SelectedIndex = 0;
            Task Step(string name) => (Task)typeof(BuyerJourneyDialog).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(dialog, null)!;
            // Connect is started without being awaited. Once the dialog stores its request, the
            // browser approves it on a background thread and the connect task completes.
            var connect = Step("Connect");
            while (Field("request").GetValue(dialog) is not BrowserConnectionRequest request) await Task.Delay(50);
            await Task.Run(() => site.Open(((BrowserConnectionRequest)Field("request").GetValue(dialog)!).AuthorizationUri));
            await connect;
            // The capture as CaptureIdentity runs it once the worker is resolved.
            var grant = (ConnectedBuyerGpu)Field("grant").GetValue(dialog)!;
            var capture = Path.Combine(app.Root, "identity.json");
            // Runs the worker with the grant's capture arguments and polls until it stops before
            // reading the capture file.
            using (var job = new WorkerJob(worker, BuyerGpuIdentity.Arguments(grant, capture)))
                while (!job.Stopped) await Task.Delay(50);
            var json = File.ReadAllText(capture);
            // The capture is validated against the grant before Submit, which compares it with the
            // seller's report.
            BuyerGpuIdentity.ValidateObservation(json, grant, DateTimeOffset.UtcNow);
            Field("captureJson").SetValue(dialog, json);
            await Step("Submit");
        });
        // The result text is read after the UI work. The captured identifiers are expected to
        // differ from the seller's report or to be unavailable on the buyer side.
        var result = ((TextBox)Field("result").GetValue(dialog)!).Text;
        UiThread.Run(() => dialog!.Dispose());
        Assert.StartsWith("Some reported identifiers differ", result);
        Assert.Contains("GPU UUID: Differs from seller report", result);
        Assert.Contains("Board serial: Unavailable on buyer", result);
    }
}
