/*
 * Builds a modal help window for one interrupted sharing attempt from a recovery summary. It shows
 * a heading, the upload state and two numbered steps, with an optional preview of the copied text
 * and optional privacy details above a fixed footer of copy, preview and close commands. Layout is
 * manual: LayoutContent places the footer at the bottom of the client area, fits the scrolling
 * viewport above it, then flows the content controls top to bottom using measured text heights. It
 * runs again on Load, on resize after Load, on Shown, on each toggle and on each status message,
 * guarded against re-entry by a shared flag. The two fonts it creates are disposed when the form
 * closes.
 */
namespace GpuWindows;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;

/// <summary>Accessible recovery help for one interrupted sharing attempt.</summary>
internal sealed class SharingRecoveryDialog : Form
{
    // Mono's Windows Forms has no Control.DeviceDpi; the screen's DPI stands in for it.
    private new int DeviceDpi => DisplayDpi.Value;
    /// <summary>
    /// The synthetic flag only changes the title and appends a notice to the details text;
    /// everything else comes from the recovery summary.
    /// </summary>
    internal SharingRecoveryDialog(UserRecovery recovery, Font ownerFont, bool synthetic)
    {
        // summary.Text is both what the preview shows and what Copy puts on the clipboard, so the
        // preview matches the copied text exactly.
        var summary = SharingRecoverySummary.FromRecovery(recovery);
        // Keeping the owner's font and disabling automatic scaling avoids a
        // different scaling baseline, which can overlap text at some DPIs.
        Text = synthetic
            ? "Sharing help — SYNTHETIC DEVELOPMENT FIXTURE"
            : "Get help with this attempt";
        Font = ownerFont;
        AutoScaleMode = AutoScaleMode.None;
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // The recovery form uses a larger heading and a smaller compact font
        // than the owner font, which remains the application base.
        var headingFont = new Font(
            ownerFont.FontFamily,
            ownerFont.Size * 1.20f,
            FontStyle.Bold);
        // With an 11 pt owner font this gives 9 pt compact text and a 13.2 pt bold heading.
        var compactFont = new Font(
            ownerFont.FontFamily,
            ownerFont.Size * 9f / 11f,
            FontStyle.Regular);

        // A scrolling content band and a separate footer keep the
        // instructions apart from the commands at all DPI-scaled sizes and
        // long localizations.
        var viewport = new Panel
        {
            AutoScroll = true,
            TabIndex = 0,
            AccessibleName = "Sharing recovery content",
        };
        // content does not scroll itself; the viewport scrolls it, and LayoutContent sets its
        // height to the end of the flow and matches AutoScrollMinSize to it.
        var content = new Panel { TabIndex = 0, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Margin = Padding.Empty };
        viewport.Controls.Add(content);
        // The footer sits outside the viewport, so the commands stay visible however far the
        // content is scrolled.
        var footer = new Panel { TabIndex = 1, AccessibleName = "Safe summary actions" };
        Controls.Add(viewport);
        Controls.Add(footer);
        var heading = new Label
        {
            Text = summary.Heading,
            Font = headingFont,
            UseMnemonic = false,
            AccessibleName = "Sharing recovery problem",
            AccessibleDescription = summary.Heading,
            TabIndex = 0,
        };
        var uploadState = new Label
        {
            Text = summary.UploadState,
            Font = compactFont,
            UseMnemonic = false,
            AccessibleName = "Sharing recovery upload state",
            AccessibleDescription = summary.UploadState,
            TabIndex = 1,
        };
        // English "Review" is an instruction, not the localized dialog's
        // Review button name. Keep the visible instruction natural while the
        // action button retains its exact localized title.
        var firstInstruction = summary.FirstStep == "Review the saved attempt details."
            ? "Close this help, then choose Review saved attempt details."
            : summary.FirstStep;
        // steps is kept separately so ShowStatus can put a status message in front of it while
        // both steps remain.
        var steps =
            "1. " + firstInstruction + "\r\n\r\n" +
            "2. " + summary.SecondStep;
        // A read-only text box rather than a label lets the instructions take keyboard focus and a
        // caret, which ShowStatus and Shown rely on.
        var instructions = ReadOnlyText("Sharing recovery next steps", 2);
        instructions.Text = steps;
        var previewLabel = new Label
        {
            Text = "Exactly what Copy includes",
            Font = compactFont,
            UseMnemonic = false,
            Visible = false,
            TabIndex = 3,
        };
        var preview = ReadOnlyText("Safe summary preview", 4);
        preview.Text = summary.Text;
        preview.Visible = false;
        var support = new Button
        {
            Text = "&Email support",
            AccessibleName = "Email support",
            AccessibleDescription = "Opens your email app addressed to support@gpuhelp.example. No message, summary or evidence is sent automatically.",
            TabIndex = 5,
        };
        var guide = new Button { Text = "Read verification &guide", AccessibleName = "Read verification guide", TabIndex = 6 };
        var detailsToggle = new Button
        {
            Text = "&More recovery details",
            AccessibleName = "More recovery details",
            AccessibleDescription = "Show or hide local-file, privacy and support guidance.",
            TabIndex = 7,
        };
        var details = ReadOnlyText("Recovery privacy and support details", 8);
        details.Font = compactFont;
        details.Visible = false;
        // The package paragraph appears only for the Package category when no website review is
        // required; the synthetic notice appears only for fixtures.
        details.Text = "Keep the original evidence on this computer. Reconnecting a listing does not authorize sending this earlier attempt.\r\n\r\nContact support@gpuhelp.example if you need help. Review any additional information before sharing it; diagnostic bundles may contain identifiers. The safe summary contains none of those identifiers." +
            (summary.Category == PrivateSharingFailure.Package && !summary.RequiresWebsiteReview ? "\r\n\r\nAsk support for the complete matching reviewed GPUVerify app package if you need to restore it." : "") +
            (synthetic ? "\r\n\r\nSYNTHETIC example. No real attempt, upload or support message." : "");
        // The order added here sets no positions; LayoutContent assigns every bound.
        content.Controls.AddRange(new Control[] { heading, uploadState, instructions, previewLabel, preview, support, guide, detailsToggle, details });

        var copyScope = new Label
        {
            Text = "Copies app version, error type and sharing state only.",
            Font = compactFont,
            UseMnemonic = false,
            AccessibleName = "Safe summary copy contents",
            AccessibleDescription = "Copies app version, error type and sharing state only.",
            TabIndex = 0,
        };
        var copy = new Button { Text = "&Copy safe summary", AccessibleName = "Copy safe summary", TabIndex = 1 };
        var showPreview = new Button
        {
            Text = "&Preview safe summary",
            AccessibleName = "Preview safe summary",
            AccessibleDescription = "Show the exact summary locally without copying or sending it.",
            TabIndex = 2,
        };
        // DialogResult plus CancelButton make both this button and Escape close the dialog with
        // Cancel.
        var close = new Button { Text = "Cl&ose help", AccessibleName = "Close help", DialogResult = DialogResult.Cancel, TabIndex = 3 };
        footer.Controls.AddRange(new Control[] { copyScope, copy, showPreview, close });
        CancelButton = close;
        ClearGpuTheme.Apply(this, copy, close);
        // The muted colours are applied only outside high-contrast mode, so system high-contrast
        // colours are left as they are.
        if (!SystemInformation.HighContrast)
        {
            instructions.BackColor = content.BackColor;
            uploadState.ForeColor = ClearGpuTheme.Muted;
        }
        var measuring = false;
        bool initialized = false;
        // Converts 96-DPI logical pixels to device pixels, rounding up: at 120 DPI, Scale(10) =
        // ceil(12.5) = 13; at 144 DPI it is 15.
        int Scale(int logical) => (int)Math.Ceiling(logical * DeviceDpi / 96.0);

        // Flows buttons left to right and returns the bottom of the last row. Each button is
        // clamped to the available width and its height is measured at that width, so long names
        // wrap inside the button. Example with width 400, gap 10 and preferred widths 180, 150,
        // 120: the second starts at 190 and ends at 340, the third would end at 470, so it starts
        // a new row at top + tallest height + 10.
        int LayoutActions(IEnumerable<Button> buttons, int width, int top, bool apply)
        {
            // Actions wrap when the width or localized names do not fit.
            int x = 0, y = top, rowHeight = 0, gap = Scale(10);
            foreach (var button in buttons)
            {
                int preferredWidth = button.GetPreferredSize(Size.Empty).Width;
                int actionWidth = Math.Min(width, preferredWidth);
                int actionHeight = button.GetPreferredSize(new Size(actionWidth, 0)).Height;
                // The x > 0 test keeps the first button of a row on that row even when it alone
                // fills the width.
                if (x > 0 && x + actionWidth > width) { y += rowHeight + gap; x = 0; rowHeight = 0; }
                if (apply) button.SetBounds(x, y, actionWidth, actionHeight);
                x += actionWidth + gap;
                rowHeight = Math.Max(rowHeight, actionHeight);
            }
            return y + rowHeight;
        }

        // Measures the text 8 logical pixels narrower than the box, then adds one font line and 4
        // logical pixels as the blank allowance.
        int TextBodyHeight(TextBox text, ref int y, int bodyWidth)
        {
            // Text boxes do not always expose precise per-line geometry across
            // DPIs, so a conservative blank allowance is added.
            return MeasureLabelHeight(text, Math.Max(1, bodyWidth - Scale(8))) + text.Font.Height + Scale(4);
        }

        // Places a control across the full body width at the running y, then advances y by its
        // height plus the given spacing or, by default, the gap.
        static void Lay(Control control, int height, ref int y, ref int bodyWidth, ref int gap, int? after = null)
        {
            control.SetBounds(0, y, bodyWidth, height);
            y += height + (after ?? gap);
        }

        void LayoutContent(bool initial = false)
        {
            // No handle means the constructor is still running; measuring stops the
            // ClientSizeChanged events raised by the Size and SetBounds calls below from starting
            // a nested layout.
            if (measuring || !IsHandleCreated) return;
            measuring = true;
            // Windows may move Y while a DPI/resize change proposes bounds.
            // Capture it first, then relayout from a deterministic top and
            // restore the user's precise diagnostic/content position.
            var previousScroll = Math.Max(0, -viewport.AutoScrollPosition.Y);
            viewport.SuspendLayout();
            content.SuspendLayout();
            try
            {
            // Sizes are limited to the working area of the owner's screen, or this form's screen
            // when there is no owner.
            var owner = Screen.FromControl(Owner ?? this).WorkingArea;
            var margin = Scale(20);
            var gap = Scale(12);
            // At 144 DPI the first size is 1140 x 960 when the working area allows it; later
            // passes only shrink the window to fit the area, never enlarge it.
            MinimumSize = new Size(Math.Min(owner.Width, Scale(540)), Math.Min(owner.Height, Scale(540)));
            if (initial) Size = new Size(Math.Min(owner.Width, Scale(760)), Math.Min(owner.Height, Scale(640)));
            else Size = new Size(Math.Min(Width, owner.Width), Math.Min(Height, owner.Height));
            var viewportWidth = Math.Max(1, ClientSize.Width - margin * 2);
            // Inside the footer the scope text sits at the top and the buttons start one gap below
            // it, so actionHeight is the footer's full height.
            int scopeHeight = MeasureLabelHeight(copyScope, viewportWidth) + Scale(4);
            copyScope.SetBounds(0, 0, viewportWidth, scopeHeight);
            int actionHeight = LayoutActions(new[] { copy, showPreview, close }, viewportWidth, scopeHeight + gap, true);
            // The footer is anchored above the bottom margin but never placed above the top margin
            // on a very short window.
            footer.SetBounds(margin, Math.Max(margin, ClientSize.Height - margin - actionHeight), viewportWidth, actionHeight);

            // Scrolling to the top before resizing gives every control a position relative to a
            // fixed origin; the saved offset is restored in the finally block.
            viewport.AutoScrollPosition = Point.Empty;
            viewport.AutoScrollMinSize = Size.Empty;
            viewport.SetBounds(margin, margin, viewportWidth, Math.Max(1, footer.Top - gap - margin));
            // The scroll bar width is always reserved, so text wrapping does not change when the
            // vertical scroll bar appears or disappears.
            var bodyWidth = Math.Max(1, viewportWidth - SystemInformation.VerticalScrollBarWidth);
            // Position and size the content with one shared flow so rounding
            // cannot produce overlapping rectangles at non-100% DPI.
            int y = 0;
            // The heading is followed by 4 logical pixels instead of the normal gap, keeping the
            // upload state close under it.
            Lay(heading, MeasureLabelHeight(heading, bodyWidth), ref y, ref bodyWidth, ref gap, Scale(4));
            Lay(uploadState, MeasureLabelHeight(uploadState, bodyWidth), ref y, ref bodyWidth, ref gap);
            var lineHeight = TextRenderer.MeasureText(
                "Ag",
                instructions.Font).Height;
            // At least six lines are reserved for the instructions.
            Lay(instructions, Math.Max(TextBodyHeight(instructions, ref y, bodyWidth), lineHeight * 6 + Scale(4)), ref y, ref bodyWidth, ref gap);
            if (preview.Visible)
            {
                Lay(previewLabel, MeasureLabelHeight(previewLabel, bodyWidth), ref y, ref bodyWidth, ref gap);
                // The preview takes at least four lines and at most twelve plus 4 logical pixels;
                // longer summaries get their own vertical scroll bar instead of growing.
                var desired = Math.Max(TextBodyHeight(preview, ref y, bodyWidth), lineHeight * 4);
                var maximum = lineHeight * 12 + Scale(4);
                preview.ScrollBars = desired > maximum ? ScrollBars.Vertical : ScrollBars.None;
                Lay(preview, Math.Min(desired, maximum), ref y, ref bodyWidth, ref gap);
            }
            y = LayoutActions(new[] { support, guide }, bodyWidth, y, true) + gap;
            y = LayoutActions(new[] { detailsToggle }, bodyWidth, y, true) + gap;
            if (details.Visible) Lay(details, TextBodyHeight(details, ref y, bodyWidth), ref y, ref bodyWidth, ref gap);
            // Subtracting the gap removes the spacing added after the last control, so the scroll
            // range ends at real content.
            content.SetBounds(0, 0, bodyWidth, Math.Max(1, y - gap));
            viewport.AutoScrollMinSize = new Size(0, content.Height);
            // Keeps the visible window inside the working area; the Math.Max bounds keep the clamp
            // valid when the window is larger than the area, pinning it to the left or top edge.
            if (Visible) Location = new Point(
                Math.Clamp(
                    Left,
                    owner.Left,
                    Math.Max(owner.Left, owner.Right - Width)),
                Math.Clamp(
                    Top,
                    owner.Top,
                    Math.Max(owner.Top, owner.Bottom - Height)));
            }
            finally
            {
                content.ResumeLayout(performLayout: false);
                // The viewport performs its layout before the saved scroll offset is restored, so
                // that layout cannot override the restored position.
                viewport.ResumeLayout(performLayout: true);
                viewport.AutoScrollPosition = new Point(0, previousScroll);
                // Clearing the flag in finally keeps a failed pass from blocking every later
                // layout.
                measuring = false;
            }
        }
        // Rebuilds the instructions from steps, so a new status replaces the previous one instead
        // of piling up, then relays out and moves focus and caret to the start so the message is
        // read first.
        void ShowStatus(string message)
        {
            instructions.Text = message + "\r\n\r\n" + steps;
            instructions.AccessibleDescription = message;
            LayoutContent();
            viewport.ScrollControlIntoView(instructions);
            instructions.Select(0, 0);
            instructions.ScrollToCaret();
            instructions.Focus();
        }

        void ShowHelpTopic(VerificationGuideTopic topic)
        {
            // The guide is shown modally and disposed once it closes.
            using var guide = new VerificationGuideDialog(ownerFont, topic);
            guide.ShowDialog(this);
        }

        // Toggles the preview and its label together, swaps the button text and sets an accessible
        // name without the mnemonic ampersand, then focuses the preview when shown or the button
        // when hidden.
        showPreview.Click += (_, _) =>
        {
            preview.Visible = !preview.Visible;
            previewLabel.Visible = preview.Visible;
            showPreview.Text = preview.Visible ? "Hide &preview" : "&Preview safe summary";
            showPreview.AccessibleName = showPreview.Text.Replace("&", "");
            LayoutContent();
            var focus = preview.Visible ? (Control)preview : showPreview;
            if (preview.Visible) viewport.ScrollControlIntoView(preview);
            focus.Focus();
        };
        detailsToggle.Click += (_, _) =>
        {
            // Focus moves to the details when they appear and back to the toggle when they are
            // hidden; either target is scrolled into view.
            details.Visible = !details.Visible;
            detailsToggle.Text = details.Visible ? "Hide recovery &details" : "&More recovery details";
            detailsToggle.AccessibleName = detailsToggle.Text.Replace("&", "");
            LayoutContent();
            var focus = details.Visible ? (Control)details : detailsToggle;
            viewport.ScrollControlIntoView(focus);
            focus.Focus();
        };
        copy.Click += (_, _) =>
        {
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened,
                // for example while another process holds it; both outcomes are reported in the
                // instructions.
                Clipboard.SetText(summary.Text);
                ShowStatus("Safe summary copied. Nothing was sent; paste it only where you choose.");
            }
            catch (ExternalException)
            {
                ShowStatus("The clipboard is busy. Close other clipboard tools, then choose Copy safe summary again.");
            }
        };
        support.Click += (_, _) =>
        {
            try
            {
                // Only Win32Exception and InvalidOperationException are reported as a status
                // message; any other exception propagates.
                Process.Start(ShellOpen.For("mailto:support@gpuhelp.example"));
                ShowStatus("Your email app was requested. Review your message before sending; no summary or evidence was attached.");
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                ShowStatus("Your email app could not open. Contact support@gpuhelp.example and review anything you choose to share.");
            }
        };
        guide.Click += (_, _) => ShowHelpTopic(VerificationGuideTopic.SharingRecovery);
        // KeyPreview lets the form see F1 whichever child has focus; Handled and SuppressKeyPress
        // keep the key from the focused control.
        KeyPreview = true;
        KeyDown += (_, args) =>
        {
            if (args.KeyCode != Keys.F1) return;
            args.Handled = args.SuppressKeyPress = true;
            ShowHelpTopic(VerificationGuideTopic.SharingRecovery);
        };
        // The first pass applies the initial size; initialized is set afterwards, so resize-driven
        // layout only starts once that size exists.
        Load += (_, _) => { LayoutContent(initial: true); initialized = true; };
        ClientSizeChanged += (_, _) => { if (initialized) LayoutContent(); };
        // Start keyboard focus at the top of the instructions.
        Shown += (_, _) =>
        {
            // Lays out again once the form is on screen, then puts the caret at the start of the
            // instructions.
            LayoutContent();
            instructions.Select(0, 0);
            instructions.ScrollToCaret();
            instructions.Focus();
        };
        // Only the two fonts created here are disposed; ownerFont belongs to the caller.
        FormClosed += (_, _) => { headingFont.Dispose(); compactFont.Dispose(); };
    }

    /// <summary>
    /// A multiline, read-only, borderless, word-wrapping box with no scroll bars; its height always
    /// comes from LayoutContent.
    /// </summary>
    private static TextBox ReadOnlyText(string name, int index) => new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.None,
        WordWrap = true,
        BorderStyle = BorderStyle.None,
        TabIndex = index,
        AccessibleName = name,
    };

    internal static int MeasureLabelHeight(Control control, int width)
    {
        // Button ampersands mark mnemonics and are not drawn, so they are stripped before
        // measuring; labels here set UseMnemonic to false, so their text is measured as it stands.
        var text = control is ButtonBase ? control.Text.Replace("&", "") : control.Text;
        // Returns the height of the text word-wrapped to the given width, at least 1, without
        // padding.
        return TextRenderer.MeasureText(
            text,
            control.Font,
            new Size(Math.Max(1, width), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
    }
}
