using System;
using System.Windows.Forms;

namespace GpuWindows;

/// <summary>
/// Status label that mirrors its text into AccessibleDescription and raises change events so screen
/// readers announce updates.
/// </summary>
internal sealed class SharingStatusLabel : Label
{
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        AccessibleDescription = Text;
        NotifyStatusChanged();
    }

    internal void NotifyStatusChanged()
    {
        // Before the handle exists there is no accessible object to notify.
        if (!IsHandleCreated) return;
        // Notify assistive clients that both the name and the description
        // of this status label changed.
        AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        AccessibilityNotifyClients(AccessibleEvents.DescriptionChange, -1);
    }
}
