using System.Windows;
using System.Windows.Controls;

namespace Weldebex.Radio;

// A station row stays exactly one grid line regardless of font metrics.
public sealed class StationCatalogGrid : ItemsControl {
    internal double RowHeight { get; set; }

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item) {
        base.PrepareContainerForItemOverride(element, item);
        // Setting a fixed Height on each container overrides the height its content would measure
        // to.
        if (element is FrameworkElement row) row.Height = RowHeight;
    }
}
