/*
 * Provides an attached property for Border that clips the border's child to rounded corners with
 * an opacity mask. When the property is switched on, handlers for Loaded and SizeChanged rebuild
 * the mask at the child's current size. The mask's corner radii are the border's radii reduced by
 * the adjoining thickness. Switching the property off unhooks the handlers and removes the mask,
 * and elements other than Border are ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MusicCleaner;

internal static class RoundedCornerClipBehavior
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(RoundedCornerClipBehavior),
        new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Border border)
        {
            return;
        }

        // The callback runs only when the value actually changes, so handlers are added once each
        // time the property is switched on.
        if ((bool)e.NewValue)
        {
            border.Loaded += BorderOnLoadedOrSizeChanged;
            border.SizeChanged += BorderOnLoadedOrSizeChanged;
            // Applied immediately as well, in case the border is already laid out; before layout
            // the child's size is zero and the mask is cleared.
            UpdateClip(border);
        }
        else
        {
            border.Loaded -= BorderOnLoadedOrSizeChanged;
            border.SizeChanged -= BorderOnLoadedOrSizeChanged;

            if (border.Child is UIElement child)
            {
                ClearMask(child);
            }
        }
    }

    /// <summary>
    /// One handler serves both events, because SizeChangedEventArgs derives from RoutedEventArgs.
    /// </summary>
    private static void BorderOnLoadedOrSizeChanged(object sender, RoutedEventArgs e)
    {
        if (sender is Border border)
        {
            UpdateClip(border);
        }
    }

    private static void UpdateClip(Border border)
    {
        if (border.Child is not FrameworkElement child)
        {
            return;
        }

        var width = child.ActualWidth;
        var height = child.ActualHeight;

        // Before layout, or when collapsed, there is no area to mask, so any earlier mask is
        // removed.
        if (width <= 0 || height <= 0)
        {
            child.OpacityMask = null;
            return;
        }

        var innerRadius = GetInnerCornerRadius(border);
        child.OpacityMask = CreateRoundedMask(width, height, innerRadius);
    }

    private static CornerRadius GetInnerCornerRadius(Border border)
    {
        var borderThickness = border.BorderThickness;
        // Subtracts the larger of the two thicknesses meeting at each corner. For example, radius
        // 8 with left 1 and top 2 gives 6, and radius 1 with thickness 3 clamps to 0.
        var topLeft = Math.Max(0, border.CornerRadius.TopLeft - Math.Max(borderThickness.Left, borderThickness.Top));
        var topRight = Math.Max(0, border.CornerRadius.TopRight - Math.Max(borderThickness.Right, borderThickness.Top));
        var bottomRight = Math.Max(0, border.CornerRadius.BottomRight - Math.Max(borderThickness.Right, borderThickness.Bottom));
        var bottomLeft = Math.Max(0, border.CornerRadius.BottomLeft - Math.Max(borderThickness.Left, borderThickness.Bottom));
        return new CornerRadius(topLeft, topRight, bottomRight, bottomLeft);
    }

    private static Brush CreateRoundedMask(double width, double height, CornerRadius radius)
    {
        // The mask is an off-tree Border whose black fill is opaque inside the rounded shape and
        // transparent outside it; snapping is off to keep the curves smooth.
        var maskBorder = new Border
        {
            Width = width,
            Height = height,
            Background = Brushes.Black,
            CornerRadius = radius,
            SnapsToDevicePixels = false,
            UseLayoutRounding = false
        };
        var size = new Size(width, height);
        // The border is not in the visual tree, so it is measured and arranged by hand to get a
        // rendered size for the brush.
        maskBorder.Measure(size);
        maskBorder.Arrange(new Rect(size));
        maskBorder.UpdateLayout();

        // Fill stretches the mask visual over the child's bounds.
        return new VisualBrush(maskBorder)
        {
            Stretch = Stretch.Fill
        };
    }

    private static void ClearMask(UIElement element)
    {
        // Only FrameworkElement children can have received a mask from UpdateClip.
        if (element is FrameworkElement fe)
        {
            fe.OpacityMask = null;
        }
    }
}
