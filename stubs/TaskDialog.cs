// Stand-in for .NET 5+ Windows Forms' TaskDialog family and the SDK-generated
// ApplicationConfiguration.Initialize(), which Mono's Windows Forms lacks. Only the members that
// the app calls: a modal form built from the page's caption, heading, text and buttons that
// returns the button clicked (the default button on Enter, a cancel result on Escape or close
// when the page allows it).
using System.Drawing;
using System.Windows.Forms;

namespace GpuWindows;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

internal sealed class TaskDialogIcon
{
    private TaskDialogIcon(Icon icon) => Icon = icon;
    internal Icon Icon { get; }
    public static TaskDialogIcon Warning { get; } = new(SystemIcons.Warning);
    public static TaskDialogIcon Error { get; } = new(SystemIcons.Error);
}

internal sealed class TaskDialogButton
{
    private readonly DialogResult result;
    private TaskDialogButton(string text, DialogResult result) { Text = text; this.result = result; }
    /// <summary>
    /// The allowCloseDialog argument is ignored in this stub: ShowDialog closes on every button
    /// click. In Windows Forms, a button created with allowCloseDialog false raises Click but
    /// leaves the dialog open.
    /// </summary>
    public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true) : this(text, DialogResult.None) { Enabled = enabled; }
    public string Text { get; }
    public bool Enabled { get; } = true;
    public static TaskDialogButton OK => new("OK", DialogResult.OK);
    public static TaskDialogButton Cancel => new("Cancel", DialogResult.Cancel);
    public static TaskDialogButton Yes => new("&Yes", DialogResult.Yes);
    public static TaskDialogButton No => new("&No", DialogResult.No);
    // Standard buttons compare by kind, as each property read gives a new instance.
    public override bool Equals(object? obj) => obj is TaskDialogButton other && (ReferenceEquals(this, other) || result != DialogResult.None && result == other.result);
    public override int GetHashCode() => result == DialogResult.None ? base.GetHashCode() : result.GetHashCode();
    public static bool operator ==(TaskDialogButton? left, TaskDialogButton? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(TaskDialogButton? left, TaskDialogButton? right) => !(left == right);
    internal bool IsCancel => result == DialogResult.Cancel;
}

internal sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public bool AllowCancel { get; set; }
    public TaskDialogButton? DefaultButton { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();
}

internal static class TaskDialog
{
    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation location = TaskDialogStartupLocation.CenterOwner)
    {
        var cancel = page.Buttons.FirstOrDefault(button => button.IsCancel) ?? TaskDialogButton.Cancel;
        TaskDialogButton? clicked = null;
        using var form = new Form
        {
            Text = page.Caption ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, KeyPreview = true,
            StartPosition = location == TaskDialogStartupLocation.CenterOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
        };
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
        if (page.Icon is not null) layout.Controls.Add(new PictureBox { Image = page.Icon.Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
        if (!string.IsNullOrEmpty(page.Heading)) layout.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Size(480, 0), Font = new Font(form.Font.FontFamily, form.Font.Size * 1.3f, FontStyle.Bold), UseMnemonic = false });
        if (!string.IsNullOrEmpty(page.Text)) layout.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(480, 0), UseMnemonic = false, Margin = new Padding(0, 6, 0, 12) });
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        foreach (var item in page.Buttons.AsEnumerable().Reverse())
        {
            var button = new Button { Text = item.Text, AutoSize = true, Enabled = item.Enabled, AccessibleName = item.Text.Replace("&", "") };
            button.Click += (_, _) => { clicked = item; form.DialogResult = DialogResult.OK; };
            row.Controls.Add(button);
            if (item == page.DefaultButton) form.AcceptButton = button;
        }
        layout.Controls.Add(row);
        form.Controls.Add(layout);
        form.FormClosing += (_, e) => { if (clicked is null && !page.AllowCancel && page.Buttons.Count > 0) e.Cancel = true; };
        form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && page.AllowCancel) form.Close(); };
        if (form.AcceptButton is Button accept) form.Shown += (_, _) => accept.Focus();
        form.ShowDialog(owner);
        return clicked ?? cancel;
    }
}
