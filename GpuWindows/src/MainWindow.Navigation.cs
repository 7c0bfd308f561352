/*
 * Handles navigation, help and layout for the main window. A stage index comes from the compact
 * combo box or the step buttons and maps to a tab. Help topics are picked from the selected tab
 * and the run state. Toolbar and footer sizes are refit when size, font or text changes. The
 * required-check summary is cached per connected listing object. When Start is disabled, a review
 * link moves focus to the first control that blocks it. The markingStage and sizingFooter flags
 * stop handlers from re-entering themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security;
using System.Text.Json;
using System.Windows.Forms;

namespace GpuWindows;

internal sealed partial class MainWindow : Form
{
    public bool markingStage;
    public ComboBox compactStage;
    /// <summary>
    /// Last valid stage index: SelectStage rejects anything above it, and MarkStage maps negative
    /// indexes onto it.
    /// </summary>
    public int savedAttemptsIndex;
    public List<JourneyButton> steps;
    /// <summary>
    /// Holds 0 or 1 for the two views on the run tab, or null after ShowVerificationPage picks
    /// neither.
    /// </summary>
    public int? selectedVerificationView;
    public TabControl tabs;
    public TabPage run;
    public TabPage results;
    public TabPage previous;
    public TabPage publication;
    public Action<int>? revealVerificationSection;
    public float baseSize;
    public ComboBox textSize;
    public ToolStripDropDownButton help;
    public ToolStrip toolbar;
    public ToolStripLabel brand;
    public bool sizingFooter;
    public Label assurance;
    public TableLayoutPanel footer;
    public List<Control> sections;
    public FlowLayoutPanel panel;
    public TableLayoutPanel listing;
    public FlowLayoutPanel requiredSection;
    /// <summary>
    /// The listing object whose checks are currently shown in checkDetails, compared by reference
    /// to skip rereading the package.
    /// </summary>
    public ConnectedListing? summarizedListing;
    public Label checkDetails;
    public LinkLabel detailsLink;
    public Panel advanced;
    public DisclosureToggle advancedToggle;
    public Control? diagnosticAction;
    public Panel actionFooter;
    public LinkLabel reviewRequirement;
    public SharingStatusLabel offlineBlocker;
    public bool resizingSections;
    public FlowLayoutPanel rail;
    public TableLayoutPanel shell;
    public FlowLayoutPanel consentSection;
    public ExplicitLayoutFlowPanel diagnosticActions;
    public Label timeCommitment;
    public List<Label> stepStatuses;
    public VerificationGuideTopic uploadHelpTopic;
    public Button cancelExport;
    public bool resizingReport;
    public VerticalResultViewport resultViewport;
    public Panel reportPanel;
    public DisclosureToggle showDetails;
    public Button reviewTestDetails;
    public Button recoveryHelp;
    public LinkLabel uploadHelp;
    public ExplicitLayoutFlowPanel sharingActions;
    public ExplicitLayoutFlowPanel exportBar;
    public DisclosureToggle showExports;
    public TableLayoutPanel historyPanel;
    public FlowLayoutPanel emptyGuide;
    public FlowLayoutPanel finishRecap;
    public DisclosureToggle recapToggle;
    public FlowLayoutPanel listingStatus;
    public SharingStatusLabel resultNotice;
    public Label localOutcome;
    public SharingStatusLabel resultCustody;
    public Label finishContext;
    public Label finishCustody;
    public Label finishNext;
    public Button finishReviewDetails;
    public Button finishReturnToResults;
    public Button continueWeb;
    public List<Label> finishStages;
    public int suggestedVerificationView;
    public ToolStripButton selfTest;
    public ToolStripButton saved;
    public Bitmap brandImage;

    internal void MarkStage(int i)
    {
        // Programmatic index changes also raise OnCompactStageChanged; this flag makes that handler
        // skip SelectStage, so MarkStage does not re-enter navigation.
        markingStage = true;
        // A negative stage selects the saved-attempts entry in the combo, but the loop below then
        // marks no step as current. For example, MarkStage(-1) with savedAttemptsIndex 4 selects
        // combo item 4 and leaves every step not current.
        compactStage.SelectedIndex = i < 0 ? savedAttemptsIndex : i;
        markingStage = false;
        for (int index = 0; index < steps.Count; index++)
        {
            steps[index].Current = index == i;
            steps[index].AccessibleDescription = index == i
                ? "Current view. Listing completion is not established."
                : "Not current. Listing completion is not established.";
            steps[index].Invalidate();
        }
    }

    internal void SelectStage(int step)
    {
        // This also drops the -1 that SelectedIndex gives when the combo has nothing selected.
        if (step < 0 || step > savedAttemptsIndex) return;
        if (step < 2) selectedVerificationView = step;
        // Focus is captured before the tab changes, because switching tabs can move focus away
        // from the combo box.
        bool focusStage = compactStage.ContainsFocus;
        // Stages 0 and 1 share the run tab. With savedAttemptsIndex 4, stage 3 opens publication
        // and stage 4 opens previous. The results arm comes first, so stage 2 is never treated as
        // saved attempts.
        tabs.SelectedTab = step switch
        {
            0 or 1 => run,
            2 => results,
            _ when step == savedAttemptsIndex => previous,
            _ => publication,
        };
        // Runs after the tab switch, so the requested section is on the visible page when it is
        // revealed.
        if (step < 2) revealVerificationSection?.Invoke(step);
        refreshSellerJourney?.Invoke();
        // Returns focus to the combo so a keyboard user can keep stepping through stages.
        if (focusStage && !compactStage.ContainsFocus) compactStage.Focus();
    }

    internal void OnCompactStageChanged(object? a, EventArgs? e)
    {
        if (!markingStage) SelectStage(compactStage.SelectedIndex);
    }

    internal void ShowVerificationPage(object? a, EventArgs? e)
    {
        selectedVerificationView = null;
        tabs.SelectedTab = run;
        refreshSellerJourney?.Invoke();
    }

    internal void ShowSavedAttemptsPage(object? a, EventArgs? e)
    {
        tabs.SelectedTab = previous;
    }

    internal void OnTextSizeChanged(object? a, EventArgs? e)
    {
        // Index 1 gives 125%, index 2 gives 150%, and anything else gives 100%. For example, a
        // baseSize of 9 at index 2 applies 13.5.
        float scale = textSize.SelectedIndex switch { 1 => 1.25f, 2 => 1.5f, _ => 1f };
        ApplyTextSize(this, baseSize * scale);
    }

    internal void ShowContextHelp()
    {
        // The checks run in priority order: results tab, saved attempts, publication. Otherwise
        // the run tab picks Run while busy, then Package if package setup needs help, else Setup.
        VerificationGuideTopic topic = tabs.SelectedTab == results ? ResultsGuideTopic() :
            (tabs.SelectedTab == previous ? VerificationGuideTopic.Local :
            (tabs.SelectedTab == publication ? VerificationGuideTopic.Website :
            (busy ? VerificationGuideTopic.Run : packageSetupHelpNeeded ? VerificationGuideTopic.Package : VerificationGuideTopic.Setup)));
        ShowVerificationGuide(topic);
    }

    internal void OnWindowKeyDown(object? a, KeyEventArgs key)
    {
        // F1 is tested on KeyCode, so it also fires with modifiers held. Alt+H is tested on
        // KeyData, so it fires only with exactly that combination.
        if (key.KeyCode == Keys.F1) { key.SuppressKeyPress = true; ShowContextHelp(); }
        if (key.KeyData == (Keys.Alt | Keys.H)) { key.SuppressKeyPress = true; help.ShowDropDown(); }
    }

    internal void OpenVerificationGuide(object? a, EventArgs? e) => ShowContextHelp();

    internal void ShowHelpInformation(string text, string title)
    {
        using var dialog = new HelpInformationDialog(Font, title, text);
        dialog.ShowDialog(this);
        // After the modal dialog closes, focus goes back to the toolbar and the help button.
        help.Owner?.Focus();
        help.Select();
    }

    internal void OpenWebsiteConnectionHelp(object? a, EventArgs? e)
    {
        ShowHelpInformation("AlraTix production website\r\nhttps://alratix.example\r\n\r\nChoose your listing opens this website for sign-in and selection. Your connection lasts for this session and expires separately from browser sign-out.\r\n\r\nResults stay on this computer until you choose to share them. Payment and publication are separate website steps.", "Website connection");
    }

    internal void OpenPrivacyHelp(object? a, EventArgs? e)
    {
        ShowHelpInformation("Tests run on this computer. Results are Self-Tested / unverified. They provide no assurance about GPU health, lifespan, physical identity or warranty.\r\n\r\nPrivate diagnostic exports can contain identifiers. Review the preview before you decide whether to share results.", "Privacy and limitations");
    }

    internal void ShowAbout(object? a, EventArgs? e)
    {
        ShowHelpInformation($"GPUVerify {typeof(Program).Assembly.GetName().Version?.ToString(3)}\r\nClient {Contract.ClientVersion} • Evidence contract {Contract.Version}\r\n\r\nUnsigned engineering candidate. No consumer hardware is approved.", "About GPUVerify");
    }

    internal void FitChrome()
    {
        // Width is at least 104 px, or the widest option text plus 36 px. For example, a 90 px
        // measurement gives 126.
        textSize.Width = Math.Max(104, TextRenderer.MeasureText("Text: 150%", textSize.Font, Size.Empty, TextFormatFlags.NoPadding).Width + 36);
        // Compact only when both hold: the toolbar is under 900 px wide and the font is over 120%
        // of base, which covers the 125% and 150% settings.
        bool compact = toolbar.ClientSize.Width < 900 && Font.Size > baseSize * 1.2f;
        brand.DisplayStyle = compact ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.ImageAndText;
        brand.Margin = new(0, 0, compact ? 8 : 24, 0);
    }

    internal void OnToolbarResized(object? a, EventArgs? e) => FitChrome();

    internal void OnTextSizeFontChanged(object? a, EventArgs? e) => FitChrome();

    internal void FitFooter()
    {
        // PerformLayout can raise the resize events wired to FitFooter; the flag stops that
        // recursion, and finally clears it even if layout throws.
        if (sizingFooter) return;
        sizingFooter = true;
        try
        {
            // Caps the label width so it wraps inside the footer's padding. Math.Max keeps the
            // width positive when the footer is narrower than its padding, and a height of 0
            // leaves height unlimited.
            assurance.MaximumSize = new(Math.Max(1, footer.ClientSize.Width - footer.Padding.Horizontal), 0);
            assurance.Margin = Padding.Empty;
            footer.PerformLayout();
        }
        finally { sizingFooter = false; }
    }

    internal void OnFooterResized(object? a, EventArgs? e) => FitFooter();
    internal void OnAssuranceTextChanged(object? a, EventArgs? e) => FitFooter();
    internal void OnAssuranceFontChanged(object? a, EventArgs? e) => FitFooter();
    internal void OnFooterFontChanged(object? a, EventArgs? e) => FitFooter();

    internal FlowLayoutPanel AddSection(Control parent, string title, string? description = null)
    {
        // Sections stack top-down without wrapping, with 12 px below each one.
        var section = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = Padding.Empty, Margin = new Padding(0, 0, 0, 12) };
        // An empty title adds no heading. The heading uses the form's font family at 12 pt bold.
        if (title.Length > 0) section.Controls.Add(new Label { Text = title, AutoSize = true, Font = new(Font.FontFamily, 12f, FontStyle.Bold), Margin = new(0, 8, 0, 5) });
        if (!string.IsNullOrEmpty(description)) section.Controls.Add(new Label { Text = description, AutoSize = true });
        sections.Add(section);
        parent.Controls.Add(section);
        return section;
    }

    internal void ScrollToSection(int step)
    {
        // Step 0 scrolls to the listing area, and any other step scrolls to the required section.
        Control target = step != 0 ? requiredSection : listing;
        panel.ScrollControlIntoView(target);
    }

    internal void SummarizeChecks()
    {
        // With no listing or an expired validation, the cache is cleared, so the next valid
        // listing is read again.
        if (connectedListing is null || connectedListing.Validation.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            summarizedListing = null;
            checkDetails.Text = OwnerStandardSummary.BeforeConnection;
        }
        else if (!ReferenceEquals(summarizedListing, connectedListing))
        {
            try
            {
                checkDetails.Text = OwnerStandardSummary.Read(packageDir);
                // The cache is set only after a successful read, so a failed read is retried on
                // the next call.
                summarizedListing = connectedListing;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or SecurityException)
            {
                checkDetails.Text = "The required checks could not be read from this package. Reconnect your listing with the complete matching GPUVerify package.";
            }
        }
        // Keeps the accessible description equal to the visible text on every path.
        checkDetails.AccessibleDescription = checkDetails.Text;
    }

    internal void OnListingChanged(object? a, EventArgs? e)
    {
        SummarizeChecks();
        // Relayout is needed only when the details are shown and their height may have changed.
        if (checkDetails.Visible) relayoutFieldGuide?.Invoke();
    }

    internal void OnCheckDetailsClicked(object? a, LinkLabelLinkClickedEventArgs? e)
    {
        // Refreshes the summary first, so the text is current when the details become visible.
        SummarizeChecks();
        checkDetails.Visible = !checkDetails.Visible;
        detailsLink.Text = checkDetails.Visible ? "Hide check details" : "What will be checked?";
        relayoutFieldGuide?.Invoke();
    }

    internal void OnAdvancedToggled(object? a, EventArgs? e)
    {
        advanced.Visible = advancedToggle.Checked;
        if (diagnosticAction != null) diagnosticAction.Visible = advancedToggle.Checked;
        // Toggling advanced options always clears consent, so it must be given again for the new
        // configuration.
        consent.Checked = false;
        relayoutFieldGuide?.Invoke();
    }

    internal void OnLocalDiagnosticSetup(object? a, EventArgs? e)
    {
        advancedToggle.Checked = true;
        panel.ScrollControlIntoView(plans);
        plans.Focus();
    }

    internal void ShowConnectionFeedback()
    {
        // Scrolls only when the run tab is shown and the action footer sits inside the scrolling
        // panel.
        if (tabs.SelectedTab == run && actionFooter.Parent == panel)
            panel.ScrollControlIntoView(verificationHelp);
    }

    internal void OnReviewRequirement(object? a, LinkLabelLinkClickedEventArgs? e)
    {
        Control? target;
        // Finds the first blocker in a fixed order. A running task points to cancel. Unavailable
        // actions or a pending connection point to nothing. A device requirement points to the
        // device list if it is visible with nothing selected, else to discover. Then come the
        // unavailable standard plan, the unchecked engineering box and the unchecked consent box.
        if (cancel.Enabled) target = cancel;
        else if (!ActionsAvailable || connecting) target = null;
        else if (DeviceRequirement(DiagnosticPlan) != null)
            target = devices.Visible && devices.SelectedIndex < 0 ? devices : discover;
        else if (DiagnosticPlan == TestPlan.Standard && !standardAvailable) target = plans;
        else if (!engineering.Checked) target = engineering;
        else target = consent.Checked ? null : consent;

        // A null target or one that cannot take focus leaves focus where it is.
        if (target?.CanFocus != true) return;
        // Cancel is focused without scrolling the panel.
        if (target != cancel) panel.ScrollControlIntoView(target);
        target.Focus();
    }

    internal void OnStartHelpTextChanged(object? a, EventArgs? e)
    {
        startHelp.AccessibleDescription = startHelp.Text;
        UpdateReviewRequirement();
    }

    internal void OnStartEnabledChanged(object? a, EventArgs? e) => UpdateReviewRequirement();

    internal void OnCancelEnabledChanged(object? a, EventArgs? e) => UpdateReviewRequirement();

    internal void UpdateReviewRequirement()
    {
        // Shown only when Start is disabled and cancel is enabled or actions are available without
        // a pending connection, matching the first two checks in OnReviewRequirement.
        reviewRequirement.Visible = !start.Enabled && (cancel.Enabled || ActionsAvailable && !connecting);
        // The link's visibility changes section heights, so sections are laid out again.
        LayoutSections();
    }

    internal void OnOfflineBlockerTextChanged(object? a, EventArgs? e)
    {
        // Mirrors the visible text for screen readers, then relayouts, since new text can change
        // the label's height.
        offlineBlocker.AccessibleDescription = offlineBlocker.Text;
        LayoutSections();
    }
}
