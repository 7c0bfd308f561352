using System.Windows.Forms;

namespace GpuWindows;

/// <summary>
/// A FlowLayoutPanel that performs no layout pass of its own; its parent
/// sets the bounds of its contents explicitly.
/// </summary>
internal sealed class ExplicitLayoutFlowPanel : FlowLayoutPanel
{
    /// <summary>
    /// Layout events still arrive but move nothing, so child bounds stay where the parent last set
    /// them.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        // No base.OnLayout: the parent owns the explicit bounds.
    }
}
