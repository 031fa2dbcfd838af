// Stand-in for WPF (System.Windows.*), which exists only on Windows: declarations only, so that the plug-in's
// Windows paths compile. None of them runs here: Eto's ControlObject and Handler are null and the OS is not Windows.
using System;

namespace System.Windows
{
    public class DependencyObject { }

    public class Freezable : DependencyObject
    {
        /// <summary>
        /// Does nothing here, whereas WPF's Freeze makes the object unmodifiable.
        /// </summary>
        public void Freeze() { }
    }

    public class UIElement : DependencyObject
    {
        public bool SnapsToDevicePixels { get; set; }
        public bool IsHitTestVisible { get; set; }
    }

    public class RoutedEventArgs : EventArgs { }

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public bool WidthChanged { get; }
    }

    public class FrameworkElement : UIElement
    {
        public event EventHandler<SizeChangedEventArgs> SizeChanged;
        public event EventHandler<RoutedEventArgs> Loaded;
        public bool UseLayoutRounding { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
    }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Left, Right, Center, Justify }

    public struct FontWeight { }

    public static class FontWeights
    {
        public static FontWeight Bold => new FontWeight();
    }
}

namespace System.Windows.Media
{
    public enum BitmapScalingMode { Unspecified, HighQuality }
    public enum ClearTypeHint { Auto, Enabled }

    public static class RenderOptions
    {
        public static void SetBitmapScalingMode(DependencyObject target, BitmapScalingMode bitmapScalingMode) { }
        public static void SetClearTypeHint(DependencyObject target, ClearTypeHint clearTypeHint) { }
    }

    public static class VisualTreeHelper
    {
        /// <summary>
        /// Always 0 here, so a loop over visual children never runs; WPF returns the element's
        /// actual child count.
        /// </summary>
        public static int GetChildrenCount(DependencyObject reference) => 0;
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => null;
    }

    public struct Color
    {
        /// <summary>
        /// Ignores its arguments and gives the default Color, unlike WPF, which builds an opaque
        /// color from them.
        /// </summary>
        public static Color FromRgb(byte r, byte g, byte b) => new Color();
    }

    public class Brush : Freezable { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { }
    }

    public static class Brushes
    {
        public static SolidColorBrush White => new SolidColorBrush(Color.FromRgb(255, 255, 255));
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { }
    }
}

namespace System.Windows.Documents
{
    using System.Windows.Media;

    public class Inline : FrameworkElement { }

    public class Run : Inline
    {
        public Run(string text) { }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
        public FontWeight FontWeight { get; set; }
        public Brush Foreground { get; set; }
    }

    public class InlineCollection
    {
        /// <summary>
        /// Discards the item, unlike WPF, which appends it to the text block's content.
        /// </summary>
        public void Add(Inline item) { }
    }
}

namespace System.Windows.Controls
{
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    public class Button : FrameworkElement
    {
        public object Content { get; set; }
    }

    public class ScrollViewer : FrameworkElement
    {
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
    }

    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public TextAlignment TextAlignment { get; set; }
        public System.Windows.Documents.InlineCollection Inlines { get; } = new System.Windows.Documents.InlineCollection();
    }
}
