/*
 * Works on saved local attempts for the main window. It builds the seller context and the result
 * header text from the form's attempt fields, exports the current attempt to a private ZIP, opens
 * the attempt's folder, and deletes the attempt selected in history. Export and delete both return
 * early while busy, viewing, exporting or termination is unknown, and both need a TaskDialog
 * confirmation before touching any files. The static helpers measure wrapped text so that action
 * rows can be stacked at their full height in a FlowLayoutPanel.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace GpuWindows;

internal sealed partial class MainWindow : Form
{
    private SellerLocalContext CurrentSellerContext()
    {
        // The connection counts as current only when the open attempt is the shareable one, the
        // connected listing is the same object as the shareable connection, and its validation has
        // not yet expired.
        bool currentConnection =
            current is not null && current == shareableAttempt && connectedListing is not null &&
            ReferenceEquals(connectedListing, shareableConnection) &&
            connectedListing.Validation.ExpiresAt > DateTimeOffset.UtcNow;
        // A managed verification that is running hides the open-attempt state, even though an
        // attempt path is set.
        bool openAttempt = current is not null && !currentConnection && !managedVerificationActive;
        bool privateOwner = current is not null && current == privateSharingOwnerAttempt;
        SellerAttemptOutcome outcome = reviewedAttemptOutcome;
        // Unless the connection is current or this attempt owns private sharing, the sharing state
        // is reported as None.
        return new(
            connectedListing is not null,
            busy && managedVerificationActive,
            outcome,
            currentConnection || privateOwner ? sellerSharingState : SellerSharingState.None,
            currentConnection || (busy && managedVerificationActive && connectedListing is not null),
            openAttempt && !privateOwner);
    }

    private string ResultContextText()
    {
        // With no GPU name, the text tells a finished or noticed attempt (already unavailable)
        // apart from one still waiting to be inspected.
        string gpu = resultGpuName ?? (attemptNotice is not null ||
            reviewedAttemptOutcome != SellerAttemptOutcome.None
                ? "GPU identity unavailable for this attempt"
                : "GPU identity will appear with the inspected result");
        // The connected listing's title is a fallback only when no attempt is open. With an
        // attempt open and no result title, the text reads as a local diagnostic.
        string listing = resultListingTitle ?? (current is null ? connectedListing?.Title : null) ?? "Local diagnostic; no listing association established";
        return gpu + "\r\n" + listing;
    }

    /// <summary>
    /// A static readonly field, so the policy is read once, when the type initialises, and not on
    /// each access.
    /// </summary>
    private static readonly SharingDisclosure BuildSharingDisclosure = WebsiteSharingPolicy.Current;

    private async Task ExportPrivate()
    {
        if (busy || viewing || exporting || terminationUnknown || current is null) return;
        var confirmation = new TaskDialogButton("Choose ZIP location…");
        var confirm = new TaskDialogPage
        {
            Caption = "Private diagnostic bundle",
            Heading = "This ZIP contains private diagnostic files",
            Text = "It includes raw device identifiers, system details and logs. Choose a trusted local folder and share the ZIP only with someone you trust.",
            Icon = TaskDialogIcon.Warning,
            DefaultButton = TaskDialogButton.Cancel,
            AllowCancel = true
        };
        confirm.Buttons.Add(confirmation);
        confirm.Buttons.Add(TaskDialogButton.Cancel);
        // Only the explicit choose button goes on. Cancel, Escape or closing the dialog all return
        // without any change.
        if (TaskDialog.ShowDialog(this, confirm) != confirmation) return;
        using var dialog = new SaveFileDialog
        {
            Title = "Save private bundle with a new filename",
            Filter = "Private diagnostic bundle (*.zip)|*.zip",
            InitialDirectory = fixtureExportRoot ?? "",
            FileName = "GPUVerify-private-" + Path.GetFileName(current) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip",
            OverwritePrompt = false
        };
        // OverwritePrompt is off, so this loop refuses any existing file itself. It reopens the
        // dialog until the user picks an unused name or cancels.
        while (true)
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            if (!File.Exists(dialog.FileName)) break;
            MessageBox.Show(this, "That file already exists. Choose a new filename to keep the existing file.", "Choose a new filename");
            // Keeps the chosen folder and name, so the dialog reopens where the user was.
            dialog.InitialDirectory = Path.GetDirectoryName(dialog.FileName);
            dialog.FileName = Path.GetFileName(dialog.FileName);
        }
        // Both paths are checked before exporting is set. A throw here therefore leaves the flags
        // and buttons untouched.
        Contract.SafePath(current);
        ValidateExportPath(dialog.FileName);
        exporting = true;
        exportCancellation = new();
        var cancellation = exportCancellation.Token;
        privateExportProgress = "Saving private evidence…";
        UpdateButtons();
        // Progress<T> posts each report to the context captured here, normally the UI thread. For
        // example, 5,242,880 bytes copied shows as 5.0 MiB.
        IProgress<EvidenceFiles.ExportProgress> progress = new Progress<EvidenceFiles.ExportProgress>(value =>
        {
            // Drops reports that arrive late, after export finished, the form closed, or
            // cancellation was requested.
            if (!exporting || IsDisposed || cancellation.IsCancellationRequested) return;
            privateExportProgress =
                $"Saving private evidence · {value.FilesCompleted} of {value.TotalFiles} files · " +
                $"{value.BytesCopied / (1024.0 * 1024.0):F1} MiB copied.";
            actionHelp.Text = privateExportProgress;
            UpdateActivity();
        });
        try
        {
            await EvidenceFiles.ExportAsync(current, dialog.FileName, progress, cancellation);
            savedExportPath = dialog.FileName;
            exportOutcome = "Private ZIP saved as " + Path.GetFileName(savedExportPath) + ". Share it only with a trusted recipient.";
        }
        catch (OperationCanceledException)
        {
            // An existing destination file after cancellation may be a partial ZIP, so the message
            // points the user to it.
            exportOutcome = File.Exists(dialog.FileName)
                ? "Export cancelled. Check the destination for an incomplete ZIP. Original evidence stays on this computer."
                : "Export cancelled. Original evidence stays on this computer.";
        }
        catch (Exception exception) when (closeAfterExport)
        {
            closeAfterExport = false;
            ShowOperationError(exception, FailureCategory.Export);
        }
        finally
        {
            exporting = false;
            privateExportProgress = null;
            // The cancellation source lives only for one export. It is disposed and cleared here
            // whatever the outcome.
            exportCancellation.Dispose();
            exportCancellation = null;
            UpdateButtons();
            if (closeAfterExport)
            {
                closeAfterExport = false;
                // Deferred with BeginInvoke, so the window closes after this handler and its state
                // reset have finished.
                BeginInvoke(Close);
            }
        }
    }

    private void OpenFolder()
    {
        if (current is null || busy) return;
        Contract.SafePath(current);
        // Starts explorer.exe from the Windows folder by full path, with the attempt path as a
        // separate argument and no shell execution.
        Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = false,
            ArgumentList = { current }
        });
    }

    private void DeleteAttempt()
    {
        if (busy || viewing || exporting || terminationUnknown) return;
        if (history.SelectedItem is not AttemptHistory attempt) return;
        var confirmation = new TaskDialogButton("Delete local attempt");
        var confirm = new TaskDialogPage
        {
            Caption = "Delete local evidence",
            Heading = "Permanently delete this local attempt?",
            Text = attempt.Description + "\n\nThis removes the selected attempt’s files from this computer. Any copies saved or shared separately are kept.",
            Icon = TaskDialogIcon.Warning,
            DefaultButton = TaskDialogButton.Cancel,
            AllowCancel = true
        };
        confirm.Buttons.Add(confirmation);
        confirm.Buttons.Add(TaskDialogButton.Cancel);
        if (TaskDialog.ShowDialog(this, confirm) != confirmation) return;
        int index = history.SelectedIndex;
        // Resolves the path before deleting, so it can still be compared with the open attempt
        // afterwards.
        var path = sessions.Resolve(attempt.Id);
        sessions.Delete(attempt.Id);
        // Deleting the open attempt clears every field tied to its result, so no stale report or
        // identity is left on screen.
        if (current == path)
        {
            current = null;
            exportOutcome = null;
            currentReportAvailable = false;
            inspectedReports.Clear();
            reviewedAttemptOutcome = SellerAttemptOutcome.None;
            resultGpuName = resultListingTitle = attemptNotice = null;
            attemptIdentity.Text = "";
            reportSummary.Text = "Selected local attempt deleted. Choose another attempt or run a new self-test.";
            report.Text = "Selected local attempt deleted.";
        }
        RefreshHistory();
        if (history.Items.Count == 0)
        {
            UpdateHistoryState("Local attempt deleted.");
            // Focus moves after the current message has been handled, once the history list has
            // been rebuilt.
            BeginInvoke(() => emptyHistoryAction?.Focus());
        }
        else
        {
            // Selects the item now at the deleted position, clamped to the end. Deleting index 2
            // of 3 items leaves 2, so index 1 is selected.
            history.SelectedIndex = Math.Min(index, history.Items.Count - 1);
            UpdateHistoryState("Local attempt deleted. The next saved attempt is selected.");
            BeginInvoke(() => history.Focus());
        }
    }

    private Package SelfTestPackage()
    {
        // The listed exception types become one package failure for the user. Any other exception
        // propagates unchanged.
        try { return Package.Verify(packageDir); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or Win32Exception)
        { throw new UserActionException(FailureCategory.Package); }
    }

    /// <summary>
    /// A height of 0 lets the text wrap within rowWidth. The result is at least one font line, plus
    /// 6 pixels.
    /// </summary>
    internal static int MeasuredTextHeight(Label label, int rowWidth) =>
        Math.Max(
            label.Font.Height,
            TextRenderer.MeasureText(label.Text, label.Font,
                new(rowWidth, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height) + 6;

    internal static int ActionRowHeight(Control item, int available)
    {
        // Size limits are cleared so that SetBounds in LayoutRows can apply the measured height
        // without clamping.
        item.AutoSize = false;
        item.MinimumSize = Size.Empty;
        item.MaximumSize = Size.Empty;
        // Buttons reserve twice the 3D border plus 4, and never less than 8. A border width of 2
        // gives 8.
        int border = item is ButtonBase ? Math.Max(8, SystemInformation.Border3DSize.Width * 2 + 4) : 0;
        int horizontal = item.Padding.Horizontal + border;
        int textHeight = TextRenderer.MeasureText(item.Text, item.Font,
            new Size(Math.Max(1, available - horizontal), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        int height = Math.Max(
            item is Label label ? label.GetPreferredSize(new Size(available, int.MaxValue)).Height : 0,
            textHeight + item.Padding.Vertical + border + 4);
        // Buttons are at least 34 pixels tall. A button with no padding and 15-pixel text gives 15
        // + 8 + 4 = 27, so it is raised to 34.
        return Math.Max(item is ButtonBase ? 34 : item.Font.Height + item.Padding.Vertical + 4, height);
    }

    private static int LayoutRows(FlowLayoutPanel host, IEnumerable<Control> controls, int width)
    {
        host.Width = width;
        int top = 0;
        int tabIndex = 0;
        foreach (Control item in controls)
        {
            // Hidden controls take no space and no tab stop, so the tab order stays consecutive
            // across visible rows only.
            if (!item.Visible)
                continue;
            item.TabIndex = tabIndex++;
            int height = ActionRowHeight(item, width);
            item.SetBounds(0, top, width, height);
            top += height + 6;
        }
        // The trailing 6-pixel gap is removed. Rows of 30 and 40 pixels give top 82 and height 76,
        // and no visible rows give 0.
        host.Height = Math.Max(0, top - 6);
        return host.Height;
    }

    private StandardIdentityPins PackageStandardIdentity() => PackagedStandardIdentity.Read(packageDir);

    /// <summary>
    /// Unlike SelfTestPackage, verification failures here propagate with their original exception
    /// types.
    /// </summary>
    private Package VerifyPackage() => Package.Verify(packageDir);

    private AttemptHistory AttemptHistoryItem(string id) => AttemptHistory.Read(sessions, id);

    private Package DiagnosticPackageVerification() => Package.Verify(packageDir);
}
