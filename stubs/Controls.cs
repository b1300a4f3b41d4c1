// Stand-in for Silverlight for Windows Phone's controls, brushes and images (System.Windows.Controls,
// System.Windows.Media, System.Windows.Media.Imaging): plain objects with properties, events and
// collections; nothing is drawn. JPEG writing is handed to StbImageWriteSharp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace System.Windows.Controls
{
    // Children and items: what is added gets its container as parent.
    public class ChildCollection<T> : Collection<T>
    {
        private readonly FrameworkElement owner;

        internal ChildCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Sets Parent with no check for an existing one; Silverlight throws when an element that
        /// already has a parent is added.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            var element = item as FrameworkElement;
            if (element != null)
                element.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                var element = value as FrameworkElement;
                if (element != null)
                    element.Parent = this;
            }
        }
    }

    public class UserControl : ContentControl { }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal override void OnTap()
        {
            if (IsEnabled && Click != null)
                Click(this, new RoutedEventArgs());
        }
    }

    public class CheckBox : ContentControl
    {
        public bool? IsChecked { get; set; } = false;

        /// <summary>
        /// Only flips IsChecked and raises no Click, Checked or Unchecked event, which
        /// Silverlight's CheckBox does raise.
        /// </summary>
        internal override void OnTap()
        {
            if (IsEnabled)
                IsChecked = !(IsChecked ?? false);
        }
    }

    public class ScrollViewer : ContentControl { }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public Brush Foreground { get; set; }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        /// <summary>
        /// Never raised here; Silverlight raises it when the image cannot be loaded or decoded.
        /// </summary>
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new ChildCollection<UIElement>(this);
        }

        public ChildCollection<UIElement> Children { get; private set; }
        public Brush Background { get; set; }
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    public class Canvas : Panel
    {
        public static void SetLeft(UIElement element, double length)
        {
            element.attached["Canvas.Left"] = length;
        }

        public static void SetTop(UIElement element, double length)
        {
            element.attached["Canvas.Top"] = length;
        }

        public static double GetLeft(UIElement element)
        {
            object value;
            return element.attached.TryGetValue("Canvas.Left", out value) ? (double)value : 0;
        }

        public static double GetTop(UIElement element)
        {
            object value;
            return element.attached.TryGetValue("Canvas.Top", out value) ? (double)value : 0;
        }
    }

    // The surface the native core draws on: it keeps what it is handed.
    public class DrawingSurfaceBackgroundGrid : Grid
    {
        /// <summary>
        /// These getters belong to this stub only; the phone's grid asks the provider for frames,
        /// which never happens here.
        /// </summary>
        public object ContentProvider { get; private set; }
        public object ManipulationHandler { get; private set; }

        public void SetBackgroundContentProvider(object provider)
        {
            ContentProvider = provider;
        }

        public void SetBackgroundManipulationHandler(object handler)
        {
            ManipulationHandler = handler;
        }
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items = new ChildCollection<object>(this);
        }

        public ChildCollection<object> Items { get; private set; }
        /// <summary>
        /// Independent of Items here; Silverlight fills Items from ItemsSource and throws if Items
        /// is not empty at that point.
        /// </summary>
        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
    }

    public class ListBox : ItemsControl { }

    public class RangeBase : Control
    {
        private double value;

        /// <summary>
        /// Changing Minimum or Maximum leaves Value as it is, and there is no ValueChanged event;
        /// Silverlight re-coerces Value into the new range and raises ValueChanged.
        /// </summary>
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;

        public double Value
        {
            get { return value; }
            set { this.value = Math.Max(Minimum, Math.Min(Maximum, value)); }
        }
    }

    public class ProgressBar : RangeBase
    {
        public ProgressBar()
        {
            Maximum = 100;
        }
    }

    public class Slider : RangeBase
    {
        public Slider()
        {
            Maximum = 10;
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }

    public static class Colors
    {
        public static Color Black { get { return new Color { A = 255 }; } }
        public static Color White { get { return new Color { A = 255, R = 255, G = 255, B = 255 }; } }
    }

    public class Brush : DependencyObject { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public class ImageSource : DependencyObject { }

    public class Transform : DependencyObject { }

    public class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        /// <summary>
        /// Only keeps the bytes; Silverlight decodes the image and sets PixelWidth and PixelHeight,
        /// which this method leaves unset.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            using (var copy = new MemoryStream())
            {
                streamSource.CopyTo(copy);
                Data = copy.ToArray();
            }
        }

        // The bytes of the picture it was given (none for a picture of the app's own).
        public byte[] Data { get; private set; }
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage() { }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int[] Pixels { get; private set; }
    }

    public static class Extensions
    {
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            var rgba = new byte[targetWidth * targetHeight * 4];
            for (int y = 0; y < targetHeight; y++)
            {
                for (int x = 0; x < targetWidth; x++)
                {
                    int argb = bitmap.Pixels[x * bitmap.PixelWidth / targetWidth + bitmap.PixelWidth * (y * bitmap.PixelHeight / targetHeight)];
                    int i = (x + y * targetWidth) * 4;
                    rgba[i] = (byte)(argb >> 16);
                    rgba[i + 1] = (byte)(argb >> 8);
                    rgba[i + 2] = (byte)argb;
                    rgba[i + 3] = (byte)(argb >> 24);
                }
            }
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgba, targetWidth, targetHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, targetStream, quality);
        }
    }
}
