using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GpuWindows;

/// <summary>The sections of the verification guide, in reading order.</summary>
internal enum VerificationGuideTopic { Setup, Run, Results, Website, SharingRecovery, Gpu, Package, Local }

/// <summary>The app's colours and button styles.</summary>
internal static class ClearGpuTheme
{
    public static readonly Color Paper = Color.FromArgb(250, 250, 247);
    public static readonly Color Ink = Color.FromArgb(28, 33, 38);
    public static readonly Color Muted = Color.FromArgb(88, 96, 105);
    public static readonly Color Rail = Color.FromArgb(237, 241, 240);
    public static readonly Color Teal = Color.FromArgb(0, 110, 110);

    /// <summary>Colours the form and sets its accept and cancel buttons.</summary>
    public static void Apply(Form form, Button accept, Button cancel)
    {
        if (!SystemInformation.HighContrast) { form.BackColor = Paper; form.ForeColor = Ink; }
        form.AcceptButton ??= accept;
        form.CancelButton ??= cancel;
    }

    public static void Primary(Button button)
    {
        if (SystemInformation.HighContrast) return;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Teal;
        button.ForeColor = Color.White;
    }
}

/// <summary>Gives every window the app icon; a placeholder icon while no art is packaged.</summary>
internal static class AppIcon
{
    public static void Apply(Form form) => form.Icon = SystemIcons.Application;
}

/// <summary>A stage button of the seller journey rail; the current stage carries an accent bar.</summary>
internal sealed class JourneyButton : Button
{
    public JourneyButton(string title)
    {
        Text = title;
        TextAlign = ContentAlignment.MiddleLeft;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Padding = new Padding(12, 0, 0, 0);
    }
    public bool Current { get; set; }
    /// <summary>The section that this stage scrolls to, when it has one of its own.</summary>
    public Control? SectionControl { get; set; }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Current) using (var accent = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Highlight : ClearGpuTheme.Teal)) e.Graphics.FillRectangle(accent, 0, 0, 5, Height);
    }
}

/// <summary>A check box drawn as a disclosure triangle and its title.</summary>
internal sealed class DisclosureToggle : CheckBox
{
    public DisclosureToggle() { Appearance = Appearance.Button; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; TextAlign = ContentAlignment.MiddleLeft; }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        var text = (Checked ? "▾ " : "▸ ") + Text;
        TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
    }
}

/// <summary>A vertically scrolling page whose content panel is laid out by its owner.</summary>
internal sealed class VerticalResultViewport : Panel
{
    public VerticalResultViewport() { AutoScroll = true; Controls.Add(Content); }
    public Panel Content { get; } = new() { Location = Point.Empty, Margin = Padding.Empty };
    /// <summary>The usable width, leaving room for the vertical scroll bar.</summary>
    public int PageWidth => Math.Max(1, ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
    public void UpdateExtent() => AutoScrollMinSize = new Size(0, Content.Height);
    public void Reveal(Control control) => ScrollControlIntoView(control);
}

/// <summary>A toolbar without the professional renderer's border and gradient.</summary>
internal sealed class FieldGuideToolbarRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(e.BackColor);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }
}

/// <summary>A modal window that shows a help text with an OK button.</summary>
internal sealed class HelpInformationDialog : Form
{
    public HelpInformationDialog(Font font, string title, string text)
    {
        Text = title; Font = font; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; ClientSize = new Size(560, 360);
        AppIcon.Apply(this);
        var body = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = text, AccessibleName = title, BorderStyle = BorderStyle.None };
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK, Dock = DockStyle.Right };
        var bar = new Panel { Dock = DockStyle.Bottom, Height = ok.PreferredSize.Height + 16, Padding = new Padding(8) };
        bar.Controls.Add(ok);
        Controls.Add(body); Controls.Add(bar);
        AcceptButton = CancelButton = ok;
    }
}

/// <summary>The screen's DPI, read once; Mono's Windows Forms lacks Control.DeviceDpi.</summary>
internal static class DisplayDpi
{
    public static readonly int Value = Read();
    private static int Read()
    {
        try { using var graphics = Graphics.FromHwnd(IntPtr.Zero); return Math.Max(96, (int)Math.Round(graphics.DpiX)); }
        catch (Exception error) when (error is ArgumentException or ExternalException or NotImplementedException) { return 96; }
    }
}
