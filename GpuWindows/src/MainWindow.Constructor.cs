/*
 * Builds the whole GPUVerify window in this constructor. It creates the labels, buttons and lists,
 * then assembles a shell that holds a stage rail, a hidden compact stage picker and four tabs,
 * with a toolbar and a footer docked around it. Most controls are created before any handler that
 * touches them is subscribed, and several initial selections are made before their change handlers
 * are attached. The fixture flag moves session storage into a synthetic folder, retitles the
 * window and adds synthetic scenarios. The last steps apply the theme, start the half-second
 * timer, call refreshSellerJourney once and hook the window lifecycle events.
 */
using System.IO;
namespace GpuWindows;
sealed partial class MainWindow : Form
{
    /// <summary>
    /// fixture selects the synthetic development mode. syntheticWorkspace, when given, becomes both
    /// the fixture export root and the folder that holds fixture sessions.
    /// </summary>
    public MainWindow(bool fixture, string? syntheticWorkspace = null)
    {
        privateSharingStatus = new() { AutoSize = true, UseMnemonic = false, AccessibleName = "Private result sharing status", Text = "Results stay on this computer until you explicitly choose to share them." };
        packageDir = AppContext.BaseDirectory;
        status = new() { AutoSize = true, Text = "Initializing", AccessibleName = "Current application state" };
        startHelp = new Label { AutoSize = true, AccessibleName = "Next requirement before starting" };
        actionHelp = new() { AutoSize = true, Text = "Open a saved attempt or run a local diagnostic.", AccessibleName = "Export status" };
        attemptIdentity = new() { AutoSize = true, AccessibleName = "Local attempt identity (not included in redacted exports)" };
        reportSummary = new() { AutoSize = true, AccessibleName = "Attempt outcome and next action", Text = "No report yet. Run a self-test or open a local attempt. Results remain Self-Tested / unverified." };
        inspectedReports = new List<ReportPresentation>();
        // AutoSize is off, so this label's size is not grown from its text; the text and font
        // change handlers for it are subscribed further down.
        detectedDevice = new()
        {
            AutoSize = false,
            UseMnemonic = false,
            AccessibleName = "Detected GPU",
            Font = new("Segoe UI", 12F, FontStyle.Bold)
        };
        primaryVerification = new Button { AutoSize = true, MinimumSize = new(0, 48), Margin = new(0, 6, 0, 6) };
        resultHeadline = new() { AutoSize = true, UseMnemonic = false, AccessibleName = "Result headline" };
        resultContext = new() { AutoSize = true, UseMnemonic = false, AccessibleName = "Result GPU and listing" };
        resultNextStep = new() { AutoSize = true, AccessibleName = "Result next step" };
        gpuHelp = new LinkLabel { Text = "Help with GPU setup", AutoSize = true };
        importPairing = new Button { Text = "Import pairing file…", AccessibleName = "Import pairing file", AutoSize = true };
        connectListing = new LinkLabel { Text = "Choose your listing", AutoSize = true, AccessibleName = "Choose your listing in browser", Margin = new(0, 4, 0, 0) };
        openPendingConnection = new LinkLabel { Text = "Reopen listing chooser", AutoSize = true, Visible = false };
        disconnectListing = new Button { Text = "Disconnect", AutoSize = true, Visible = false, AccessibleName = "Disconnect listing" };
        listingName = new Label { Text = "No listing connected", AutoSize = true, Margin = new Padding(0, 4, 12, 0), UseMnemonic = false };
        connectionStatus = new() { Text = "Choose your listing in the browser. Sign in there if needed, then return here.", AutoSize = true, AccessibleName = "Listing connection status" };
        managedRunStatus = new() { AutoSize = true, Visible = false, AccessibleName = "Listing verification progress" };
        verificationHelp = new() { AutoSize = true, AccessibleName = "Listing verification unavailable" };
        pairingStatus = new() { UseMnemonic = false, Visible = false, AccessibleName = "Pairing import status" };
        websiteOrigin = "https://alratix.example";
        deviceInfo = new SharingStatusLabel { AutoSize = true, MaximumSize = new(850, 0), AccessibleName = "GPU readiness" };
        live = new() { AutoSize = true, MaximumSize = new(850, 0), Text = "No test is running.", AccessibleName = "Live local diagnostic readings" };
        devices = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 790, AccessibleName = "Select a GPU explicitly" };
        localDiagnosticSetup = new Button { Text = "Set up a local diagnostic", AccessibleName = "Set up a local diagnostic", AutoSize = true };
        plans = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 790, AccessibleName = "Test coverage" };
        scenarios = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 790, AccessibleName = "Synthetic scenario" };
        engineering = new() { AutoSize = true, Text = "Enable experimental engineering testing (no approved consumer hardware)", AccessibleName = "Experimental access acknowledgement" };
        consent = new() { AutoSize = true, AccessibleName = "Idle load consent", Text = "I saved my work, closed GPU apps and consent to this bounded load on an idle machine." };
        start = new() { AutoSize = true, Text = "&Start self-test", AccessibleName = "Start self-test", Enabled = false };
        cancel = new() { AutoSize = true, Text = "&Cancel test", AccessibleName = "Cancel test", Enabled = false };
        discover = new Button { AutoSize = true, Text = "Scan again", AccessibleName = "Scan again" };
        report = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, AccessibleName = "GPU Self-Test Report", BorderStyle = BorderStyle.FixedSingle, Text = "Your report will appear here after a self-test or when you open a local attempt.\r\n\r\nResults remain Self-Tested / unverified. No account or upload is required to save locally." };
        history = new() { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false, AccessibleName = "Prior local attempts" };
        // Ticks every 500 ms once started; Tick is wired and the timer is started only at the end
        // of the constructor.
        timer = new() { Interval = 500 };
        feedback = new();
        // With Maximum at 10000, one unit is a hundredth of a percent, so Value 2500 fills a
        // quarter of the bar. It starts hidden and later sits in the footer's second row.
        phaseProgress = new()
        {
            Dock = DockStyle.Fill,
            Height = 10,
            Margin = new(0, 4, 0, 2),
            Maximum = 10000,
            Style = ProgressBarStyle.Continuous,
            Visible = false,
            AccessibleName = "Current phase progress",
            AccessibleDescription = "Progress within this phase. Total test duration varies.",
        };
        elapsed = new();
        originalTextSizes = new();
        // The this. prefix is required because the parameter has the same name as the field.
        this.fixture = fixture;
        fixtureExportRoot = syntheticWorkspace;
        // instanceRoot is the given workspace or, when none is passed, a fresh temp folder named
        // by a GUID in "N" format (32 hex digits, no hyphens), so separate fixture windows do not
        // share files. Below, it is only used when fixture is true.
        var instanceRoot = syntheticWorkspace ?? Path.Combine(Path.GetTempPath(), "GPUVerify-synthetic", Guid.NewGuid().ToString("N"));
        // Fixture sessions go under instanceRoot\sessions; normal sessions go to the per-user
        // LocalApplicationData\GPUVerify\sessions folder.
        sessions = new(fixture
            ? Path.Combine(instanceRoot, "sessions")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GPUVerify", "sessions"));
        // verificationHelp is later reused as offlineBlocker, so this accessible name applies to
        // the hint shown in the action footer.
        if (!fixture) verificationHelp.AccessibleName = "Verification readiness";
        Text = fixture ? "GPUVerify — SYNTHETIC DEVELOPMENT FIXTURE" : "GPUVerify";
        AppIcon.Apply(this);
        // Sizes in this constructor are written for 96 DPI, and AutoScaleMode.Dpi scales them by
        // the monitor's DPI. At 144 DPI the factor is 1.5, so the 1160 x 900 window becomes about
        // 1740 x 1350.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new(1160, 900);
        // In high-contrast mode, system colours replace the theme colours; the same test recurs
        // below for the toolbar, footer, rail and button colours.
        BackColor = SystemInformation.HighContrast ? SystemColors.Window : ClearGpuTheme.Paper;
        ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : ClearGpuTheme.Ink;
        Font = new("Segoe UI", 11F);
        StartPosition = FormStartPosition.CenterScreen;
        // Records the 11-point size set on the line above, so it must stay after the Font
        // assignment.
        baseSize = Font.Size;
        tabs = new() { Dock = DockStyle.Fill, AccessibleName = "GPUVerify workspace" };
        run = new("Verification");
        results = new("Review results");
        previous = new("Saved attempts");
        publication = new("Listing status");
        tabs.TabPages.AddRange(new[] { run, results, previous, publication });
        // Two columns: a fixed 174-pixel rail and the remaining width for the tabs. Two rows: an
        // auto-sized top row for compactStage, which spans both columns, then a row that fills the
        // rest.
        shell = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
        shell.ColumnStyles.Add(new(SizeType.Absolute, 174));
        shell.ColumnStyles.Add(new(SizeType.Percent, 100));
        shell.RowStyles.Add(new(SizeType.AutoSize));
        shell.RowStyles.Add(new(SizeType.Percent, 100));
        // The rail's horizontal padding of 14 + 8 leaves 152 of the 174-pixel column, enough for
        // the 148-pixel journey buttons added below.
        rail = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new(14, 26, 8, 12),
            AccessibleName = "Listing verification steps"
        };
        // Dropdown alternative to the rail, hidden at start; it lists the stage titles followed by
        // a Saved attempts entry.
        compactStage = new()
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = false,
            AccessibleName = "Verification stage",
            Margin = new(8, 4, 8, 4)
        };
        // Titles are cast to object because Items.AddRange takes an object array.
        compactStage.Items.AddRange(SellerWorkflow.CurrentPackage.Stages.Select(stage => (object)stage.Title).ToArray());
        // Items.Add returns the new item's position, which equals the stage count because every
        // stage title was added first; with four stages, savedAttemptsIndex is 4.
        savedAttemptsIndex = compactStage.Items.Add("Saved attempts");
        shell.Controls.Add(compactStage, 0, 0);
        shell.SetColumnSpan(compactStage, 2);
        shell.Controls.Add(rail, 0, 1);
        shell.Controls.Add(tabs, 1, 1);
        // shell is added before the toolbar and footer. WinForms docks controls starting from the
        // back of the z-order, so the later Top and Bottom bars claim their edges first and shell
        // fills what remains.
        Controls.Add(shell);
        // Cleared here; it receives a real lambda once requiredSection exists further down.
        revealVerificationSection = null;
        steps = new();
        stepStatuses = new();
        markingStage = false;
        selectedVerificationView = null;
        suggestedVerificationView = 0;
        // Adds one rail button and one status label per stage in stage order, so steps[i] and
        // stepStatuses[i] both match Stages[i].
        for (var i = 0; i < SellerWorkflow.CurrentPackage.Stages.Count; i++)
        {
            // A for loop shares one i across all iterations, so the click lambda must capture this
            // per-iteration copy. Capturing i directly would make every button call SelectStage
            // with the final count.
            var index = i;
            var button = new JourneyButton(SellerWorkflow.CurrentPackage.Stages[i].Title) { Width = 148, Height = 76 };
            button.Click += (_, _) => SelectStage(index);
            // This local hides the status field inside the loop body; the field still holds the
            // application-state label created earlier.
            var status = new Label
            {
                AutoSize = true,
                Text = "Not started",
                AccessibleName = "Journey status " + index,
                Font = new(Font.FontFamily, 9F),
                Margin = new(30, 0, 0, 12),
                UseMnemonic = false
            };
            steps.Add(button);
            stepStatuses.Add(status);
            rail.Controls.Add(button);
            rail.Controls.Add(status);
        }
        // Subscribed after the items are in place, so filling the combo box does not raise the
        // handler. MarkStage(0) runs only after steps and stepStatuses hold an entry for every
        // stage.
        compactStage.SelectedIndexChanged += OnCompactStageChanged;
        MarkStage(0);
        toolbar = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new(18, 9, 14, 9),
            BackColor = SystemInformation.HighContrast ? SystemColors.Window : ClearGpuTheme.Paper,
            Renderer = new FieldGuideToolbarRenderer(),
            AccessibleName = "GPUVerify toolbar",
            ImageScalingSize = new(26, 26)
        };
        // Icon is read after AppIcon.Apply(this); because of the null-forgiving operator, a null
        // Icon here would throw from ToBitmap.
        brandImage = Icon!.ToBitmap();
        brand = new("AlraTix", brandImage) { Font = new("Segoe UI", 16F, FontStyle.Bold), Margin = new(0, 0, 24, 0), ImageScaling = ToolStripItemImageScaling.SizeToFit };
        selfTest = new("Verification") { Checked = true, AccessibleName = "Verification", Padding = new(12, 6, 12, 6) };
        saved = new("Saved attempts") { AccessibleName = "Saved attempts", Padding = new(12, 6, 12, 6) };
        var inspector = new ToolStripButton("Check a received GPU") { AccessibleName = "Buyer: check the GPU you received", Padding = new(12, 6, 12, 6) };
        // The toolbar entry point passes null to OpenBuyerJourney.
        inspector.Click += (_, _) => OpenBuyerJourney(null);
        selfTest.Click += ShowVerificationPage;
        saved.Click += ShowSavedAttemptsPage;
        textSize = new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Text size",
            Width = 104,
            Font = new("Segoe UI", 9F),
        };
        textSize.Items.AddRange(new object[] { "Text: 100%", "Text: 125%", "Text: 150%" });
        // The index is set before OnTextSizeChanged is attached, so the initial 100% choice does
        // not run that handler.
        textSize.SelectedIndex = 0;
        textSize.SelectedIndexChanged += OnTextSizeChanged;
        help = new("&Help") { Alignment = ToolStripItemAlignment.Right, AccessibleName = "Help" };
        // KeyPreview makes OnWindowKeyDown receive key presses even while a child control has
        // focus.
        KeyPreview = true;
        KeyDown += OnWindowKeyDown;
        help.DropDownItems.Add("Verification guide (F1)", null, OpenVerificationGuide);
        help.DropDownItems.Add("Buyer browser opening setup…", null, OpenBuyerBrowserSetup);
        help.DropDownItems.Add("Website connection", null, OpenWebsiteConnectionHelp);
        help.DropDownItems.Add("Privacy and limitations", null, OpenPrivacyHelp);
        help.DropDownItems.Add("About GPUVerify", null, ShowAbout);
        // Right-aligned items pack from the right edge. Overflow.Never keeps the text-size
        // selector on the toolbar instead of moving it into the overflow menu.
        var textSizeHost = new ToolStripControlHost(textSize) { Alignment = ToolStripItemAlignment.Right, Overflow = ToolStripItemOverflow.Never, Margin = new(8, 3, 8, 3) };
        toolbar.Items.AddRange(new ToolStripItem[] { brand, new ToolStripSeparator(), selfTest, inspector, saved, textSizeHost, help });
        toolbar.ClientSizeChanged += OnToolbarResized;
        textSize.FontChanged += OnTextSizeFontChanged;
        cancel.Text = "&Cancel test";
        cancel.Padding = new(10, 4, 10, 4);
        // The cancel button is hosted in the toolbar rather than on a page, and this host starts
        // hidden.
        cancelToolbar = new ToolStripControlHost(cancel) { Alignment = ToolStripItemAlignment.Right, Overflow = ToolStripItemOverflow.Never, Visible = false, Margin = new(4, 0, 8, 0) };
        toolbar.Items.Add(cancelToolbar);
        Controls.Add(toolbar);
        // One column and two auto-sized rows: the assurance text on top and phaseProgress below.
        footer = new() { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 1, RowCount = 2, BackColor = SystemInformation.HighContrast ? SystemColors.Window : ClearGpuTheme.Paper, Font = new("Segoe UI", 9F), Padding = new(16, 3, 16, 3), AccessibleName = "Assurance and activity" };
        assurance = new() { AutoSize = true, Text = PersistentAssurance, AccessibleDescription = PersistentAssurance, Margin = Padding.Empty, AccessibleName = "Assurance and activity status" };
        // activityStatus refers to the same label as assurance, so activity messages and the
        // persistent assurance share one footer line.
        activityStatus = assurance;
        footer.ColumnStyles.Add(new(SizeType.Percent, 100));
        footer.RowStyles.Add(new(SizeType.AutoSize));
        footer.RowStyles.Add(new(SizeType.AutoSize));
        footer.Controls.Add(assurance, 0, 0);
        footer.Controls.Add(phaseProgress, 0, 1);
        Controls.Add(footer);
        // This flag, like resizingSections and resizingReport later, is set to false before the
        // resize handlers that follow are subscribed.
        sizingFooter = false;
        footer.ClientSizeChanged += OnFooterResized;
        footer.FontChanged += OnFooterFontChanged;
        assurance.FontChanged += OnAssuranceFontChanged;
        assurance.TextChanged += OnAssuranceTextChanged;
        // Scrolling top-down container for the verification page. It is docked Fill in run, while
        // actionFooter is later docked Bottom in the same page.
        panel = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(2), AccessibleName = "Verification setup" };
        run.Controls.Add(panel);
        sections = new();
        // Untitled section that holds the page heading and the local diagnostic setup button.
        var header = AddSection(panel, "", null);
        header.Controls.Add(new Label { Text = "Verify your GPU", AutoSize = true, Font = new(Font.FontFamily, 24F, FontStyle.Bold), Margin = new(0, 0, 0, 8) });
        header.Controls.Add(localDiagnosticSetup);
        // Three columns: the bold caption and the link size to their content, and the listing name
        // takes the remaining width.
        listing = new()
        {
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new(12, 9, 12, 9),
            Margin = new(0, 3, 0, 12),
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Listing context"
        };
        listing.ColumnStyles.Add(new(SizeType.AutoSize));
        listing.ColumnStyles.Add(new(SizeType.Percent, 100));
        listing.ColumnStyles.Add(new(SizeType.AutoSize));
        listing.Controls.Add(new Label { Text = "Listing", Font = new(Font, FontStyle.Bold), AutoSize = true, Margin = new(0, 4, 20, 0) }, 0, 0);
        listing.Controls.Add(listingName, 1, 0);
        connectListing.LinkClicked += OpenListingChooser;
        listing.Controls.Add(connectListing, 2, 0);
        panel.Controls.Add(listing);
        // Moves the listing box to index 0 of the flow, so it appears above the heading section
        // that was added earlier.
        panel.Controls.SetChildIndex(listing, 0);
        var connection = AddSection(panel, "", null);
        connection.Controls.Add(connectionStatus);
        connection.Controls.Add(openPendingConnection);
        connection.Controls.Add(managedRunStatus);
        connection.Controls.Add(disconnectListing);
        openPendingConnection.LinkClicked += (_, _) => OpenPendingConnection();
        disconnectListing.Click += OnDisconnectListing;
        // ImportPairingAsync is awaited inside an async event lambda, with null as its argument.
        importPairing.Click += async (_, _) => await ImportPairingAsync(null);
        var gpu = AddSection(panel, "GPU to verify", null);
        gpu.Controls.Add(devices);
        gpu.Controls.Add(detectedDevice);
        gpu.Controls.Add(deviceInfo);
        gpu.Controls.Add(discover);
        gpuHelp.LinkClicked += OpenGpuSetupHelp;
        gpu.Controls.Add(gpuHelp);
        requiredSection = AddSection(panel, "Required verification", "One bounded verification runs the checks required for your selected listing.");
        // Passes the stage button's SectionControl to Reveal, or requiredSection when that control
        // is null. For example, revealVerificationSection(0) reveals stage 0's section or the
        // required section.
        revealVerificationSection = index => Reveal(steps[index].SectionControl ?? requiredSection);
        checkDetails = new Label
        {
            Text = OwnerStandardSummary.BeforeConnection,
            AutoSize = true,
            Visible = false,
            AccessibleName = "Required listing check summary"
        };
        // Captured by the handler below to remember which listing name the summary was last built
        // for.
        string? summarizedListing = null;
        connectionStatus.TextChanged += (_, _) =>
        {
            var selected = CurrentFieldGuide.ActiveConnection?.ExactListingName;
            // The comparison is by reference. The summary is rebuilt whenever the name instance
            // changes, including a switch to or from null, and is left as is while the same
            // instance stays selected, even if RequiredCheckSummary changes.
            if (!ReferenceEquals(selected, summarizedListing))
            {
                var checks = CurrentFieldGuide.RequiredCheckSummary;
                // A summary that starts with the recorded-evidence prefix, in any case, is
                // replaced by one sentence naming the listing; for listing X this gives "Required
                // checks for X were recorded.". Any other summary is shown unchanged.
                checkDetails.Text = checks.StartsWith("Selected-listing evidence recorded:", StringComparison.OrdinalIgnoreCase)
                    ? "Required checks for " + selected + " were recorded."
                    : checks;
                summarizedListing = selected;
            }
        };
        detailsLink = new LinkLabel { Text = "What will be checked?", AutoSize = true };
        detailsLink.LinkClicked += (_, _) => ShowVerificationGuide(VerificationGuideTopic.Setup);
        requiredSection.Controls.Add(detailsLink);
        requiredSection.Controls.Add(checkDetails);
        advancedToggle = new DisclosureToggle
        {
            Text = "Advanced diagnostics · local only",
            AutoSize = true,
            AccessibleName = "Advanced diagnostics",
            Margin = new(0, 2, 0, 12),
            Font = new(Font, FontStyle.Bold)
        };
        // Starts hidden with AutoSize off; OnAdvancedToggled is subscribed to advancedToggle a few
        // lines below.
        advanced = new Panel
        {
            AutoSize = false,
            Margin = new(0, 0, 0, 12),
            AccessibleName = "Local diagnostics only",
            Visible = false
        };
        // advanced is added to sections directly, as diagnosticActions is later.
        sections.Add(advanced);
        panel.Controls.Add(advanced);
        advanced.Controls.Add(new Label
        {
            Text = "Local diagnostics only",
            AutoSize = true,
            Font = new(Font.FontFamily, 12, FontStyle.Bold),
            Margin = new(0, 8, 0, 5)
        });
        advanced.Controls.Add(new Label
        {
            Text = "These optional checks save local evidence. Quick and Full are diagnostic choices; listing verification chooses its required checks for you.",
            AutoSize = true
        });
        // Stays null until diagnosticActions is created further down.
        diagnosticAction = null;
        advancedToggle.CheckedChanged += OnAdvancedToggled;
        localDiagnosticSetup.Click += OnLocalDiagnosticSetup;
        plans.Items.AddRange(new[]
        {
            "Quick check · 2-minute limit",
            "Full diagnostics · extended + sustained",
            "Thorough engineering · 30-minute limit",
            "Exposure v4 · four 60-second stages",
            "Comprehensive engineering · three profiles",
            "Standard local diagnostic · 15-minute limit"
        });
        // Quick check is selected before OnPlanChanged is attached near the end, so this initial
        // choice does not run that handler.
        plans.SelectedIndex = 0;
        advanced.Controls.Add(plans);
        advanced.Controls.Add(engineering);
        advanced.Controls.Add(importPairing);
        advanced.Controls.Add(pairingStatus);
        advanced.Controls.Add(new Label { AutoSize = true, Text = "Get a fresh file from Advanced engineering pairing on the AlraTix report setup page. Use the file for this GPUVerify package." });
        advanced.Controls.Add(new Label { Text = "Full retains the 512 MiB extended check and 420-second sustained load. All plans retain their existing deadlines, mandatory telemetry and 80°C safety stop. Diagnostic counts describe checked outputs, not physical VRAM coverage.", AutoSize = true });
        // Synthetic scenarios exist only in fixture mode; outside it, scenarios stays empty and is
        // never placed on the page.
        if (fixture)
        {
            scenarios.Items.AddRange(new[]
            {
                "No detected errors (synthetic)",
                "Detected mismatch then interruption (synthetic)",
                "Missing/corrupt evidence (synthetic)",
                "No eligible device (synthetic)",
                "Discovery failure (synthetic)",
                "Missing mandatory telemetry (synthetic)",
                "Ambiguous multiple adapters (synthetic)",
                "Recovered attempts status (synthetic)",
                "Multiple eligible GPUs (synthetic)",
                "Low free GPU memory (synthetic)"
            });
            // Selected before OnScenarioChanged is attached, for the same reason as the plan
            // selection.
            scenarios.SelectedIndex = 0;
            advanced.Controls.Add(scenarios);
        }
        // Replaces the self-test wording the start button was created with, because here it
        // launches a local diagnostic.
        start.Text = "Run local diagnostic";
        start.AccessibleName = "Run local diagnostic";
        advanced.Controls.Add(status);
        advanced.Controls.Add(live);
        actionFooter = new Panel
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Padding = new(0, 12, 0, 0),
            AccessibleName = "Verification actions and consent"
        };
        // Added to run after panel, so this Bottom-docked footer is laid out first and the
        // Fill-docked panel takes the remaining height.
        run.Controls.Add(actionFooter);
        actionFooter.Controls.Add(advancedToggle);
        revealConnectionFeedback = ShowConnectionFeedback;
        consentSection = AddSection(actionFooter, "", null);
        // Replaces the longer consent text the checkbox was created with.
        consent.Text = "I saved my work and consent to running the GPU tests.";
        consentSection.Controls.Add(consent);
        advanced.Controls.Add(new Label { Text = "Close other GPU apps first. Idle state is your confirmation.", AutoSize = true });
        primaryVerification.Text = "Start &verification";
        primaryVerification.AccessibleName = "Start listing verification";
        primaryVerification.Enabled = false;
        primaryVerification.Click += OnPrimaryVerificationClick;
        diagnosticActions = new()
        {
            AutoSize = false,
            Visible = false,
            Margin = Padding.Empty,
            AccessibleName = "Local diagnostic action and requirement"
        };
        sections.Add(diagnosticActions);
        actionFooter.Controls.Add(diagnosticActions);
        // diagnosticAction now refers to the panel that holds the start button, its help text and
        // the review link.
        diagnosticAction = diagnosticActions;
        startHelp.Font = new(Font.FontFamily, 9F);
        reviewRequirement = new LinkLabel
        {
            Text = "Review requirement",
            AutoSize = false,
            Font = new(Font.FontFamily, 9F),
            AccessibleName = "Review local diagnostic requirement",
            Margin = Padding.Empty
        };
        diagnosticActions.Controls.AddRange(new Control[]
            { start, startHelp, reviewRequirement });
        reviewRequirement.LinkClicked += OnReviewRequirement;
        actionFooter.Controls.Add(primaryVerification);
        timeCommitment = new()
        {
            Text = "Allow up to 15 minutes. Save your work and close other GPU apps first.",
            AutoSize = true,
            AccessibleName = "Verification time and preparation"
        };
        actionFooter.Controls.Add(timeCommitment);
        // offlineBlocker is another name for verificationHelp, so every setting below changes that
        // one label.
        offlineBlocker = verificationHelp;
        offlineBlocker.Text = "Select a listing to continue.";
        offlineBlocker.Font = new(Font.FontFamily, 9F);
        offlineBlocker.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : ClearGpuTheme.Muted;
        // The description copies the text as it is now; OnOfflineBlockerTextChanged is subscribed
        // a few lines down.
        offlineBlocker.AccessibleDescription = offlineBlocker.Text;
        actionFooter.Controls.Add(offlineBlocker);
        resizingSections = false;
        startHelp.TextChanged += OnStartHelpTextChanged;
        cancel.EnabledChanged += OnCancelEnabledChanged;
        start.EnabledChanged += OnStartEnabledChanged;
        offlineBlocker.TextChanged += OnOfflineBlockerTextChanged;
        relayoutFieldGuide = LayoutSections;
        // Same pattern: the description copies the current text before the change handler is
        // attached.
        live.AccessibleDescription = live.Text;
        live.TextChanged += OnLiveTextChanged;
        run.VisibleChanged += OnRunVisibleChanged;
        run.ClientSizeChanged += OnRunResized;
        shell.ClientSizeChanged += OnShellResized;
        panel.ClientSizeChanged += OnPanelResized;
        rail.ClientSizeChanged += OnRailResized;
        actionFooter.ClientSizeChanged += OnActionFooterResized;
        panel.Layout += OnPanelLayout;
        detectedDevice.TextChanged += OnDetectedDeviceTextChanged;
        detectedDevice.FontChanged += OnDetectedDeviceFontChanged;
        plans.SizeChanged += OnPlansSizeChanged;
        results.AccessibleName = "Review results page";
        showingResults = ShowingResults;
        results.AutoScroll = false;
        resultViewport = new() { Dock = DockStyle.Fill, Padding = Padding.Empty, Margin = Padding.Empty, AccessibleName = "Scrollable report page" };
        results.Controls.Add(resultViewport);
        // The results page uses the viewport's Content container, so report rows are added to
        // reportPanel rather than to the tab.
        reportPanel = resultViewport.Content;
        resultHeadline.Font = new(Font.FontFamily, 22F, FontStyle.Bold);
        resultContext.Font = new(Font.FontFamily, 12F, FontStyle.Bold);
        reportSummary.Visible = false;
        report.Visible = false;
        // report leaves Fill docking and starts hidden, so its bounds inside reportPanel are not
        // set by docking.
        report.Dock = DockStyle.None;
        sharingActions = new() { AutoSize = false, AccessibleName = "Private sharing and website status" };
        // Any control present in sharingActions when the loop further down runs receives that
        // loop's handlers.
        InitializePrivateSharing(sharingActions);
        resultCustody = new() { AutoSize = false, UseMnemonic = false, AccessibleName = "Result custody" };
        resultNotice = new() { AutoSize = false, UseMnemonic = false, Visible = false, AccessibleName = "How the test ended" };
        localOutcome = new() { AutoSize = false, UseMnemonic = false, Visible = false, AccessibleName = "Local test outcome" };
        reviewTestDetails = new Button { AutoSize = false, Text = "Review test details", AccessibleName = "Review test details", Visible = false };
        recoveryHelp = AddButton(sharingActions, "Get help with this attempt", OpenSharingRecoveryHelp, FailureCategory.Operation);
        recoveryHelp.Visible = false;
        uploadHelp = new LinkLabel { AutoSize = false, Visible = false };
        // The link handler reads this field at click time, so assigning uploadHelpTopic later
        // changes which guide topic opens without rewiring the handler.
        uploadHelpTopic = VerificationGuideTopic.Website;
        uploadHelp.LinkClicked += (_, _) => ShowVerificationGuide(uploadHelpTopic);
        sharingActions.Controls.Add(uploadHelp);
        showDetails = new DisclosureToggle { AutoSize = false, Text = "Test details and measurements", AccessibleName = "Show phase details and exact measurements" };
        showExports = new DisclosureToggle { AutoSize = false, Text = "Save or export a copy", AccessibleName = "Save or export a copy" };
        var exportHelp = new LinkLabel { AutoSize = false, Text = "Help with results and exports (F1)", AccessibleName = "Help with results and exports" };
        exportHelp.LinkClicked += (_, _) => ShowVerificationGuide(VerificationGuideTopic.Local);
        exportBar = new ExplicitLayoutFlowPanel() { AutoSize = false, Visible = false, AccessibleName = "Report export actions" };
        saveReportButton = AddButton(exportBar, "&Save redacted report…", ExportReport, FailureCategory.Export);
        privateExportButton = AddAsyncButton(exportBar, "Export &private diagnostic bundle…", ExportPrivate, FailureCategory.Export);
        cancelExport = AddButton(exportBar, "Cancel private export", CancelPrivateExport, FailureCategory.Operation);
        cancelExport.Visible = false;
        // actionHelp.TextChanged gets two handlers, this one and OnActionHelpRelayout later; they
        // run in the order they were subscribed.
        actionHelp.TextChanged += OnActionHelpTextChanged;
        openFolderButton = AddButton(exportBar, "Open evidence &folder", OpenFolder, FailureCategory.Operation);
        lastExportButton = AddButton(exportBar, "Open last export &location", OpenLastExportLocation, FailureCategory.Operation);
        exportBar.Controls.Add(actionHelp);
        // Moves actionHelp to position 3 in exportBar's collection, after the first three controls
        // placed there.
        exportBar.Controls.SetChildIndex(actionHelp, 3);
        reportPanel.Controls.AddRange(new Control[]
            { resultHeadline, localOutcome, resultCustody, resultContext, resultNotice,
                resultNextStep, sharingActions, showDetails, privateSharingStatus,
                report, showExports, exportBar, exportHelp });
        sharingActions.Controls.Add(reviewTestDetails);
        // Moves reviewTestDetails to the front of sharingActions' z-order, which is index 0 of its
        // collection.
        reviewTestDetails.BringToFront();
        resizingReport = false;
        showDetails.CheckedChanged += OnShowDetailsToggled;
        showExports.CheckedChanged += OnShowExportsToggled;
        reviewTestDetails.Click += OnReviewTestDetails;
        // Hooks only the controls in reportPanel at this point; rows added later do not get these
        // handlers.
        foreach (Control row in reportPanel.Controls)
        {
            row.FontChanged += OnResultRowFontChanged;
            row.TextChanged += OnResultRowTextChanged;
        }
        // Also hooks only the controls present now, including reviewTestDetails, uploadHelp and
        // recoveryHelp.
        foreach (Control row in sharingActions.Controls)
        {
            row.VisibleChanged += OnSharingActionVisibleChanged;
            row.FontChanged += OnSharingActionFontChanged;
            row.TextChanged += OnSharingActionTextChanged;
        }
        relayoutResults = LayoutReport;
        resultViewport.ClientSizeChanged += OnResultViewportResized;
        results.VisibleChanged += OnResultsVisibleChanged;
        actionHelp.TextChanged += OnActionHelpRelayout;
        // The first report layout runs only after every row, handler and the relayoutResults
        // delegate is in place.
        LayoutReport();
        // Three rows: an auto-sized header, a middle row that fills the rest for the list, and an
        // auto-sized action row.
        historyPanel = new() { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new(26, 24, 26, 20) };
        historyPanel.RowStyles.Add(new(SizeType.AutoSize));
        historyPanel.RowStyles.Add(new(SizeType.Percent, 100));
        historyPanel.RowStyles.Add(new(SizeType.AutoSize));
        historyPanel.ColumnStyles.Add(new(SizeType.Percent, 100));
        previous.Controls.Add(historyPanel);
        // history and emptyGuide are both Fill-docked in this frame, so they occupy the same area.
        var historyFrame = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        historyFrame.Controls.Add(history);
        historyPanel.Controls.Add(historyFrame, 0, 1);
        var historyHeader = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var headline = new Label { Text = "Saved attempts", AccessibleName = "Saved attempts heading", AutoSize = true, Font = new(Font.FontFamily, 22F, FontStyle.Bold), Margin = new(0, 0, 0, 6) };
        historyState = new() { AutoSize = true, AccessibleName = "Saved attempts status", Margin = new(0, 0, 0, 12) };
        historyHeader.Controls.AddRange(new Control[] { headline, historyState });
        historyPanel.Controls.Add(historyHeader, 0, 0);
        historyPanel.ClientSizeChanged += OnHistoryPanelResized;
        emptyGuide = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new(18),
            AccessibleName = "Empty saved attempts"
        };
        emptyHistoryTitle = new()
        {
            Text = "No saved attempts yet",
            AutoSize = false,
            Font = new(Font.FontFamily, 18, FontStyle.Bold)
        };
        emptyHistoryGuidance = new()
        {
            AutoSize = false,
            AccessibleName = "Empty saved attempts guidance"
        };
        var goToDiagnostics = new Button
        {
            Text = "Go to local diagnostics",
            AccessibleName = "Go to local diagnostics",
            AutoSize = true
        };
        emptyHistoryAction = goToDiagnostics;
        // Switches to the verification tab and reveals stage 0's section through the delegate
        // assigned earlier.
        goToDiagnostics.Click += (_, _) => { tabs.SelectedTab = run; revealVerificationSection(0); };
        emptyGuide.Controls.Add(emptyHistoryTitle);
        emptyGuide.Controls.Add(emptyHistoryGuidance);
        emptyGuide.Controls.Add(goToDiagnostics);
        historyFrame.Controls.Add(emptyGuide);
        emptyHistoryView = emptyGuide;
        emptyGuide.ClientSizeChanged += OnEmptyGuideResized;
        emptyHistoryTitle.TextChanged += OnEmptyTitleTextChanged;
        emptyHistoryGuidance.TextChanged += OnEmptyGuidanceTextChanged;
        emptyHistoryTitle.FontChanged += OnEmptyTitleFontChanged;
        emptyHistoryGuidance.FontChanged += OnEmptyGuidanceFontChanged;
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, 8, 0, 0) };
        viewAttemptButton = AddAsyncButton(actions, "&View selected attempt", ViewSelectedAttemptAsync, FailureCategory.Evidence);
        deleteAttemptButton = AddButton(actions, "&Delete selected attempt…", DeleteAttempt, FailureCategory.Delete);
        historyPanel.Controls.Add(actions, 0, 2);
        var historyHelp = new LinkLabel { Text = "Help with saved attempts (F1)", AutoSize = true, Margin = new(8, 6, 3, 3) };
        historyHelp.LinkClicked += (_, _) => ShowVerificationGuide(VerificationGuideTopic.Local);
        actions.Controls.Add(historyHelp);
        history.AccessibleDescription = "Select an attempt and press Enter to open it.";
        // With DrawMode.OwnerDrawFixed, the list paints no item text itself; DrawHistoryItem draws
        // each item.
        history.DrawItem += DrawHistoryItem;
        history.ClientSizeChanged += OnHistoryResized;
        history.FontChanged += OnHistoryFontChanged;
        history.SelectedIndexChanged += OnHistorySelectionChanged;
        history.MouseDoubleClick += OnHistoryDoubleClick;
        // Entering the Saved attempts tab starts LoadSessionsAsync on a thread-pool task that is
        // not awaited. Its exceptions are caught and passed to ReportBackgroundFailure instead of
        // being left on the discarded task.
        previous.Enter += (_, _) => Task.Run(async () => { try { await LoadSessionsAsync(); } catch (Exception error) { ReportBackgroundFailure(error); } });
        listingStatus = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            AccessibleName = "Listing publication status"
        };
        publication.Controls.Add(listingStatus);
        listingStatus.Controls.Add(new Label { Text = "Finish on AlraTix", AutoSize = true, Font = new(Font.FontFamily, 22F, FontStyle.Bold) });
        finishContext = new()
        {
            AutoSize = true,
            UseMnemonic = false,
            AccessibleName = "Website handoff context",
            Font = new(Font, FontStyle.Bold)
        };
        listingStatus.Controls.Add(finishContext);
        finishCustody = new() { AutoSize = true, AccessibleName = "Website handoff custody" };
        finishNext = new() { AutoSize = true, AccessibleName = "Website handoff next step" };
        var finishLimitation = new Label { AutoSize = true, Text = "Server acceptance, report issuance and listing display remain unconfirmed until the website confirms them.", AccessibleDescription = "Website confirmation required" };
        // The accessible name repeats the visible limitation text.
        finishLimitation.AccessibleName = finishLimitation.Text;
        continueWeb = new Button { Text = "Open reports on AlraTix", AutoSize = true };
        finishReviewDetails = new Button { Text = "Review saved attempt details", AutoSize = true, Visible = false, AccessibleName = "Review saved attempt details" };
        // This button and finishReturnToResults both switch to the results tab and then call
        // showingResults.
        finishReviewDetails.Click += (_, _) => { tabs.SelectedTab = results; showingResults(); };
        finishReturnToResults = new Button { Text = "Return to review results", AutoSize = true, Visible = false };
        finishReturnToResults.Click += (_, _) => { tabs.SelectedTab = results; showingResults(); };
        continueWeb.Click += (_, _) => OpenReportsWebsite();
        listingStatus.Controls.AddRange(new Control[] { finishCustody, finishNext, continueWeb, finishReviewDetails, finishReturnToResults, finishLimitation });
        // Moves finishCustody to index 1, directly under the heading, which pushes finishContext
        // to index 2. The order becomes heading, custody, context, next step, then the buttons and
        // the limitation.
        listingStatus.Controls.SetChildIndex(finishCustody, 1);
        recapToggle = new DisclosureToggle { AutoSize = true, Text = "Review workflow stages", AccessibleName = "Review workflow stages" };
        finishRecap = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Margin = Padding.Empty };
        listingStatus.Controls.Add(recapToggle);
        listingStatus.Controls.Add(finishRecap);
        recapToggle.CheckedChanged += OnRecapToggled;
        finishStages = new();
        // Adds one bold title and one detail label per stage; finishStages keeps the detail labels
        // in stage order, matching Stages by index.
        foreach (var stage in SellerWorkflow.CurrentPackage.Stages)
        {
            finishRecap.Controls.Add(new Label { Text = stage.Title, AutoSize = true, Font = new(Font, FontStyle.Bold), Margin = new(0, 20, 0, 4) });
            var detail = new Label { AutoSize = true, MaximumSize = new(620, 0), AccessibleName = "Website handoff " + stage.Title };
            finishRecap.Controls.Add(detail);
            finishStages.Add(detail);
        }
        // Assigned here and first invoked at the end of the constructor.
        refreshSellerJourney = RefreshSellerJourney;
        privateSharingStatus.TextChanged += OnPrivateSharingStatusChanged;
        // Runs after the controls are created and attached, and before the specific button styling
        // below, so those later settings are applied after it.
        ClearGpuTheme.Apply(this, start, cancel);
        rail.BackColor = SystemInformation.HighContrast ? SystemColors.Window : ClearGpuTheme.Rail;
        listingStatus.ClientSizeChanged += OnListingStatusResized;
        ClearGpuTheme.Primary(primaryVerification);
        ClearGpuTheme.Primary(reviewTestDetails);
        ClearGpuTheme.Primary(continueWeb);
        ClearGpuTheme.Primary(finishReviewDetails);
        ClearGpuTheme.Primary(finishReturnToResults);
        recoveryHelp.FlatStyle = FlatStyle.Flat;
        recoveryHelp.FlatAppearance.BorderSize = 1;
        recoveryHelp.BackColor = SystemInformation.HighContrast ? SystemColors.Window : ClearGpuTheme.Paper;
        recoveryHelp.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : ClearGpuTheme.Teal;
        // Either button may still be null here; only the non-null ones get primary styling and the
        // enabled-change handler.
        foreach (var button in new[] { shareResultsButton, ownerSharingStatusButton })
            if (button != null)
            {
                ClearGpuTheme.Primary(button);
                button.EnabledChanged += OnSharingButtonEnabledChanged;
            }
        // These margin and padding values replace the ones given when the controls were created.
        actionFooter.Padding = new(0, 6, 0, 0);
        consentSection.Margin = Padding.Empty;
        // The chained assignment gives advancedToggle and consent the same margin.
        advancedToggle.Margin = consent.Margin = new(0, 0, 0, 5);
        primaryVerification.Margin = new(0, 3, 0, 3);
        offlineBlocker.Margin = new(0, 3, 0, 0);
        // assurance and activityStatus are the same label, so this sets one margin.
        assurance.Margin = activityStatus.Margin = Padding.Empty;
        // The remaining change handlers are attached last, after every initial selection has been
        // made.
        tabs.SelectedIndexChanged += OnTabChanged;
        scenarios.SelectedIndexChanged += OnScenarioChanged;
        // Discover and Cancel are awaited inside async event lambdas.
        discover.Click += async (_, _) => await Discover();
        start.Click += OnStartClicked;
        cancel.Click += async (_, _) => await Cancel();
        devices.SelectedIndexChanged += OnDeviceChanged;
        engineering.Text = "I understand these diagnostics are experimental and unverified.";
        plans.SelectedIndexChanged += OnPlanChanged;
        engineering.CheckedChanged += OnEngineeringChanged;
        consent.CheckedChanged += OnConsentChanged;
        timer.Tick += (_, _) => Tick();
        // The timer starts only once the whole window and its handlers exist.
        timer.Start();
        // First refresh of the seller journey, run after its delegate is assigned and every
        // control has been built.
        refreshSellerJourney();
        Shown += OnWindowShown;
        FormClosing += OnWindowClosing;
        FormClosed += OnWindowClosed;
    }
}
