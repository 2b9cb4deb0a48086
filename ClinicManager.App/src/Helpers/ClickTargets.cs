using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ClinicManager.App.Helpers;

/// <summary>
/// Decides whether a mouse-down reached a control through one of its own
/// inner <see cref="System.Windows.Controls.Primitives.ButtonBase"/> parts.
/// </summary>
/// <remarks>
/// Controls that open a flow from <c>MouseLeftButtonDown</c> use this to
/// ignore clicks that were meant for a button inside them.
///
/// Tree lookup: starting at <paramref name="originalSource"/>, walk up via
/// the visual parent for visuals, <see cref="FrameworkContentElement.Parent"/>
/// for content elements, and otherwise <see cref="FrameworkElement.Parent"/> /
/// <see cref="FrameworkElement.TemplatedParent"/>, stopping at
/// <paramref name="container"/> when supplied. If a <see cref="ButtonBase"/> is
/// encountered on the way, the event is treated as belonging to that button.
/// </remarks>
public static class ClickTargets
{
    /// <param name="originalSource">MouseDown/PreviewMouseLeftButtonDown OriginalSource.</param>
    /// <param name="container">Optional boundary: pass the handler&apos;s
    /// sender to stop walking up past it.</param>
    /// <returns>true when the click came from an element whose ancestor chain
    /// reaches a <see cref="ButtonBase"/>.</returns>
    public static bool CameFromButton(object? originalSource, DependencyObject? container = null)
    {
        DependencyObject? node = originalSource as DependencyObject;

        // The walk stops before testing the container itself, so a container that is itself a
        // ButtonBase does not count.
        while (node != null && !ReferenceEquals(node, container))
        {
            if (node is ButtonBase)
            {
                return true;
            }

            // Visuals walk the visual tree; content elements use their
            // logical Parent.
            DependencyObject? next = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : (node as FrameworkContentElement)?.Parent
                  ?? LogicalParentOf(node);
            // When the visual parent is null (for example the root of a popup), the walk moves on
            // to the logical or templated parent so it can cross that boundary.
            node = next ?? LogicalParentOf(node);
        }

        return false;
    }

    // Walk the logical tree as a last resort.
    private static DependencyObject? LogicalParentOf(DependencyObject? node)
    {
        if (node is not FrameworkElement fe)
        {
            return null;
        }

        return fe.Parent ?? fe.TemplatedParent;
    }
}
