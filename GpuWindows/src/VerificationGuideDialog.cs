/*
 * Builds a help dialog that shows fixed recovery and troubleshooting sections in a scrolling
 * panel, with a search box that steps through matching sections. The constructor creates a
 * five-row layout: title, search row, status line, scrolling sections and close button. It
 * registers one section per topic in a list, and local functions that share state (matchIndex,
 * highlighted, measuring, initialized) handle search, keys and sizing. Automatic layout is
 * replaced by ApplyMeasuredMinimum, which sets the window size, absolute row heights and every
 * section label's bounds from MeasureText; it runs on Load, on resizes and on status-text changes.
 * On Shown the dialog scrolls to the requested topic and focuses the search box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GpuWindows;

/// <summary>Auditable recovery and troubleshooting instructions without external help links or release-claiming copy.</summary>
internal sealed class VerificationGuideDialog : Form
{
    // Mono's Windows Forms has no Control.DeviceDpi; the screen's DPI stands in for it.
    private new int DeviceDpi => DisplayDpi.Value;
    /// <summary>
    /// The topic picks which section is scrolled into view when the dialog is shown, and whether
    /// the generic or the task-specific status text appears first.
    /// </summary>
    internal VerificationGuideDialog(Font ownerFont, VerificationGuideTopic topic = VerificationGuideTopic.SharingRecovery)
    {
        Text = "Verification guide";
        Font = ownerFont;
        // Automatic scaling is turned off because every padding, margin and size below is scaled
        // by hand through the Dpi helper.
        AutoScaleMode = AutoScaleMode.None;
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // Converts a 96-DPI logical size to device pixels, rounding up. At 144 DPI, Dpi(20) =
        // ceil(20 × 144 / 96) = 30; at 120 DPI, Dpi(7) = ceil(8.75) = 9.
        int Dpi(int logical) => (int)Math.Ceiling(logical * DeviceDpi / 96d);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(20)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int row = 0; row < 5; row++)
        {
            // Row 3 (the sections) takes all remaining height and the others start as AutoSize.
            // ApplyMeasuredMinimum later switches rows 0, 1, 2 and 4 to Absolute heights, leaving
            // row 3 as the only flexible row.
            layout.RowStyles.Add(new RowStyle(row == 3 ? SizeType.Percent : SizeType.AutoSize, row == 3 ? 100 : 0));
        }
        Controls.Add(layout);

        // Plain labels with explicitly full available widths resize and measure one complete DPI-scaled layout.
        // This avoids TableLayoutPanel recursive feedback and long intrinsic labels behind a narrow scroll view.
        Label title = new()
        {
            AutoSize = true,
            Text = "Verification guide",
            Font = new Font(ownerFont, FontStyle.Bold)
        };
        layout.Controls.Add(title, 0, 0);
        TableLayoutPanel searchRow = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0, 8, 0, 4),
            TabIndex = 0
        };
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Label searchLabel = new() { Text = "&Find in guide", AutoSize = true, Anchor = AnchorStyles.Left };
        TextBox search = new() { Dock = DockStyle.Fill, AccessibleName = "Find in guide", TabIndex = 0 };
        Button next = new() { Text = "Find &next", AutoSize = true, AccessibleName = "Find next", TabIndex = 1 };
        searchRow.Controls.Add(searchLabel, 0, 0);
        searchRow.Controls.Add(search, 1, 0);
        searchRow.Controls.Add(next, 2, 0);
        layout.Controls.Add(searchRow, 0, 1);

        // `default` is the enum's zero value, not the constructor's default argument, so which
        // topic gets the generic prompt depends on the enum's declaration.
        string initialStatus = topic == default
            ? "Try GPU driver, consent, or saved attempts."
            : "The guide opens at the section for your current task. Search to find other topics.";
        GuideSearchStatus status = new() { AutoSize = true, Text = initialStatus };
        layout.Controls.Add(status, 0, 2);

        GuideInstructions body = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            AccessibleName = "Verification guide tasks",
            AccessibleDescription = "Use the arrow keys or Page Up and Page Down to read.",
            TabIndex = 1
        };
        layout.Controls.Add(body, 0, 3);
        // Keeps each section's panel and labels so search can read their text and the sizing code
        // can set their bounds. List order is the order of the section calls, which is also the
        // order in which Find next cycles.
        List<(VerificationGuideTopic Topic, Panel Panel, Label Heading, Label Body)> sections = [];

        // The labels are not AutoSize; their real bounds are set only in ApplyMeasuredMinimum.
        // UseMnemonic is false so an ampersand in guide text shows literally rather than marking
        // an access key.
        void section(VerificationGuideTopic sectionTopic, string heading, string text)
        {
            Panel panel = new();
            Label label = new()
            {
                UseMnemonic = false,
                Text = heading,
                Font = new Font(ownerFont, FontStyle.Bold)
            };
            Label content = new() { UseMnemonic = false, Text = text };
            panel.Controls.AddRange([label, content]);
            sections.Add((sectionTopic, panel, label, content));
            body.Controls.Add(panel);
        }

        section(
            VerificationGuideTopic.Setup,
            "1. Connect your listing",
            "Choose your listing in the browser and sign in there if needed. Return to GPUVerify. The listing supplies its required checks. Connecting a listing never starts a GPU test.");
        section(
            VerificationGuideTopic.Run,
            "2. Run verification",
            "Save your work and close other GPU apps. Review the detected GPU, confirm consent, then choose Start verification. If you need to stop, use the cancel action in the toolbar or press Alt+C. The progress bar tracks the current phase. GPU checks, evidence review and cleanup all add to the total time.");
        section(
            VerificationGuideTopic.Results,
            "3. Review and share results",
            "Results remain private on this computer. To upload, review the recipient, included data and retention terms, then separately agree and choose Share results privately. Keep on this computer closes the preview without uploading. Sharing does not purchase or issue a report.");
        section(
            VerificationGuideTopic.Website,
            "4. Check the website outcome",
            "After a received upload, check the private result on AlraTix. Processing, report eligibility, any payment, report issuance and public listing display are separate website steps. A local PASS or upload receipt does not confirm them.");
        section(
            VerificationGuideTopic.SharingRecovery,
            "If an upload is interrupted or unconfirmed",
            "Check the private result on AlraTix before another submission. The website may already have received the evidence. Do not rerun the GPU test. Keep the original files on this computer. There is no automatic retry or promised immediate deletion.");
        section(
            VerificationGuideTopic.Gpu,
            "If your GPU is missing or blocked",
            "If multiple GPUs appear, choose the one you intend to test. If the app finds no GPU or cannot read required telemetry, check your GPU driver and select Scan again. If free GPU memory is too low, close other GPU apps and select Scan again to check the available memory.");
        section(
            VerificationGuideTopic.Package,
            "If the GPUVerify package could not be validated",
            "Ask your AlraTix verification coordinator for the full Windows ZIP and its SHA-256. Compare the checksum and extract the entire ZIP into a private local folder. Open GpuWindows.exe from that folder. If the same message returns, tell the coordinator which package you used.");
        section(
            VerificationGuideTopic.Local,
            "Local diagnostics and saved work",
            "Open Saved attempts to inspect completed or interrupted work. Opening an attempt never runs another test. If a result is unavailable, keep the original files and review any retained details. Save a redacted text report for a readable summary. A private ZIP may include identifiers and logs. Send it only to a recipient you trust. Local diagnostics do not qualify a listing for an issued report.");

        FlowLayoutPanel closeRow = new() { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, TabIndex = 2 };
        Button close = new() { Text = "Close guide", AutoSize = true, DialogResult = DialogResult.Cancel, AccessibleName = "Close verification guide" };
        closeRow.Controls.Add(close);
        layout.Controls.Add(closeRow, 0, 4);
        CancelButton = close;
        ClearGpuTheme.Apply(this, next, close);

        // Position within the current match list. It is shared with the TextChanged handler, which
        // resets it to -1 so the next search starts at the first match.
        int matchIndex = -1;
        Label? highlighted = null;
        void ClearHighlight()
        {
            if (highlighted is null)
            {
                return;
            }
            // Restores the heading's normal colors, using system colors in high-contrast mode so
            // the theme colors do not override the user's scheme.
            highlighted.BackColor = SystemInformation.HighContrast ? SystemColors.Window : ClearGpuTheme.Paper;
            highlighted.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : ClearGpuTheme.Ink;
            highlighted = null;
        }
        search.TextChanged += (_, _) =>
        {
            // Editing the query clears the highlight and restarts numbering, but no search runs
            // until Enter or Find next.
            matchIndex = -1;
            ClearHighlight();
            status.Text = search.Text.Trim().Length == 0
                ? initialStatus
                : "Press Enter or choose Find next to search.";
        };
        void FindNext()
        {
            string query = search.Text.Trim();
            ClearHighlight();
            if (query.Length == 0)
            {
                status.Text = "Enter a word or phrase to find in this guide.";
                search.Focus();
                return;
            }
            // Matches are recomputed on every call, case-insensitively under the current culture,
            // against both heading and body text.
            var matches = sections
                .Where(section => section.Heading.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || section.Body.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .ToArray();
            if (matches.Length == 0)
            {
                matchIndex = -1;
                status.Text = "No matching sections. Try a shorter term such as GPU driver or consent.";
                search.Focus();
                search.SelectAll();
                return;
            }
            // Advances cyclically through the matches. With 3 matches, successive calls give
            // indexes 0, 1, 2, then (2 + 1) % 3 = 0 again. The first call after a reset gives (-1
            // + 1) % n = 0.
            matchIndex = (matchIndex + 1) % matches.Length;
            var match = matches[matchIndex];
            highlighted = match.Heading;
            // High-contrast mode uses the system highlight pair; otherwise a fixed pale background
            // keeps the theme's ink color.
            highlighted.BackColor = SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(232, 240, 235);
            highlighted.ForeColor = SystemInformation.HighContrast ? SystemColors.HighlightText : ClearGpuTheme.Ink;
            status.Text = $"Matching section {matchIndex + 1} of {matches.Length}: {match.Heading.Text}";
            body.ScrollToSection(match.Panel);
        }

        next.Click += (_, _) => FindNext();
        search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                FindNext();
                // Stops Enter from continuing as a key press into the text box once it has
                // triggered a search.
                e.SuppressKeyPress = true;
            }
        };
        // Lets the form see Ctrl+F before the focused child, so the shortcut works from any
        // control in the dialog.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.F)
            {
                search.Focus();
                search.SelectAll();
                e.SuppressKeyPress = true;
            }
        };
        // Adds up the heights of every row except the scrolling sections at a given width. The
        // search-row part uses the tallest of its three controls plus Dpi(12), the same formula
        // used for row 1's absolute height.
        int MeasuredHeight(int width)
        {
            int searchHeight = Math.Max(search.PreferredHeight, Math.Max(next.GetPreferredSize(Size.Empty).Height, searchLabel.PreferredHeight)) + Dpi(12);
            int closeHeight = close.GetPreferredSize(Size.Empty).Height + close.Margin.Vertical;
            return MeasureText(title.Text, title.Font, width) + title.Margin.Vertical + searchHeight + searchRow.Margin.Vertical
                + MeasureText(status.Text, status.Font, width) + status.Margin.Vertical + closeHeight + closeRow.Margin.Vertical;
        }

        // `measuring` blocks re-entry, because setting Size, padding and label bounds raises the
        // size-change events that call back into ApplyMeasuredMinimum. `initialized` keeps those
        // handlers idle until the Load pass has run.
        bool measuring = false, initialized = false;
        void ApplyMeasuredMinimum(bool initial = false)
        {
            // Sizing and screen lookup need a window handle, so calls made before it exists do
            // nothing.
            if (measuring || !IsHandleCreated)
            {
                return;
            }
            measuring = true;
            try
            {
                // Uses the owner's screen when there is one, so sizes are capped by the work area
                // where the dialog is centered.
                Rectangle work = Screen.FromControl(Owner ?? this).WorkingArea;
                int margin = Dpi(20);
                layout.Padding = new Padding(margin);
                next.Padding = close.Padding = new Padding(Dpi(14), Dpi(7), Dpi(14), Dpi(7));
                searchRow.Margin = new Padding(0, Dpi(8), 0, Dpi(4));

                // Window borders and title bar size, found by converting an empty client area to a
                // window size.
                Size chrome = SizeFromClientSize(Size.Empty);
                int minimumWidth = Math.Min(work.Width, Dpi(540));
                // For example, at 96 DPI on a wide screen, minimumWidth is 540 and the content
                // width is 540 minus the border width minus 40 for the two margins. It is floored
                // at 1 so text measurement never gets a zero or negative width.
                int contentWidth = Math.Max(1, minimumWidth - chrome.Width - margin * 2);
                int lineHeight = TextRenderer.MeasureText("Ag", Font).Height;
                // Enough height for measured heading, paragraph and summary text plus controls
                // without reopening a scroll bar or depending on the initial size chosen for the line.
                int minimumHeight = Math.Min(work.Height, chrome.Height + margin * 2
                    + MeasuredHeight(contentWidth) + lineHeight * 8);
                MinimumSize = new Size(minimumWidth, minimumHeight);
                if (initial)
                {
                    // The first open sets a comfortable size. Later measurement or DPI correction keeps
                    // the current size and only prevents clipping or moving a resized guide.
                    Size = new Size(Math.Min(work.Width, Dpi(760)), Math.Min(work.Height, Math.Max(Dpi(660), minimumHeight)));
                }
                else
                {
                    // Keeps whatever size the user chose but shrinks it to fit the work area, for
                    // example after a move to a smaller or differently scaled screen.
                    Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
                }

                // Wrap width for the title and status, with Dpi(6) of slack so measured text is
                // not clipped by rounding.
                int wrapWidth = Math.Max(1, ClientSize.Width - margin * 2 - Dpi(6));
                title.MaximumSize = status.MaximumSize = new Size(wrapWidth, 0);
                // Absolute heights from measured text stop the table from re-running AutoSize
                // measurement on wrapped labels, so row 3 gets exactly the space left over.
                layout.RowStyles[0].SizeType = SizeType.Absolute;
                layout.RowStyles[0].Height = MeasureText(title.Text, title.Font, wrapWidth) + title.Margin.Vertical;
                layout.RowStyles[1].SizeType = SizeType.Absolute;
                layout.RowStyles[1].Height = Math.Max(search.PreferredHeight, Math.Max(next.GetPreferredSize(Size.Empty).Height, searchLabel.PreferredHeight))
                    + Dpi(12) + searchRow.Margin.Vertical;
                layout.RowStyles[2].SizeType = SizeType.Absolute;
                layout.RowStyles[2].Height = MeasureText(status.Text, status.Font, wrapWidth) + status.Margin.Vertical;
                layout.RowStyles[4].SizeType = SizeType.Absolute;
                layout.RowStyles[4].Height = close.GetPreferredSize(Size.Empty).Height + close.Margin.Vertical + closeRow.Margin.Vertical;
                // Layout must be applied now so that body.ClientSize below reflects the new row
                // heights and padding.
                layout.PerformLayout();

                // The scroll-bar width is always subtracted, so section widths do not change, and
                // trigger another pass, when the scroll bar appears or disappears.
                int contentViewWidth = Math.Max(1, body.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - Dpi(8));
                foreach (var section in sections)
                {
                    section.Panel.Margin = new Padding(0, Dpi(8), 0, Dpi(14));
                    int headingHeight = MeasureText(section.Heading.Text, section.Heading.Font, contentViewWidth);
                    int bodyHeight = MeasureText(section.Body.Text, section.Body.Font, contentViewWidth);
                    section.Heading.SetBounds(0, 0, contentViewWidth, headingHeight);
                    // The body label starts Dpi(4) below the heading and gets Dpi(4) of extra
                    // height. The panel's height ends at the body label's bottom edge.
                    section.Body.SetBounds(0, headingHeight + Dpi(4), contentViewWidth, bodyHeight + Dpi(4));
                    section.Panel.Size = new Size(contentViewWidth, section.Body.Bottom);
                }

                // Moves a visible dialog back inside the work area. Math.Max keeps each Clamp's
                // upper bound at least its lower bound when the window is larger than the work
                // area, pinning it to the top-left.
                if (Visible)
                {
                    Location = new Point(
                        Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - Width)),
                        Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - Height)));
                }
            }
            finally
            {
                measuring = false;
            }
        }
        // The initial pass picks a comfortable starting size. Only then is `initialized` set, so
        // resize and status-text events begin re-measuring.
        Load += (_, _) => { ApplyMeasuredMinimum(initial: true); initialized = true; };
        body.ClientSizeChanged += (_, _) => { if (initialized) { ApplyMeasuredMinimum(); } };
        ClientSizeChanged += (_, _) => { if (initialized) { ApplyMeasuredMinimum(); } };
        status.TextChanged += (_, _) => { if (initialized) { ApplyMeasuredMinimum(); } };
        Shown += (_, _) =>
        {
            // Measures again once the dialog is visible, so the location clamp applies, before
            // scrolling to the requested section.
            ApplyMeasuredMinimum();
            // Single throws unless exactly one section was added for the requested topic. Each
            // topic passed in needs exactly one section call.
            body.ScrollToSection(sections.Single(section => section.Topic == topic).Panel);
            search.Focus();
        };
    }

    /// <summary>FlowLayoutPanel adds focus and arrow/page/home/end behavior for keyboard readers and keyboard users.</summary>
    private sealed class GuideInstructions : FlowLayoutPanel
    {
        internal GuideInstructions()
        {
            // Makes the panel focusable and reachable with Tab, so keyboard users can land on it
            // and scroll with the keys handled below.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        /// <summary>
        /// AutoScrollPosition reads back as negative offsets while it is set with positive ones.
        /// Subtracting it turns the section's on-screen Top into its position in the content.
        /// Scrolled 200 down, a section drawn at Top 50 lies at 50 − (−200) = 250, and setting 250
        /// brings it to the top.
        /// </summary>
        internal void ScrollToSection(Control section) => AutoScrollPosition = new Point(0, section.Top - AutoScrollPosition.Y);

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            int current = -AutoScrollPosition.Y;
            int line = Font.Height;
            // A page keeps one line of overlap: with a 400-pixel client height and 16-pixel lines,
            // PageDown moves by 384. It never moves less than one line.
            int page = Math.Max(line, ClientSize.Height - line);
            // Largest scroll offset; it is 0 when all content fits, so every key then clamps to
            // the top.
            int maximum = Math.Max(0, DisplayRectangle.Height - ClientSize.Height);
            int? offset = keyData switch
            {
                Keys.Up => current - line,
                Keys.Down => current + line,
                Keys.PageUp => current - page,
                Keys.PageDown => current + page,
                Keys.Home => 0,
                Keys.End => maximum,
                _ => null
            };
            if (offset is null)
            {
                // Keys other than these six, including Tab, get the normal command-key processing.
                return base.ProcessCmdKey(ref msg, keyData);
            }
            // The target offset is clamped, so Up at the top or Down at the bottom stays put, and
            // the key is reported as handled.
            AutoScrollPosition = new Point(0, Math.Clamp(offset.Value, 0, maximum));
            return true;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Repaints so OnPaint draws or removes the focus rectangle when focus arrives or
            // leaves.
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The focus rectangle is drawn only when the panel has focus and Windows is currently
            // showing focus cues, which is normally after keyboard use.
            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
            }
        }
    }

    /// <summary>Exposes changed status text as its accessible name and notifies a screen reader.</summary>
    private sealed class GuideSearchStatus : Label
    {
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Mirrors the text into the accessible name. Clients are notified only once a handle
            // exists, so text set during construction raises no event.
            AccessibleName = Text;
            if (IsHandleCreated)
            {
                AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            }
        }
    }

    /// <summary>
    /// Returns the wrapped height of text at a given width. A proposed height of 0 leaves the
    /// height unbounded, and the width is floored at 1. NoPrefix measures an ampersand literally,
    /// matching labels that turn mnemonics off.
    /// </summary>
    internal static int MeasureText(string text, Font font, int width)
    {
        Size proposed = new(Math.Max(1, width), 0);
        const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
        return TextRenderer.MeasureText(text, font, proposed, flags).Height;
    }
}
