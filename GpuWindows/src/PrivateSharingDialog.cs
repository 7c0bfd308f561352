/*
 * Builds a dialog that shows what a private share of test results would upload, and lets the user
 * keep results on this computer or confirm sharing. The constructor lays out a one-column,
 * nine-row table in which row 4, the terms text box, takes all leftover height and every other row
 * sizes to its content. The share button closes the form with OK, but it is enabled only after the
 * agreement box is ticked and the preview has both a disclosure version and a retention text. A
 * local MeasureAndPosition routine runs on Shown and on every resize of the table; it uses the
 * static MeasureText helper to recompute label heights, the minimum form size and the on-screen
 * position.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace GpuWindows;
internal sealed class PrivateSharingDialog : Form
{
    internal PrivateSharingDialog(PrivateSharingPreview preview, Font ownerFont)
    {
        Text = "Share results privately";
        AppIcon.Apply(this);
        Font = ownerFont;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(750, 720);
        MinimumSize = new Size(540, 540);
        // Minimize and maximize are hidden and the form stays off the taskbar, so the user can
        // only close it through the two action buttons or the window's close box.
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 4 is the one Percent row at 100%, so the details text box absorbs any spare or
        // missing height; the eight AutoSize rows are sized from the explicit heights that
        // MeasureAndPosition sets.
        for (var row = 0; row < 9; row++) layout.RowStyles.Add(new RowStyle(row == 4 ? SizeType.Percent : SizeType.AutoSize, row == 4 ? 100 : 0));
        Controls.Add(layout);

        // The title font is 1.3 times the owner font and bold; it is a new instance, so the
        // Disposed handler below releases it.
        var title = new Label { AutoSize = true, Text = "Review before sharing", Font = new Font(ownerFont.FontFamily, ownerFont.Size * 1.3F, FontStyle.Bold) };
        layout.Controls.Add(title, 0, 0);
        // Mnemonics are off so an ampersand in the listing title is shown as written rather than
        // turned into an access-key underline.
        var recipient = new Label
        {
            AutoSize = false,
            UseMnemonic = false,
            Text = "Listing: " + preview.ListingTitle,
            AccessibleName = "Private sharing listing",
            AccessibleDescription = "Listing: " + preview.ListingTitle + ". Destination: " + preview.Destination
        };
        layout.Controls.Add(recipient, 0, 1);
        // The full origin is exposed first so honest long IDNA hosts retain
        // the public suffix/registrable domain. The visible control gets the
        // deterministic, character-safe version when it is displayed.
        var destination = new Label { AutoSize = false, UseMnemonic = false, Text = "To: " + new Uri(preview.Destination).Host, AccessibleName = "Private sharing destination", AccessibleDescription = preview.Destination };
        layout.Controls.Add(destination, 0, 2);
        // Bytes are divided by 1024 and formatted with no decimals, so for example 153600 bytes
        // shows as "150 KiB".
        var size = new Label { AutoSize = true, Text = $"Upload: {preview.SerializedPackageBytes / 1024D:N0} KiB · {PrivateSharingPreview.LogicalFiles.Count} test evidence files", AccessibleName = "Private sharing upload size" };
        layout.Controls.Add(size, 0, 3);
        // The GPU identity line is inserted only when the preview supplies one; with null the
        // section goes straight from GPU and driver information to test measurements.
        var sharingTerms = "WHAT IS SHARED\r\n" +
            "GPU and driver information; which GPU and test package were used.\r\n" +
            (preview.GpuIdentityDisclosure is { } gpuIdentity ? gpuIdentity + "\r\n" : "") +
            "Test measurements and recorded readings, timing and results.\r\n" +
            "Session information to match this attempt; test definitions, shaders and checksums.\r\n\r\n" +
            "EXCLUDED\r\n" +
            "Pairing files, app history, logs, screenshots and the executable.";
        // When the preview has no reviewed retention text or disclosure version, the box shows an
        // explicit unavailability message or "Unavailable" in its place, so the terms are never
        // left blank.
        var details = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            TabIndex = 0,
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Private sharing recipient, data and retention disclosure",
            AccessibleDescription = "Full sharing terms. Use arrow keys or Page Down to read included data, exclusions and the complete retention disclosure.",
            Text = sharingTerms + "\r\n\r\nRetention and access:\r\n" + (preview.ReviewedRetentionAndDeletion ?? "No approved retention disclosure is available. Sharing is unavailable.") + "\r\n\r\nOriginal files stay here. Results remain client-reported and unverified. Sharing does not buy a report or publish results on a listing.\r\n\r\nDisclosure version: " + (preview.ReviewedDisclosureVersion ?? "Unavailable")
        };
        layout.Controls.Add(details, 0, 4);
        // sharingTerms now holds the full box text, retention section included, because the
        // checkbox handler rebuilds the box from it.
        sharingTerms = details.Text;
        var technicalTerms = "\r\n\r\nTECHNICAL DETAILS\r\nData categories:\r\n" + string.Join("\r\n", PrivateSharingPreview.DataCategories.Select(category => "• " + category)) + "\r\n\r\nEvidence files:\r\n" + string.Join("\r\n", PrivateSharingPreview.LogicalFiles);
        var technical = new CheckBox { Text = "Show technical details", AutoSize = true, Checked = false, TabIndex = 1, AccessibleDescription = "Expand the exact data categories and nine evidence filenames in the sharing terms. Privacy and retention terms are available when collapsed." };
        technical.CheckedChanged += (_, _) =>
        {
            // Ticking appends the technical block to the base terms and unticking restores the
            // base terms alone, so repeated toggles never stack copies.
            details.Text = sharingTerms + (technical.Checked ? technicalTerms : "");
            // technicalTerms starts with two CRLF pairs, four characters, so the caret lands on
            // the "TECHNICAL DETAILS" heading when expanded and on the very start when collapsed;
            // ScrollToCaret then brings that point into view.
            details.Select(technical.Checked ? sharingTerms.Length + 4 : 0, 0);
            details.ScrollToCaret();
        };
        layout.Controls.Add(technical, 0, 5);
        // This is a scoped beta disclosure, never an unbounded retention claim.
        string retentionText = preview.ReviewedDisclosureVersion == "SYNTHETIC-ui-fixture-v1"
            ? "Retention/access: SYNTHETIC example — authorized engineering operators; retained until requested cleanup. No automatic deletion. No real upload."
            : preview.ReviewedDisclosureVersion == WebsiteSharingPolicy.StagingVersion
                ? "Retention/access: Authorized engineering operators; kept until you request cleanup. No automatic deletion."
                : preview.ReviewedRetentionAndDeletion is null
                    ? "Retention/access unavailable. Sharing is disabled."
                    : "Scroll through the terms above for retention and access details.";
        // retentionText is chosen in order: the synthetic fixture version, then the staging
        // version from WebsiteSharingPolicy, then a missing retention text, and otherwise a
        // pointer to the full terms above.
        var retention = new Label { AutoSize = true, UseMnemonic = false, Text = retentionText, AccessibleName = "Private sharing retention and access summary" };
        layout.Controls.Add(retention, 0, 6);
        var acknowledge = new CheckBox { Text = "I agree to share and store this result as described.", AutoSize = true, Checked = false, TabIndex = 2, AccessibleDescription = "Agree to privately share and retain this attempt under the recipient, data and retention disclosure above." };
        layout.Controls.Add(acknowledge, 0, 7);
        var actions = new TableLayoutPanel { AutoSize = false, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, TabIndex = 3 };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Share starts disabled and is enabled only by the acknowledge handler below.
        var share = new Button { Text = "Share results privately", AutoSize = false, Dock = DockStyle.Fill, Enabled = false, DialogResult = DialogResult.OK, TabIndex = 1 };
        // Keep has the lower tab index, so tabbing inside the action row reaches it before Share.
        var keep = new Button { Text = "Keep on this computer", AutoSize = false, Dock = DockStyle.Fill, DialogResult = DialogResult.Cancel, TabIndex = 0 };
        actions.Controls.Add(keep, 0, 0);
        actions.Controls.Add(share, 1, 0);
        layout.Controls.Add(actions, 0, 8);
        // With Keep as CancelButton, pressing Escape closes the form with DialogResult.Cancel.
        CancelButton = keep;
        // The null checks repeat here so that ticking the box cannot enable sharing when either
        // reviewed disclosure value is missing.
        acknowledge.CheckedChanged += (_, _) => share.Enabled = acknowledge.Checked && preview.ReviewedDisclosureVersion != null && preview.ReviewedRetentionAndDeletion != null;
        ClearGpuTheme.Apply(this, share, keep);
        ClearGpuTheme.Primary(share);
        using var auxiliaryFont = new Font(ownerFont.FontFamily, ownerFont.Size * 0.82F);
        // auxiliaryFont is disposed when the constructor ends, so each control gets a new Font
        // built from it; this single Regular instance is shared by six controls and is disposed
        // once through keep.Font.
        recipient.Font = destination.Font = size.Font = retention.Font = technical.Font = keep.Font = new Font(auxiliaryFont, FontStyle.Regular);
        share.Font = new Font(auxiliaryFont, FontStyle.Bold);
        // The form created the title and derived fonts and disposes them; the owner font belongs to
        // the caller.
        Disposed += (_, _) => { title.Font.Dispose(); keep.Font.Dispose(); share.Font.Dispose(); };
        // Setting sizes inside MeasureAndPosition raises ClientSizeChanged again; this flag makes
        // that nested call return at once instead of recursing.
        bool measuring = false;
        void MeasureAndPosition()
        {
            if (measuring) return;
            measuring = true;
            try
            {
                const int minimumLabel = 120;
                int LabelWidth() => Math.Max(minimumLabel, layout.ClientSize.Width - layout.Padding.Horizontal - 6);
                var workArea = Screen.FromControl(this).WorkingArea;
                // The minimum width starts at 540 pixels, or at the work area width when the
                // screen is narrower.
                var minimumWidth = Math.Min(540, workArea.Width);
                int MinimumHeight(int width)
                {
                    // This estimates the label width for a candidate window width by removing the
                    // non-client border width, the table padding and a 6-pixel allowance, with a
                    // floor of 120.
                    var labelWidth = Math.Max(minimumLabel, width - (Width - ClientSize.Width) - layout.Padding.Horizontal - 6);
                    var contentHeight = layout.Padding.Vertical + (Height - ClientSize.Height)
                        + measureDetails() + details.Margin.Vertical;
                    contentHeight += MeasureText(title.Text, title.Font, labelWidth) + title.Margin.Vertical;
                    foreach (var label in new[] { recipient, destination, size, retention })
                        contentHeight += MeasureText(ReferenceEquals(label, destination)
                            ? wrappedDestinationText(labelWidth - 4)
                            : label.Text, label.Font, labelWidth - 4) + 6
                            + label.Margin.Vertical;
                    contentHeight += MeasureText(acknowledge.Text, acknowledge.Font,
                        Math.Max(80, labelWidth - 24)) + 8 + acknowledge.Margin.Vertical;
                    contentHeight += MeasureText(technical.Text, technical.Font,
                        Math.Max(80, labelWidth - 24)) + 8 + technical.Margin.Vertical;
                    return contentHeight + actionHeight(labelWidth) + actions.Margin.Vertical + 8;
                }
                // Widen the minimum until the fitted content no longer exceeds
                // the work area height.
                while (MinimumHeight(minimumWidth) > workArea.Height && minimumWidth < workArea.Width)
                    minimumWidth = Math.Min(workArea.Width, minimumWidth + 40);
                // The minimum height is at least 540 but never above the work area height, so on a
                // screen shorter than 540 pixels it equals the work area height.
                MinimumSize = new Size(minimumWidth, Math.Min(workArea.Height, Math.Max(540, MinimumHeight(minimumWidth))));
                // The current size is clamped between the new minimum and the work area, and it is
                // assigned only when it differs, which limits further resize events.
                var targetSize = new Size(
                    Math.Clamp(Width, MinimumSize.Width, workArea.Width),
                    Math.Clamp(Height, MinimumSize.Height, workArea.Height));
                if (Size != targetSize) Size = targetSize;
                // Position is corrected only once the form is visible; Math.Max keeps the clamp
                // range valid when the window is wider or taller than the work area, pinning it to
                // the left or top edge.
                if (Visible)
                    Location = new Point(
                        Math.Clamp(Left, workArea.Left, Math.Max(workArea.Left, workArea.Right - Width)),
                        Math.Clamp(Top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - Height)));
                // Re-measure the actual label wrap after any width change; row 4
                // is still the one flexible row.
                var width = LabelWidth();
                title.MaximumSize = new Size(width, 0);
                // The destination label's visible text is rebuilt with explicit line breaks, and
                // its height is then measured from that wrapped text in the loop below.
                destination.Text = wrappedDestinationText(width - 4);
                foreach (var label in new[] { recipient, destination, size, retention })
                {
                    label.AutoSize = false;
                    label.Width = width;
                    // The extra 6 pixels match the allowance added in MinimumHeight, so the
                    // estimate and the real label heights agree.
                    label.Height = TextRenderer.MeasureText(label.Text, label.Font, new Size(width - 4, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 6;
                }
                technical.AutoSize = false;
                technical.Width = width;
                technical.Height = MeasureText(technical.Text, technical.Font, Math.Max(80, width - 24)) + 8;
                acknowledge.AutoSize = false;
                acknowledge.Width = width;
                acknowledge.CheckAlign = ContentAlignment.TopLeft;
                acknowledge.TextAlign = ContentAlignment.TopLeft;
                // The text is measured 24 pixels narrower than the control to leave room for the
                // check glyph, and it is top-aligned so a wrapped agreement line starts next to
                // the box.
                acknowledge.Height = TextRenderer.MeasureText(acknowledge.Text, acknowledge.Font, new Size(Math.Max(80, width - 24), 0), TextFormatFlags.WordBreak).Height + 8;
                actions.Height = actionHeight(width);
                keep.Padding = share.Padding = new Padding(6);
                keep.Margin = new Padding(0, 4, 6, 0);
                share.Margin = new Padding(6, 4, 0, 0);
            }
            finally { measuring = false; }
        }
        // ClientSizeChanged of the table covers both user resizes and the size changes
        // MeasureAndPosition makes itself.
        layout.ClientSizeChanged += (_, _) => MeasureAndPosition();
        share.EnabledChanged += (_, _) =>
        {
            // In high-contrast mode the system colors are left in place; otherwise a disabled
            // Share button gets a muted green so it looks unavailable.
            if (!SystemInformation.HighContrast) share.BackColor = share.Enabled ? ClearGpuTheme.Teal : Color.FromArgb(190, 210, 202);
        };
        // After the final layout the caret goes to the start of the terms and focus moves there,
        // so keyboard and screen-reader users begin with the disclosure.
        Shown += (_, _) => { MeasureAndPosition(); details.Select(0, 0); ActiveControl = details; details.Focus(); };
        // Breaks the destination host at any character that would overflow the width, measured on
        // one line, because a host has no spaces to wrap at; "To: " stays on the first line, and
        // current.Length > 0 stops an empty line from being emitted.
        string wrappedDestinationText(int width)
        {
            const string prefix = "To: ";
            var lines = new System.Collections.Generic.List<string>();
            var current = prefix;
            string hostname = new Uri(preview.Destination).Host;
            // Character-boundary wrapping retains a hostname that itself has
            // no preferred text-wrap opportunity.
            for (var i = 0; i < hostname.Length; i++)
            {
                // Measuring with Size.Empty gives an unwrapped single-line width, so each
                // candidate line is tested at its full length.
                var next = current + hostname[i];
                if (TextRenderer.MeasureText(next, destination.Font, Size.Empty,
                    TextFormatFlags.NoPrefix).Width > width && current.Length > 0)
                {
                    lines.Add(current);
                    current = "";
                }
                current += hostname[i];
            }
            lines.Add(current);
            return string.Join("\r\n", lines);
        }
        int actionHeight(int width)
        {
            var labelPadding = 24;
            // Each button's text is measured in roughly half the row width less 32 pixels, never
            // below 60; the taller result plus 24 pixels of padding sets the row height, with 48
            // as the floor.
            return Math.Max(48, new[] { keep, share }.Max(button =>
                MeasureText(button.Text, button.Font, Math.Max(60, width / 2 - 32)) + labelPadding));
        }
        // The details box is reserved at least three lines of its font plus 10 pixels, and no less
        // than 96 pixels, when computing the minimum form height.
        int measureDetails() => Math.Max(96, details.Font.Height * 3 + 10);
    }
    // Explicit wrapped height helper keyed to the same large/helper fonts.
    internal static int MeasureText(string text, Font font, int width) =>
        TextRenderer.MeasureText(text, font, new Size(width, 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
}
