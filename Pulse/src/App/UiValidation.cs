/*
 * Reports whether any element under a root has a WPF validation error. It walks the logical and
 * visual trees together, depth first, and stops at the first error it finds.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Pulse.App;

internal static class UiValidation
{
    internal static bool HasErrors(DependencyObject root)
    {
        var seen = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.TryPop(out var item))
        {
            // An element often appears in both trees, so the set keeps it from being checked or
            // expanded twice.
            if (!seen.Add(item)) continue;
            if (Validation.GetHasError(item)) return true;
            foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>()) pending.Push(child);
            // Visual children are asked for only on Visual or Visual3D items, since other
            // logical-only objects such as content elements are not valid arguments for
            // VisualTreeHelper.
            if (item is not Visual and not Visual3D) continue;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
                pending.Push(VisualTreeHelper.GetChild(item, i));
        }
        return false;
    }
}
