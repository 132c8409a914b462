using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Strongbox.Ui;

/// <summary>Walks up the element tree.</summary>
public static class Tree
{
    /// <summary>
    /// The nearest element of type <typeparamref name="T"/> at or above <paramref name="start"/>, or null. A
    /// click can start on a text run, which has no visual parent, so those are walked up through the logical tree.
    /// </summary>
    public static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        var d = start;
        while (d != null && d is not T)
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
