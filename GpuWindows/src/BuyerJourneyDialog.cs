/*
 * Runs a buyer through a four-step check of a delivered GPU. It finds GPUs through a local worker,
 * connects an order through a browser approval that it polls, captures identifiers into a private
 * folder once the buyer consents, and sends that capture once to show the saved comparison. Every
 * button action goes through Run, which sets busy, runs one step at a time and shows failures in
 * the status label. The fields workerPath, inventory, request, grant, captureJson and submitted
 * hold the journey's state, and RefreshActions derives the enabled and visible controls from them.
 * Closing is deferred: the first close is cancelled, work is stopped, and FinishClose disconnects
 * before posting the real Close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
namespace GpuWindows;

internal sealed partial class BuyerJourneyDialog : Form
{
    /// <summary>
    /// Folder from which the worker is resolved and whose ACL is validated before each worker run;
    /// it is also passed to BuyerProtocolSetup.Enable.
    /// </summary>
    private readonly string packageDirectory;
    /// <summary>
    /// When set, Connect passes it to BeginAsync and rejects a grant for any other order, Discover
    /// may connect at once, and AcceptActivation matches intents against it.
    /// </summary>
    private readonly Guid? preferredOrderId;
    /// <summary>
    /// Per-account LocalApplicationData root; each capture gets its own fresh subfolder under it.
    /// </summary>
    private readonly string privateRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GPUVerify", "buyer-checks");
    private readonly BuyerGpuConnectionClient client = new();
    /// <summary>
    /// Cancelled once, when closing starts; it is linked into the connection wait and the capture
    /// deadline and passed to Task.Run and SubmitAsync, so all of them stop with the dialog.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Items are added in the order of inventory.Devices, so SelectedIndex indexes that array
    /// directly.
    /// </summary>
    private readonly ComboBox devices = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Dock = DockStyle.Top,
        AccessibleName = "Delivered GPU in this computer"
    };
    private readonly Label deviceLabel = Copy("Delivered GPU in this computer");
    /// <summary>
    /// Shows the step number 1 to 4; Connect, CaptureIdentity, Submit and Reset update it.
    /// </summary>
    private readonly Label progress = Copy("1 · Connect your order");
    private readonly Label context = Copy("Choose your delivered order in the browser. Your password stays there.");
    private readonly Label status = Copy("Checking the buyer client and available GPUs…");
    /// <summary>
    /// Filled by Submit with one line per compared field.
    /// </summary>
    private readonly TextBox result = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Height = 190,
        Dock = DockStyle.Top,
        AccessibleName = "Saved identity comparison",
        Visible = false
    };
    /// <summary>
    /// Shows the three captured values so the buyer can review them before anything is sent.
    /// </summary>
    private readonly TextBox preview = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Height = 130,
        Dock = DockStyle.Top,
        AccessibleName = "Private identity preview",
        Visible = false
    };
    /// <summary>
    /// Capture is enabled only while this is checked, and CaptureIdentity returns early without it;
    /// Reset clears it.
    /// </summary>
    private readonly CheckBox consent = new()
    {
        Text = "Allow read-only identity capture",
        AutoSize = true,
        MinimumSize = new Size(0, 44),
        Visible = false,
        AccessibleName = "Allow read-only GPU identity capture"
    };
    private readonly Label captureDisclosure = Copy("Read GPU UUID, board serial and firmware on this computer. No workload or upload.");
    private readonly Label sharingDisclosure = Copy("Send comparison shares these identifiers privately with AlraTix for this order. They are not shown to the seller.");
    /// <summary>
    /// Visible only while browser opening is not enabled and no request is pending.
    /// </summary>
    private readonly Button enableOpening = ActionButton("Enable browser opening");
    private readonly Label openingSetup = Copy("One-time setup copies this verified app into your private account folder so AlraTix links can open it. No administrator access is needed.");
    /// <summary>
    /// Opens the app's own custom-scheme link, so the buyer can see whether the registration works.
    /// </summary>
    private readonly LinkLabel testOpening = new()
    {
        Text = "Test opening GPUVerify",
        AutoSize = true,
        MinimumSize = new Size(0, 32)
    };
    private readonly LinkLabel help = new()
    {
        Text = "Check details and privacy",
        AutoSize = true,
        MinimumSize = new Size(0, 32)
    };
    /// <summary>
    /// RefreshActions relabels this button for retrying discovery or resuming a pending request.
    /// </summary>
    private readonly Button connect = ActionButton("Sign in and choose my order");
    private readonly Button capture = ActionButton("Read identifiers");
    private readonly Button submit = ActionButton("Send comparison");
    /// <summary>
    /// During a connection wait this cancels the wait instead of running a full disconnect.
    /// </summary>
    private readonly Button disconnect = ActionButton("Disconnect and revoke");
    /// <summary>
    /// Reopens the pending request's authorization page.
    /// </summary>
    private readonly LinkLabel browser = new()
    {
        Text = "Reopen order chooser",
        AutoSize = true,
        Visible = false,
        MinimumSize = new Size(0, 32)
    };
    /// <summary>
    /// Opens the connected order's page after a comparison is saved.
    /// </summary>
    private readonly LinkLabel order = new()
    {
        Text = "View saved comparison",
        AutoSize = true,
        Visible = false,
        MinimumSize = new Size(0, 32)
    };
    private readonly LinkLabel localCapture = new()
    {
        Text = "Open private capture folder",
        AutoSize = true,
        Visible = false,
        MinimumSize = new Size(0, 32)
    };
    /// <summary>
    /// workerPath and inventory are assigned together only after Discover succeeds; while either is
    /// null, Connect reruns discovery.
    /// </summary>
    private Inventory? inventory; private string? workerPath; private string? capturePath;
    /// <summary>
    /// captureJson holds only a validated capture; request is the pending browser authorization and
    /// grant the approved connection, and both are disposed whenever they are cleared.
    /// </summary>
    private string? captureJson; private BrowserConnectionRequest? request; private ConnectedBuyerGpu? grant;
    /// <summary>
    /// worker is set only while the identity worker runs, so FormClosing can stop it;
    /// connectionWait is set only inside Connect, so the disconnect button can cancel the wait.
    /// </summary>
    private WorkerJob? worker; private CancellationTokenSource? connectionWait;
    /// <summary>
    /// busy marks a running step, closing marks that shutdown has begun, and allowClose is set only
    /// by FinishClose to let the final Close through.
    /// </summary>
    private bool busy, submitted, closing, allowClose, openingEnabled;
    /// <summary>
    /// Replaced on Reset; Submit calls its OpenOnce with the saved comparison.
    /// </summary>
    private BuyerComparisonReturn browserReturn = new();
    public BuyerJourneyDialog(
        string packageDirectory,
        Font ownerFont,
        Guid? preferredOrderId = null)
        : this(packageDirectory, ownerFont, false, preferredOrderId) { }

    /// <summary>
    /// With synthetic set, only the layout is built and no action handlers are attached.
    /// </summary>
    private BuyerJourneyDialog(
        string packageDirectory,
        Font ownerFont,
        bool synthetic,
        Guid? preferredOrderId = null)
    {
        this.packageDirectory = packageDirectory;
        this.preferredOrderId = preferredOrderId;
        Text = "Check the GPU you received · GPUVerify";
        AppIcon.Apply(this);
        // Takes only the family and size from ownerFont, so the owner's style is not carried over
        // and the dialog holds its own Font.
        Font = new Font(ownerFont.FontFamily, ownerFont.Size);
        // Scales the layout by the screen DPI relative to the 96 DPI it is written for.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Size = new Size(790, 760);
        MinimumSize = new Size(560, 520);
        StartPosition = FormStartPosition.CenterParent;
        // In high-contrast mode system colours replace the theme colours.
        BackColor = SystemInformation.HighContrast
            ? SystemColors.Window
            : ClearGpuTheme.Paper;
        ForeColor = SystemInformation.HighContrast
            ? SystemColors.WindowText
            : ClearGpuTheme.Ink;
        // The page is docked to the top and sizes itself, so content taller than the window
        // scrolls inside this panel.
        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            AccessibleName = "Buyer GPU identity check viewport"
        };
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(26),
            AccessibleName = "Buyer GPU identity check"
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Appends the control as a new auto-sized row, so the order of the Row calls below is the
        // order on screen.
        void Row(Control control)
        {
            // Post-increment returns the old count as the new row's index: the first call uses row
            // 0 and leaves RowCount at 1.
            var row = page.RowCount++;
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Margin = new Padding(0, 0, 0, 14);
            page.Controls.Add(control, 0, row);
        }
        var title = Copy("Check the GPU you received");
        title.Font = new Font(Font.FontFamily, Font.Size + 6, FontStyle.Bold);
        Row(title);
        Row(Copy("Compare identifiers with the seller’s report saved for your order."));
        Row(openingSetup);
        Row(enableOpening);
        Row(testOpening);
        progress.Font = new Font(Font, FontStyle.Bold);
        Row(progress);
        Row(context);
        captureDisclosure.Visible = false;
        // Gives screen readers the capture disclosure on the checkbox itself.
        consent.AccessibleDescription = captureDisclosure.Text;
        Row(deviceLabel);
        Row(devices);
        Row(connect);
        Row(browser);
        Row(consent);
        Row(captureDisclosure);
        Row(capture);
        Row(preview);
        Row(sharingDisclosure);
        Row(submit);
        Row(result);
        Row(order);
        Row(localCapture);
        Row(status);
        Row(disconnect);
        Row(help);

        scroll.Controls.Add(page);
        Controls.Add(scroll);
        // These stay hidden until the journey reaches their step.
        capture.Visible = submit.Visible = disconnect.Visible = false;
        // Caps the width of labels and checkboxes so AutoSize text wraps instead of widening the
        // page; with a client width of 700 and a 17-pixel scrollbar, width is 700 − 52 − 17 = 631,
        // and it is never less than 150.
        void FitText()
        {
            var width = Math.Max(
                150,
                page.ClientSize.Width - page.Padding.Horizontal -
                    SystemInformation.VerticalScrollBarWidth);
            foreach (Control child in page.Controls)
            {
                if (child is Label or CheckBox)
                    child.MaximumSize = new Size(width, 0);
            }
        }
        page.SizeChanged += (_, _) => FitText();
        FitText();
        // The synthetic dialog hides the opening and sharing rows, only disposes its resources on
        // close, and returns before any handler is wired, so its buttons do nothing.
        if (synthetic)
        {
            openingSetup.Visible = enableOpening.Visible = testOpening.Visible =
                sharingDisclosure.Visible = false;
            FormClosed += (_, _) => { lifetime.Dispose(); client.Dispose(); };
            return;
        }
        RefreshOpeningSetup();
        sharingDisclosure.Visible = false;
        // Going through Run puts a setup failure in the status; the copying runs on the thread
        // pool.
        enableOpening.Click += async (_, _) => await Run(async () =>
        {
            status.Text = "Copying and verifying the app for browser opening…";
            await Task.Run(() => BuyerProtocolSetup.Enable(packageDirectory), lifetime.Token);
            RefreshOpeningSetup();
            status.Text = "Browser opening is enabled for this Windows account. Test it now, or open your order on AlraTix.";
        });
        testOpening.LinkClicked += (_, _) =>
            OpenBrowser(new Uri("alratix://buyer/check"));
        help.LinkClicked += (_, _) =>
        {
            using var information = new HelpInformationDialog(
                Font, "Buyer check details and privacy", HelpText);
            information.ShowDialog(this);
        };
        devices.SelectedIndexChanged += (_, _) => RefreshActions();
        consent.CheckedChanged += (_, _) => RefreshActions();
        connect.Click += async (_, _) => await Run(Connect);
        capture.Click += async (_, _) => await Run(CaptureIdentity);
        submit.Click += async (_, _) => await Run(Submit);
        // Run ignores a click while busy, so during a connection wait cancellation must happen
        // here directly.
        disconnect.Click += async (_, _) =>
        {
            // Cancelling makes Connect's wait throw, and Connect's own catch then disconnects and
            // resets.
            if (busy && connectionWait is not null)
            {
                connectionWait.Cancel();
                status.Text = "Cancelling the browser connection…";
                return;
            }
            await Run(async () =>
            {
                var revoked = await Disconnect();
                Reset();
                // The message depends on whether CancelAsync completed without one of the caught
                // failures.
                status.Text = revoked
                    ? "Disconnected and revoked. Saved website checks remain on your order."
                    : "Disconnected on this computer. The website could not confirm revocation; its grant expires within one hour. You can cancel the connection in the browser chooser. Saved website checks remain on your order.";
            });
        };
        // OpenBrowser ignores a null request or grant.
        browser.LinkClicked += (_, _) => OpenBrowser(request?.AuthorizationUri);
        order.LinkClicked += (_, _) => OpenBrowser(grant?.OrderUri);
        // Checks the capture folder's path and ACL before opening it.
        localCapture.LinkClicked += (_, _) =>
        {
            if (capturePath is null) return;
            try
            {
                var directory = Path.GetDirectoryName(capturePath)!;
                Contract.SafePath(directory);
                WindowsHost.ValidateAcl(directory);
                // Starts explorer by its full path in the Windows folder without the shell,
                // passing the directory as a single argument.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "explorer.exe"))
                { UseShellExecute = false, ArgumentList = { directory } });
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or Win32Exception)
            {
                status.Text = "Windows could not open the private capture folder. Your capture is under your account’s LocalAppData\\GPUVerify\\buyer-checks folder. It contains private identifiers; share it only through this order.";
            }
        };
        // Discovery starts once the dialog is first shown, through Run so failures land in the
        // status.
        Shown += async (_, _) => await Run(Discover);
        FormClosing += async (_, e) =>
        {
            if (allowClose) return;
            // The first close is always cancelled so the connection can be revoked first.
            e.Cancel = true;
            // Further close requests are ignored while shutdown is under way.
            if (closing) return;
            closing = true;
            // Stops a pending connection wait or capture deadline.
            lifetime.Cancel();
            status.Text = "Closing this connection…";
            if (worker is not null) await worker.Stop();
            // If a step is running, Run's finally calls FinishClose once the step ends.
            if (!busy) await FinishClose();
        };
        FormClosed += (_, _) =>
        {
            lifetime.Dispose(); client.Dispose(); grant?.Dispose();
            request?.Dispose(); worker?.Dispose();
        };
        RefreshActions();
    }

    /// <summary>
    /// UseMnemonic is off, so an ampersand in the text shows literally.
    /// </summary>
    private static Label Copy(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Dock = DockStyle.Top,
        UseMnemonic = false
    };
    private static Button ActionButton(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(0, 44),
        Dock = DockStyle.Top,
        Padding = new Padding(10, 6, 10, 6),
        UseMnemonic = false
    };

    /// <summary>
    /// Clears the previous discovery first, so a failure leaves the dialog in its retry state with
    /// an empty device list.
    /// </summary>
    private async Task Discover()
    {
        workerPath = null; inventory = null; devices.Items.Clear();
        WindowsHost.Preflight(privateRoot); WindowsHost.ValidateAcl(packageDirectory);
        // The worker is resolved on the thread pool.
        var verifiedWorker = await Task.Run(
            () => BuyerGpuIdentity.ResolveWorker(packageDirectory), lifetime.Token);
        try
        {
            // The version check has 15 seconds; a BuyerGpuConnectionException passes through
            // unchanged, and any other IOException becomes the update-package recovery.
            BuyerGpuIdentity.RequireCapabilities(await ChildCommand.Read(
                verifiedWorker, ["version", "--json", "--no-network"],
                TimeSpan.FromSeconds(15)));
        }
        catch (IOException exception) when (exception is not BuyerGpuConnectionException)
        {
            throw new BuyerGpuConnectionException(BuyerGpuRecovery.UpdatePackage);
        }

        Inventory visibleInventory;
        try
        {
            // An IO or JSON failure while listing devices becomes the driver-check recovery.
            visibleInventory = Inventory.Parse(await ChildCommand.Read(
                verifiedWorker, ["devices", "--json", "--no-network"],
                TimeSpan.FromSeconds(20)));
        }
        catch (Exception exception) when (
            exception is IOException or JsonException)
        {
            throw new BuyerGpuConnectionException(BuyerGpuRecovery.CheckDriver);
        }

        // Set only after both worker commands succeed.
        workerPath = verifiedWorker;
        inventory = visibleInventory;
        devices.Items.Clear();
        foreach (var device in inventory.Devices) devices.Items.Add(device);
        devices.SelectedIndex = BuyerGpuIdentity.InitialDeviceIndex(inventory);
        // The list hides only when it holds exactly one device, whose name then moves into the
        // label; with none it stays visible and empty.
        devices.Visible = devices.Items.Count != 1;
        deviceLabel.Text = devices.Items.Count == 1
            ? "GPU: " + inventory.Devices[0].Name
            : "Delivered GPU in this computer";
        status.Text = devices.Items.Count == 0
            ? "No GPU was found. Install the GPU vendor’s supported driver, then reopen this check."
            : "Choose the delivered GPU, then sign in to select its order. No workload has run.";
        // Connects at once only from an opening link with exactly one physical Vulkan device, the
        // same case that Connect's own device check accepts.
        if (preferredOrderId.HasValue && inventory.Devices.Length == 1 &&
            !inventory.Devices[0].Software &&
            inventory.Devices[0].Backend == "Vulkan")
            await Connect();
    }

    private async Task Connect()
    {
        // Without a successful discovery, the button reruns discovery instead of connecting.
        if (workerPath is null || inventory is null) { await Discover(); return; }
        var selected = devices.SelectedIndex;
        // Same physical-Vulkan rule as RefreshActions; the IOException ends up as status text
        // through Run.
        if (selected < 0 || inventory.Devices[selected].Software ||
            inventory.Devices[selected].Backend != "Vulkan")
            throw new IOException("Choose a physical Vulkan GPU.");
        // An expired request is dropped so that the line below begins a new one, while an
        // unexpired request is resumed.
        if (request is not null && request.ExpiresAt <= DateTimeOffset.UtcNow)
            await Disconnect();

        // Cancelled either by the disconnect button through connectionWait or by closing through
        // lifetime.
        using var waiting = CancellationTokenSource
            .CreateLinkedTokenSource(lifetime.Token);
        connectionWait = waiting;
        try
        {
            request ??= await client.BeginAsync(
                selected, waiting.Token, preferredOrderId);
            // Shows disconnect for cancelling and the link for reopening the chooser.
            disconnect.Visible = browser.Visible = true; RefreshActions();
            status.Text = "Approve the order in your browser, then choose Continue in GPUVerify. This request expires at " +
                request.ExpiresAt.ToLocalTime().ToString("t") + ".";
            OpenBrowser(request.AuthorizationUri);
            // Waits 3 seconds before each poll, the first one included, until the website returns
            // a grant; a cancellation ends the loop.
            while (grant is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), waiting.Token);
                grant = await client.PollAsync(request, waiting.Token);
            }
            // A grant for another order than the opening link named is revoked before the error.
            if (preferredOrderId.HasValue && grant.OrderId != preferredOrderId.Value)
            {
                await Disconnect();
                throw new IOException("The order did not match the opening link. Reopen the intended order on AlraTix.");
            }

            progress.Text = "2 · Read identifiers"; context.Text = grant.Title;
            browser.Visible = false; consent.Visible = captureDisclosure.Visible =
                capture.Visible = true;
            order.Visible = false;
            status.Text = "Connected · expires at " + grant.ExpiresAt.ToLocalTime().ToString("t") + ".";
            BuyerAppActivation.BringForward(this);
        }
        catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
        {
            var revoked = await Disconnect();
            Reset();
            status.Text = revoked
                ? "Connection cancelled. Choose your GPU and sign in again when ready."
                : "Disconnected locally. The website did not confirm cancellation; its pending request expires within five minutes.";
        }
        finally { connectionWait = null; }
    }

    private async Task CaptureIdentity()
    {
        // Without consent, a grant, an inventory and a worker, this does nothing.
        if (!consent.Checked || grant is null || inventory is null ||
            workerPath is null) return;
        WindowsHost.Preflight(privateRoot); WindowsHost.ValidateAcl(packageDirectory);
        // Resolves the worker again and refuses to run if the path differs from the one discovery
        // checked.
        if (BuyerGpuIdentity.ResolveWorker(packageDirectory) != workerPath)
            throw new IOException("Buyer worker changed.");
        var freshInventory = Inventory.Parse(await ChildCommand.Read(
            workerPath, ["devices", "--json", "--no-network"],
            TimeSpan.FromSeconds(20)));
        try
        {
            // Compares the granted device against a fresh listing; a mismatch becomes the
            // select-GPU recovery.
            inventory.Recheck(grant.Device, freshInventory);
        }
        catch (IOException)
        {
            throw new BuyerGpuConnectionException(BuyerGpuRecovery.SelectGpu);
        }
        // Each capture gets a new folder named by 32 hex digits.
        var directory = Path.Combine(privateRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        WindowsHost.ValidateAcl(directory);
        capturePath = Path.Combine(directory, "identity.json");
        status.Text = "Reading available identifiers. No diagnostic workload or upload…";
        using var deadline = CancellationTokenSource
            .CreateLinkedTokenSource(lifetime.Token);
        // The capture gets 30 seconds, and it also ends when the dialog closes.
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        using var process = new WorkerJob(workerPath, BuyerGpuIdentity.Arguments(grant, capturePath));
        // Exposed so FormClosing can stop it; cleared in the finally block below.
        worker = process;
        try
        {
            // Reads the worker's output at the same time as it runs and fails if the output grows
            // too large.
            var drain = Drain(process.StandardOutput, deadline.Token);
            // Checks every 100 ms; the deadline ends the wait by throwing.
            while (!process.Stopped)
            {
                deadline.Token.ThrowIfCancellationRequested();
                await Task.Delay(100, deadline.Token);
            }
            await drain;
            if (process.ExitCode != 0)
                throw new BuyerGpuConnectionException(
                    BuyerGpuRecovery.CheckDriver);
        }
        catch { await process.Stop(); throw; }
        finally { worker = null; }
        // Reads the file up to MaximumObservationBytes and validates it against the grant and the
        // current time.
        var json = Contract.BoundedText(capturePath, BuyerGpuIdentity.MaximumObservationBytes);
        var observation = BuyerGpuIdentity.ValidateObservation(
            json, grant, DateTimeOffset.UtcNow);
        // Assigned only after validation, which is what enables Send.
        captureJson = json;
        localCapture.Visible = true;
        var identity = observation.GetProperty("identity");
        // A JSON null shows as "Unavailable"; any other value is read as a string.
        string Value(string key) => identity.GetProperty(key).ValueKind == JsonValueKind.Null
            ? "Unavailable" : identity.GetProperty(key).GetString()!;
        preview.Text = "GPU UUID: " + Value("reportedUuid") + Environment.NewLine +
            "Board serial: " + Value("reportedSerial") + Environment.NewLine +
            "Firmware (VBIOS): " + Value("vbiosVersion");
        sharingDisclosure.Visible = preview.Visible = submit.Visible = true;
        consent.Visible = captureDisclosure.Visible = capture.Visible = false;
        progress.Text = "3 · Review and send";
        status.Text = "Capture saved on this computer. Review it before sending.";
        preview.Focus();
    }

    /// <summary>
    /// Discards the output but counts it: 16 reads of 1024 bytes reach exactly 16384 and pass, and
    /// one more byte throws.
    /// </summary>
    private static async Task Drain(Stream input, CancellationToken cancellation)
    {
        var block = new byte[1024]; var total = 0;
        int read;
        while ((read = await input.ReadAsync(block, cancellation)) > 0)
        {
            total += read;
            if (total > 16 * 1024) throw new IOException("Identity output exceeds its limit.");
        }
    }

    /// <summary>
    /// Asks the website to cancel the request and returns false if that fails with a caught error;
    /// grant and request are always disposed and cleared, and it returns true when there was no
    /// request.
    /// </summary>
    private async Task<bool> Disconnect()
    {
        var revoked = true;
        try
        {
            if (request is not null) await client.CancelAsync(request);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException
            or OperationCanceledException or JsonException) { revoked = false; }
        finally
        {
            grant?.Dispose(); grant = null;
            request?.Dispose(); request = null;
        }
        return revoked;
    }

    /// <summary>
    /// Returns the controls to step 1 but leaves request, grant and inventory untouched, so callers
    /// run Disconnect first and the device choice stays.
    /// </summary>
    private void Reset()
    {
        captureJson = null; capturePath = null; submitted = false;
        browserReturn = new BuyerComparisonReturn();
        consent.Checked = false;
        preview.Text = result.Text = "";
        preview.Visible = sharingDisclosure.Visible = result.Visible = consent.Visible =
            captureDisclosure.Visible = capture.Visible = submit.Visible = browser.Visible =
            order.Visible = localCapture.Visible = disconnect.Visible = false;
        progress.Text = "1 · Connect your order";
        context.Text = "Choose the delivered GPU and sign in on AlraTix to connect another order. Saved website checks remain on your order.";
    }

    /// <summary>
    /// Runs once, either from FormClosing when idle or from Run's finally after the running step.
    /// </summary>
    private async Task FinishClose()
    {
        try { await Disconnect(); } catch (Exception exception) when (
            exception is IOException or HttpRequestException or OperationCanceledException or JsonException) { }
        // allowClose must be set before Close so the closing handler lets this close through.
        // Close is posted: on Mono a Close nested in the cancelled FormClosing only hides the
        // dialog, and FormClosed, which enables the owner again, is never raised.
        grant?.Dispose(); request?.Dispose(); captureJson = null; allowClose = true; BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Derives each control's enabled and visible state from the current fields; Run calls it
    /// before and after every step.
    /// </summary>
    private void RefreshActions()
    {
        var selected = inventory is not null && devices.SelectedIndex >= 0 &&
            !inventory.Devices[devices.SelectedIndex].Software &&
            inventory.Devices[devices.SelectedIndex].Backend == "Vulkan";
        devices.Enabled = !busy && request is null;
        connect.Visible = grant is null;
        // Enabled either to retry discovery or when a physical Vulkan GPU is selected.
        connect.Enabled = !busy && !closing && (workerPath is null || selected);
        connect.Text = workerPath is null
            ? "Retry client and GPU discovery"
            : request is not null ? "Resume order connection"
            : "Sign in and choose my order";
        capture.Enabled = !busy && !closing && consent.Checked && grant is not null;
        submit.Enabled = !busy && !closing && captureJson is not null && !submitted;
        submit.Text = submitted ? "Comparison saved" : "Send comparison";
        // During a busy step it stays enabled only while a connection wait can be cancelled.
        disconnect.Enabled = !closing && (!busy || connectionWait is not null);
        consent.Enabled = !busy && !closing;
        enableOpening.Enabled = !busy && !closing;
        openingSetup.Visible = enableOpening.Visible = !openingEnabled && request is null;
        testOpening.Visible = openingEnabled && grant is null;
        status.AccessibleName = "Buyer check status";
        // Copies the status text as it stands at refresh time for assistive technology.
        status.AccessibleDescription = status.Text;
    }

    private void OpenBrowser(Uri? destination)
    {
        if (destination is null) return;
        try
        {
            // Opens the absolute URI through ShellOpen.For.
            Process.Start(ShellOpen.For(destination.AbsoluteUri));
            if (submitted) status.Text =
                "Comparison saved. Your browser was asked to open this exact check.";
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or Win32Exception)
        {
            status.Text = submitted
                ? "Comparison saved. Windows could not open your browser. Choose View saved comparison to retry."
                : "Windows could not open this link. Keep GPUVerify open and continue from your order on AlraTix.";
        }
    }

    private void RefreshOpeningSetup()
    {
        // Applies the same visibility rule as RefreshActions after reading the current
        // registration.
        openingEnabled = BuyerProtocolSetup.Enabled();
        openingSetup.Visible = enableOpening.Visible = !openingEnabled && request is null;
        testOpening.Visible = openingEnabled && grant is null;
    }

    /// <summary>
    /// Returns false to refuse an activation that does not belong to this dialog; an accepted one
    /// only brings the dialog forward.
    /// </summary>
    internal bool AcceptActivation(BuyerActivationIntent intent)
    {
        if (closing || IsDisposed) return false;
        if (intent.IsReturn)
        {
            // A return must match the pending request's id and the expected order, the opening
            // link's order or else the grant's; the polling loop, not the return, picks up the
            // grant.
            if (request is null || !BuyerActivation.MatchesReturn(
                intent, request.Id, preferredOrderId ?? grant?.OrderId))
                return false;
            if (grant is null) status.Text =
                "Returned from the browser. Checking the order connection…";
        }
        else if (intent.OrderId is { } orderId &&
            orderId != (grant?.OrderId ?? preferredOrderId))
            return false;
        return BuyerAppActivation.BringForward(this);
    }

    /// <summary>
    /// Runs one step at a time with the actions disabled. A failure is shown in the status with its
    /// recovery text and never leaves the dialog; a close requested meanwhile finishes afterwards.
    /// </summary>
    private async Task Run(Func<Task> step)
    {
        // A click during a step is ignored, not queued.
        if (busy || closing) return;
        busy = true;
        RefreshActions();
        try { await step(); }
        catch (OperationCanceledException) when (closing) { }
        catch (Exception error)
        {
            status.Text = error is BuyerGpuConnectionException ? error.Message : UserFeedback.Describe(error, FailureCategory.Operation).Text;
        }
        finally
        {
            busy = false;
            // A close requested during the step finishes here.
            if (closing) await FinishClose();
            else RefreshActions();
        }
    }

    /// <summary>Sends the reviewed capture once and shows the comparison that the website saved.</summary>
    private async Task Submit()
    {
        // Guarantees a single send per capture.
        if (grant is null || captureJson is null || submitted) return;
        var saved = await client.SubmitAsync(grant, captureJson, lifetime.Token);
        // Set only after a successful send, so a failed send can be retried.
        submitted = true;
        // Heading, one line per field, then a note that the values are client-reported.
        result.Text = saved.Heading + Environment.NewLine + string.Join(Environment.NewLine, saved.Fields.Select(FieldSummary)) +
            Environment.NewLine + "Client-reported and unverified.";
        preview.Visible = sharingDisclosure.Visible = submit.Visible = false;
        result.Visible = order.Visible = true;
        progress.Text = "4 · Comparison saved";
        status.Text = "Comparison saved on your order.";
        browserReturn.OpenOnce(grant.OrderId, saved.Id, uri => OpenBrowser(uri));
    }

    /// <summary>
    /// Any name other than the first two is labelled as firmware.
    /// </summary>
    internal static string FieldLabel(string name) => name switch
    {
        "reportedUuid" => "GPU UUID",
        "reportedSerial" => "Board serial",
        _ => "Firmware (VBIOS)"
    };

    /// <summary>
    /// For example, a field named reportedSerial with status "match" gives "Board serial: Matches
    /// seller report"; a status other than match or mismatch gives "Unavailable on" followed by
    /// UnavailableOn.
    /// </summary>
    internal static string FieldSummary(BuyerIdentityField field) =>
        FieldLabel(field.Name) + ": " + (field.Status == "match"
            ? "Matches seller report"
            : field.Status == "mismatch" ? "Differs from seller report"
            : "Unavailable on " + field.UnavailableOn);

    /// <summary>
    /// Shown by the help link in its own modal dialog.
    /// </summary>
    private const string HelpText =
"""
CAPTURE AND SHARING
Read identifiers collects available UUID, board serial and firmware without a workload or upload. Send comparison shares only the reviewed capture privately with AlraTix for this order. Identifiers are not shown to the seller.

LIMITS
Reports are client-reported and unverified. Matching values do not prove physical identity, condition, performance or warranty. The client is unsigned and experimental. If values differ, keep the GPU and packaging and use your order’s return/support options.

BROWSER OPENING
Enable browser opening installs a verified copy in your private Windows account folder and registers only this account. No administrator access is needed. Another app’s handler is never replaced. Keep the app open during browser approval; the browser return only brings it forward and never authorizes a capture or send. Windows may flash the taskbar if foregrounding is restricted.

PRIVATE FILES
Captures and comparison receipts remain under LocalAppData\GPUVerify\buyer-checks. Open private capture folder locates the current file for manual recovery. Connection proofs and upload grants stay in memory only. Disconnect/close erases them and requests website revocation; saved comparisons remain on the order.

WINDOWS REQUIREMENTS
Use a Windows 11 x64 desktop, a supported vendor Vulkan driver, a normal non-elevated account and private writable NTFS storage with at least 1 GiB free.
""";
}
