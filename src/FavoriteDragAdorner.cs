/*
 * Shows a drag preview of a tile as an adorner over a surface. The constructor takes a snapshot of
 * the tile once, into a frozen bitmap. Follow stores the pointer position and MarkTarget stores an
 * element and a side; both request a redraw. OnRender draws the preview near the pointer. It then
 * draws a vertical insertion line with end dots beside the marked element, but only when that
 * element is visible, lies inside the surface and is under the pointer.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Weldebex.Radio;

/// <summary>Floating station preview plus the insertion indicator shown while a favourite is dragged over another station.</summary>
internal sealed class FavoriteDragAdorner : Adorner
{
    readonly RenderTargetBitmap preview;
    readonly Size tileSize;
    readonly Point grip;
    readonly Pen outline;
    UIElement target;
    Boolean insertAfter;
    Point pointer;

    internal FavoriteDragAdorner(UIElement surface, FrameworkElement tile, Point grip, Brush accent) : base(surface)
    {
        // The adorner ignores hit testing, so pointer hit tests pass through to the elements
        // beneath the preview.
        IsHitTestVisible = false;
        this.grip = grip;
        tileSize = new(tile.ActualWidth, tile.ActualHeight);
        DpiScale dpi = VisualTreeHelper.GetDpi(tile);
        // The bitmap is sized in device pixels, so a 120×80 tile at a 1.5 scale gives 180×120. Max
        // keeps each side at least one pixel when the tile has zero size.
        preview = new(Math.Max(1, (Int32) Math.Ceiling(tileSize.Width * dpi.DpiScaleX)), Math.Max(1, (Int32) Math.Ceiling(tileSize.Height * dpi.DpiScaleY)),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        DrawingVisual visual = new();
        using (DrawingContext draw = visual.RenderOpen())
            draw.DrawRectangle(new VisualBrush(tile), null, new(tileSize));
        preview.Render(visual);
        preview.Freeze();
        outline = new(accent, 2);
    }

    internal void Follow(Point location)
    {
        pointer = location;
        InvalidateVisual();
    }

    internal void MarkTarget(UIElement element, Boolean after)
    {
        // Redraws only when the element or the side actually changes.
        if (ReferenceEquals(target, element) && insertAfter == after)
            return;
        target = element;
        insertAfter = after;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        // Keeps the grabbed point of the tile at the pointer, shifted 8 right and 10 down. For a
        // pointer at (200,100) and a grip at (30,20), the origin is (178,90).
        Point origin = new(pointer.X - grip.X + 8, pointer.Y - grip.Y + 10);
        Rect tile = new(origin, tileSize);
        // A shadow offset by (4,5), then an opaque backing, both drawn before the image.
        drawing.DrawRoundedRectangle(Brushes.Black, null, new(tile.X + 4, tile.Y + 5, tile.Width, tile.Height), 10, 10);
        drawing.DrawRoundedRectangle(Brushes.Black, null, tile, 10, 10);
        drawing.DrawImage(preview, tile);
        drawing.DrawRoundedRectangle(null, outline, tile, 10, 10);
        // Skips the indicator when the stored target is hidden or no longer inside the adorned
        // surface.
        if (target is null || !target.IsVisible || !AdornedElement.IsAncestorOf(target))
            return;
        Point where = target.TranslatePoint(new(0, 0), AdornedElement);
        Rect shown = new(where, target.RenderSize);
        if (!shown.Contains(pointer))
            return;
        // The line sits 3 units outside the target's right edge when inserting after, otherwise 3
        // units outside its left edge.
        Double x = insertAfter ? shown.Right + 3 : shown.Left - 3;
        drawing.DrawLine(outline, new(x, shown.Top + 3), new(x, shown.Bottom - 3));
        drawing.DrawEllipse(outline.Brush, null, new(x, shown.Top + 3), 3, 3);
        drawing.DrawEllipse(outline.Brush, null, new(x, shown.Bottom - 3), 3, 3);
    }
}
