/*
 * Sizes and positions the main window's controls by hand as the window, fonts, text and modes
 * change. LayoutSections picks a wide layout (step rail plus content) or a compact one from the
 * shell width, derives one section width, sizes and stacks the section children and the action
 * footer, and moves the footer between the scrolling panel and the bottom of the run area.
 * LayoutReport stacks the results page the same way, and LayoutEmptyGuide and LayoutListing cap
 * text widths on other pages. The many event handlers just rerun these passes. The
 * resizingSections and resizingReport flags stop the size changes made inside a pass from starting
 * a nested pass.
 */
using System.Drawing;

namespace GpuWindows;

internal sealed partial class MainWindow : Form
{
    internal void LayoutSections()
    {
        // Setting sizes here raises Resize and Layout events whose handlers call back into this
        // method; the flag turns those nested calls into no-ops.
        if (resizingSections)
        {
            return;
        }

        // The flag is set before the try so the finally always clears it, even if measuring
        // throws.
        resizingSections = true;
        try
        {
            // A bold copy of the form font is used to measure rail text; the using disposes it
            // when the pass ends.
            using var railFont = new Font(Font, FontStyle.Bold);
            // Needs at least one stage word, because Max on an empty sequence throws.
            var longestStageWord = SellerWorkflow.CurrentPackage.Stages
                .SelectMany(stage => stage.Title.Split(' '))
                .Max(word => TextRenderer.MeasureText(word, railFont, Size.Empty, TextFormatFlags.NoPadding).Width);
            // The rail is at least 174 px wide, otherwise the longest word plus 44, rail padding,
            // scrollbar and 4. For example, a 150 px word with 16 px padding and a 17 px scrollbar
            // gives 150+44+16+17+4 = 231.
            var fixedRail = Math.Max(174, longestStageWord + 44 + rail.Padding.Horizontal + SystemInformation.VerticalScrollBarWidth + 4);
            // Multiplying before dividing keeps integer DPI scaling exact: at 144 DPI the content
            // minimum is 600*144/96 = 900 px, unless 27 font heights is larger.
            var compactShellWidth = fixedRail + Math.Max(600 * DeviceDpi / 96, Font.Height * 27);
            var wideLayout = shell.ClientSize.Width >= compactShellWidth;
            // Layout is suspended so the column width and both visibility changes land in one
            // layout pass.
            shell.SuspendLayout();
            try
            {
                // In compact mode the rail column collapses to 0 and compactStage stands in for
                // the rail.
                shell.ColumnStyles[0].Width = wideLayout ? fixedRail : 0;
                rail.Visible = wideLayout;
                compactStage.Visible = !wideLayout;
            }
            finally
            {
                shell.ResumeLayout(true);
            }

            // Forces layout now so run.ClientSize reflects the new rail column before it is read
            // below.
            shell.PerformLayout();
            var maximumReadingWidth = 984 * DeviceDpi / 96;
            // Run width minus paddings, scrollbar and 4, kept between 220 and the DPI-scaled 984.
            // For example, an 800 px run with 20 and 16 px paddings and a 17 px scrollbar gives
            // 743.
            var sectionWidth = Math.Clamp(
                run.ClientSize.Width - run.Padding.Horizontal - panel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4,
                220,
                maximumReadingWidth);
            foreach (Control item in sections)
            {
                // Equal minimum and maximum widths pin the section width against auto-sizing; a
                // height of 0 leaves height unbounded.
                item.MinimumSize = new Size(sectionWidth, 0);
                item.MaximumSize = new Size(sectionWidth, 0);
                item.Width = sectionWidth;
                foreach (Control child in item.Controls)
                {
                    if (child is Label or CheckBox)
                    {
                        // Capping the width makes auto-sized text wrap instead of widening the
                        // section.
                        child.MaximumSize = new Size(sectionWidth, 0);
                    }
                    // DisclosureToggle controls are left out of this sizing.
                    if (child is CheckBox checkBox && child is not DisclosureToggle)
                    {
                        // AutoSize is turned off so the measured height set below is kept.
                        checkBox.AutoSize = false;
                        checkBox.Width = sectionWidth;
                        checkBox.CheckAlign = ContentAlignment.TopLeft;
                        checkBox.TextAlign = ContentAlignment.TopLeft;
                        var minimumCheckHeight = checkBox.Font.Height + 6;
                        // Text is measured 24 px narrower than the box to leave room for the check
                        // glyph, never below 80. The height is then the larger of font height + 6
                        // and measured height + 6.
                        var measuredCheckHeight = TextRenderer.MeasureText(
                            checkBox.Text,
                            checkBox.Font,
                            new Size(Math.Max(80, sectionWidth - 24), 0),
                            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                        checkBox.Height = Math.Max(minimumCheckHeight, measuredCheckHeight + 6);
                    }

                    if (child == detectedDevice)
                    {
                        detectedDevice.Width = sectionWidth;
                        // NoPrefix shows an ampersand in the device name literally instead of as a
                        // mnemonic.
                        var height = TextRenderer.MeasureText(detectedDevice.Text, detectedDevice.Font, new Size(sectionWidth, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                        detectedDevice.Height = height + 6;
                    }
                    if (child is ComboBox combo)
                    {
                        combo.Width = sectionWidth;
                        // The drop-down is as wide as the widest item plus 48 and never narrower
                        // than the box. DefaultIfEmpty keeps Max from throwing when there are no
                        // items.
                        combo.DropDownWidth = Math.Max(sectionWidth, combo.Items.Cast<object>().Select(item => TextRenderer.MeasureText(item.ToString(), combo.Font, Size.Empty, TextFormatFlags.NoPadding).Width + 48).DefaultIfEmpty(sectionWidth).Max());
                        combo.MinimumSize = new Size(0, combo.PreferredHeight);
                        combo.Height = combo.PreferredHeight;
                    }
                    else if (child is ProgressBar)
                    {
                        child.Width = sectionWidth;
                    }
                }

                // The advanced section is stacked by hand from its top padding, one child under
                // the next.
                if (item == advanced)
                {
                    var top = advanced.Padding.Top;
                    foreach (Control child in advanced.Controls)
                    {
                        // An empty pairing status takes no space and keeps its old location.
                        if (child == pairingStatus && pairingStatus.Text.Length == 0)
                        {
                            continue;
                        }

                        // Width never drops below 1, even when padding and margins exceed the
                        // section width.
                        var childWidth = Math.Max(1, sectionWidth - advanced.Padding.Horizontal - child.Margin.Horizontal);
                        child.Width = childWidth;
                        if (child is Label advancedLabel)
                        {
                            advancedLabel.AutoSize = false;
                            advancedLabel.Height = MeasuredTextHeight(advancedLabel, childWidth);
                        }
                        else if (child is CheckBox advancedCheck)
                        {
                            var minimumCheckHeight = advancedCheck.Font.Height + 6;
                            var measuredCheckHeight = TextRenderer.MeasureText(
                                advancedCheck.Text,
                                advancedCheck.Font,
                                new Size(Math.Max(80, childWidth - 24), 0),
                                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                            advancedCheck.Height = Math.Max(minimumCheckHeight, measuredCheckHeight + 6);
                        }

                        // Margins are not collapsed: a bottom margin and the next child's top
                        // margin add together.
                        top += child.Margin.Top;
                        child.Location = new Point(advanced.Padding.Left + child.Margin.Left, top);
                        top = child.Bottom + child.Margin.Bottom;
                    }

                    // The section height ends at the last placed child plus bottom padding.
                    advanced.Height = top + advanced.Padding.Bottom;
                }
                else
                {
                    // Other sections rely on their own layout engine once their widths are set.
                    item.PerformLayout();
                }
            }

            listing.MinimumSize = new Size(sectionWidth, 0);
            listing.MaximumSize = new Size(sectionWidth, 0);
            listing.Width = sectionWidth;
            advancedToggle.MaximumSize = new Size(sectionWidth, 0);
            LayoutStepAssembly();
            LayoutConnectionAssembly();

            // Footer labels wrap to the section width, and each height is its measured text plus
            // 6.
            foreach (var child in actionFooter.Controls)
            {
                if (child is Label label)
                {
                    label.AutoSize = false;
                    label.Width = sectionWidth;
                    label.MaximumSize = new Size(sectionWidth, 0);
                    var textHeight = TextRenderer.MeasureText(label.Text, label.Font, new Size(sectionWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
                    label.Height = textHeight + 6;
                }
            }
            advancedToggle.AutoSize = false;
            advancedToggle.Width = sectionWidth;
            advancedToggle.Height = Math.Max(28, advancedToggle.Font.Height + advancedToggle.Padding.Vertical + 4);
            consentSection.AutoSize = false;
            // The consent section height is computed from the consent control's height, margins
            // and padding rather than from auto-sizing.
            consentSection.Height = consent.Height + consent.Margin.Vertical + consentSection.Padding.Vertical;
            diagnosticActions.AutoSize = false;
            start.AutoSize = false;
            start.Height = Math.Max(36, start.Font.Height + start.Padding.Vertical + 12);
            // The start button is its text plus padding plus 48, at least 320, but never wider
            // than the section. With a 300 px section it is 300.
            start.Width = Math.Min(
                sectionWidth,
                Math.Max(320, TextRenderer.MeasureText(start.Text, start.Font, Size.Empty, TextFormatFlags.NoPadding).Width + start.Padding.Horizontal + 48));
            start.SetBounds(0, 0, start.Width, start.Height);
            startHelp.AutoSize = false;
            startHelp.MaximumSize = new Size(sectionWidth, 0);
            // The help text sits 4 px under the start button, and the review line sits 2 px under
            // the help text.
            var helpHeight = TextRenderer.MeasureText(startHelp.Text, startHelp.Font, new Size(sectionWidth, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 4;
            startHelp.SetBounds(0, start.Bottom + 4, sectionWidth, helpHeight);
            reviewRequirement.SetBounds(0, startHelp.Bottom + 2, sectionWidth, reviewRequirement.Font.Height + 6);
            // The diagnostic block ends at the review line only while that line is visible.
            diagnosticActions.Height = (reviewRequirement.Visible ? reviewRequirement.Bottom : startHelp.Bottom) + diagnosticActions.Padding.Bottom;
            primaryVerification.AutoSize = false;
            primaryVerification.Height = Math.Max(48, primaryVerification.Font.Height + primaryVerification.Padding.Vertical + 12);

            // The consent section appears only when a listing is connected,
            // advanced mode is on, or work is in progress.
            var consentVisible = connectedListing is not null || advancedToggle.Checked || busy;
            consentSection.Visible = consentVisible;
            // The primary verification and time commitment controls show only outside advanced
            // mode.
            primaryVerification.Visible = timeCommitment.Visible = !advancedToggle.Checked;
            // The offline blocker shows outside advanced mode, or in advanced mode when there is
            // connection feedback.
            var blockerVisible = !advancedToggle.Checked || connectionFeedback is not null;
            offlineBlocker.Visible = blockerVisible;
            // The footer is stacked by hand. The skip conditions below match the visibility set
            // above, and diagnosticActions is placed only in advanced mode.
            var y = actionFooter.Padding.Top;
            foreach (Control child in actionFooter.Controls)
            {
                if (child == diagnosticActions && !advancedToggle.Checked
                    || child == consentSection && !consentVisible
                    || advancedToggle.Checked && (child == primaryVerification || child == timeCommitment)
                    || child == offlineBlocker && !blockerVisible)
                {
                    continue;
                }

                y += child.Margin.Top;
                // The primary verification button is its text plus 56, at least 240 and at most
                // the section width; every other child takes the full section width.
                child.SetBounds(actionFooter.Padding.Left + child.Margin.Left, y,
                    child == primaryVerification ? Math.Min(sectionWidth, Math.Max(240, TextRenderer.MeasureText(primaryVerification.Text, primaryVerification.Font).Width + 56)) : sectionWidth,
                    child.Height);
                y += child.Height + child.Margin.Bottom;
            }

            actionFooter.Height = y + actionFooter.Padding.Bottom;
            // A docked footer must leave at least 120 DPI-scaled px, or 7 font heights, of run
            // height for the content above it.
            var requiredFooterViewport = Math.Max(120 * DeviceDpi / 96, Font.Height * 7);
            // The footer is stacked into the scrolling panel when docking would leave too little
            // room, and also in the idle state: no listing, not advanced, no feedback and not
            // connecting.
            var stackFooter = run.ClientSize.Height - actionFooter.Height < requiredFooterViewport
                || connectedListing is null && !advancedToggle.Checked && connectionFeedback is null && !connecting;
            if (stackFooter && actionFooter.Parent != panel)
            {
                // Docking is cleared before the move into the panel, and the footer is put last in
                // the panel's controls, after the sections.
                actionFooter.Dock = DockStyle.None;
                panel.Controls.Add(actionFooter);
                panel.Controls.SetChildIndex(actionFooter, panel.Controls.Count - 1);
            }
            else if (!stackFooter && actionFooter.Parent != run)
            {
                // Adding the footer to run takes it out of the panel, and docking pins it to the
                // bottom.
                run.Controls.Add(actionFooter);
                actionFooter.Dock = DockStyle.Bottom;
            }

            // Only the stacked footer needs an explicit width; when docked, its width follows run.
            if (stackFooter)
            {
                actionFooter.Width = sectionWidth;
            }

            // Applies the footer move before the rail sizes are read below.
            run.PerformLayout();
            foreach (var label in stepStatuses)
            {
                label.MaximumSize = new Size(Math.Max(70, rail.ClientSize.Width - 52), 0);
                // Step status labels show only when the rail is taller than 700 px and the font is
                // at most 14 points.
                label.Visible = rail.ClientSize.Height > 700 && Font.Size <= 14;
            }
            foreach (var button in steps)
            {
                button.Width = Math.Max(120, rail.ClientSize.Width - rail.Padding.Horizontal - 2);
                // Step buttons wrap their bold text 44 px narrower than the button and are at
                // least 72 px tall, otherwise the text height plus 24.
                button.Height = Math.Max(72, TextRenderer.MeasureText(button.Text, railFont, new Size(Math.Max(70, button.Width - 44), 0), TextFormatFlags.WordBreak).Height + 24);
            }
        }
        finally
        {
            resizingSections = false;
        }
    }
    internal void OnLiveTextChanged(object? a, EventArgs e)
    {
        // The visible text is copied into the accessible description on every change.
        live.AccessibleDescription = live.Text;
        // A full pass runs only when the current height no longer matches the text measured at the
        // current width.
        if (!resizingSections && live.Width > 0 && live.Height != MeasuredTextHeight(live, live.Width))
        {
            LayoutSections();
        }
    }
    /// <summary>
    /// Every resize and visibility handler reruns the whole pass, and the guard flag absorbs the
    /// events raised by that pass.
    /// </summary>
    internal void OnPanelResized(object? a, EventArgs e) => LayoutSections();
    internal void OnRunResized(object? a, EventArgs e) => LayoutSections();
    internal void OnShellResized(object? a, EventArgs e) => LayoutSections();
    internal void OnActionFooterResized(object? a, EventArgs e) => LayoutSections();
    internal void OnRailResized(object? a, EventArgs e) => LayoutSections();
    internal void OnRunVisibleChanged(object? a, EventArgs e) => LayoutSections();
    internal void OnPanelLayout(object? a, LayoutEventArgs e)
    {
        // Layout events can arrive before the panel has a handle. Sizing is deferred until
        // then, and the Shown handler runs it.
        if (panel.IsHandleCreated)
        {
            LayoutSections();
        }
    }

    internal void UploadHelpRequested(object? a, LinkLabelLinkClickedEventArgs e) => ShowVerificationGuide(uploadHelpTopic);
    internal void ListingInfoRequested(object? a, LinkLabelLinkClickedEventArgs e) => OpenPublications();

    internal bool ShowingResults() => tabs.SelectedTab == results;

    /// <summary>
    /// The cancel button follows the exporting flag whenever the help text changes.
    /// </summary>
    internal void OnActionHelpTextChanged(object? a, EventArgs e) =>
        cancelExport.Visible = exporting;

    internal void LayoutReport()
    {
        if (resizingReport)
        {
            return;
        }

        resizingReport = true;
        try
        {
            var viewportWidth = resultViewport.PageWidth;
            // The column is the viewport page width minus padding, at least 1.
            var columnWidth = Math.Max(1, viewportWidth - reportPanel.Padding.Horizontal);
            reportPanel.Width = viewportWidth;
            privateSharingStatus.Visible = showDetails.Checked;
            var reportActions = new Control[]
            {
                reviewTestDetails, recoveryHelp, ownerSharingStatusButton,
                uploadHelp, cancelSharingButton, shareResultsButton
            };
            // OfType drops any null entries from the fixed action list before LayoutRows sizes the
            // sharing actions.
            LayoutRows(sharingActions, reportActions.OfType<Control>(), columnWidth);
            LayoutRows(exportBar, exportBar.Controls.Cast<Control>(), columnWidth);
            var y = reportPanel.Padding.Top;
            var tabOrder = 0;
            foreach (Control child in reportPanel.Controls)
            {
                // Tab indexes are given in collection order to every child, hidden ones included,
                // so tab order matches stacking order.
                child.TabIndex = tabOrder++;
                if (!child.Visible)
                {
                    continue;
                }

                // The action stacks keep the height LayoutRows gave them. The report
                // gets at least 220 px or half the viewport height, for example 300 px in a
                // 600 px viewport.
                var childHeight = child == sharingActions || child == exportBar
                    ? child.Height
                    : child == report ? Math.Max(220,
                        resultViewport.ClientSize.Height / 2)
                    : ActionRowHeight(child, columnWidth);
                child.SetBounds(reportPanel.Padding.Left, y, columnWidth, childHeight);
                // The gap is 10 px after the result context and 6 px after any other child.
                y += childHeight + (child == resultContext ? 10 : 6);
            }

            reportPanel.Height = y + reportPanel.Padding.Bottom;
            // The viewport's extent is updated only after the panel height is final.
            resultViewport.UpdateExtent();
        }
        finally
        {
            resizingReport = false;
        }
    }

    internal void OnShowDetailsToggled(object? a, EventArgs e)
    {
        // Hidden children are skipped by LayoutReport, so each toggle reruns it to close or open
        // the gap.
        report.Visible = showDetails.Checked;
        LayoutReport();
    }

    internal void OnShowExportsToggled(object? a, EventArgs e)
    {
        exportBar.Visible = showExports.Checked;
        LayoutReport();
    }

    internal void RevealDetails()
    {
        // The results tab is selected first so the details checkbox is on a shown page when it is
        // scrolled to and focused.
        tabs.SelectedTab = results;
        showDetails.Checked = true;
        resultViewport.Reveal(showDetails);
        showDetails.Focus();
    }

    internal void OnReviewTestDetails(object? a, EventArgs e) => RevealDetails();

    internal void OnResultRowFontChanged(object? a, EventArgs e)
    {
        LayoutReport();
    }

    internal void OnResultRowTextChanged(object? a, EventArgs e) => LayoutReport();
    internal void OnSharingActionVisibleChanged(object? a, EventArgs e) => LayoutReport();
    internal void OnSharingActionFontChanged(object? a, EventArgs e) => LayoutReport();
    internal void OnSharingActionTextChanged(object? a, EventArgs e) => LayoutReport();
    internal void OnResultViewportResized(object? a, EventArgs e) => LayoutReport();
    internal void OnResultsVisibleChanged(object? a, EventArgs e) => LayoutReport();
    internal void OnActionHelpRelayout(object? a, EventArgs e) => LayoutReport();

    internal void OnHistoryPanelResized(object? a, EventArgs e)
    {
        // The history state text wraps within the panel's inner width, at least 1.
        historyState.MaximumSize = new Size(Math.Max(1, historyPanel.ClientSize.Width - historyPanel.Padding.Horizontal), 0);
    }

    internal void ShowAdvanced(object? a, EventArgs e)
    {
        // Switches to page 1, turns advanced mode on, clears consent, and then scrolls the
        // advanced section into view.
        SetPage(1);
        advancedToggle.Checked = true;
        consent.Checked = false;
        panel.ScrollControlIntoView(advanced);
    }


    internal void LayoutEmptyGuide()
    {
        // The text width reserves room for a vertical scrollbar and is at least 160.
        var textWidth = Math.Max(160, emptyGuide.ClientSize.Width - emptyGuide.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
        foreach (var label in new[] { emptyHistoryTitle, emptyHistoryGuidance })
        {
            label.Width = textWidth;
            label.Height = TextRenderer.MeasureText(label.Text, label.Font, new Size(textWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 6;
        }
    }

    internal void OnEmptyTitleFontChanged(object? a, EventArgs e) => LayoutEmptyGuide();
    internal void OnEmptyGuideResized(object? a, EventArgs e) => LayoutEmptyGuide();
    internal void OnEmptyTitleTextChanged(object? a, EventArgs e) => LayoutEmptyGuide();
    internal void OnEmptyGuidanceTextChanged(object? a, EventArgs e) => LayoutEmptyGuide();
    internal void OnEmptyGuidanceFontChanged(object? a, EventArgs e) => LayoutEmptyGuide();

    internal void LinkRecognition(object? a, LinkLabelLinkClickedEventArgs e) => OpenPublications();

    internal void ReportRequested(object? a, EventArgs e) => RevealDetails();

    internal void HistoryRequested(object? a, EventArgs e)
    {
        tabs.SelectedTab = results;
        // Focus goes to the share button only while it is visible and enabled, otherwise to the
        // details checkbox.
        Control target = shareResultsButton is { Visible: true, Enabled: true } ? shareResultsButton : showDetails;
        resultViewport.Reveal(target);
        target.Focus();
    }

    internal void OnRecapToggled(object? a, EventArgs e) =>
        finishRecap.Visible = recapToggle.Checked;

    internal void LayoutListing()
    {
        // The inner width reserves a scrollbar plus 12 px and is at least 1. Labels and buttons in
        // the listing status and the recap are capped to it so their text wraps.
        var textWidth = Math.Max(1, listingStatus.ClientSize.Width - listingStatus.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 12);
        finishRecap.MaximumSize = new Size(textWidth, 0);
        foreach (Control control in listingStatus.Controls.Cast<Control>().Concat(finishRecap.Controls.Cast<Control>()))
        {
            if (control is Label or ButtonBase)
            {
                control.MaximumSize = new Size(textWidth, 0);
            }
        }
    }
}
