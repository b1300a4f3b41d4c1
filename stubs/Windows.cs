// Stand-in for Silverlight for Windows Phone's core (System.Windows): the application, elements as
// plain objects (no drawing), message boxes, the UI thread's dispatcher and the navigation types.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using PhoneStandIn;

namespace System.Windows
{
    public class DependencyObject
    {
        public Dispatcher Dispatcher
        {
            // Every object shares the current Application's dispatcher here, so an Application
            // must be built first; Silverlight ties each object to the dispatcher of the thread
            // that created it.
            get { return Application.Current.dispatcher; }
        }
    }

    public enum Visibility { Visible, Collapsed }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class RoutedEventArgs : EventArgs { }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs { }

    public class UIElement : DependencyObject
    {
        internal readonly Dictionary<string, object> attached = new Dictionary<string, object>();

        public Visibility Visibility { get; set; }
        public System.Windows.Media.Transform RenderTransform { get; set; }

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;

        // The phone's user taps the element.
        public void Tap()
        {
            OnTap();
        }

        // The phone's user drags the element by (x, y).
        public void Drag(double x, double y)
        {
            // One delta is raised and nothing else; the phone raises ManipulationStarted before
            // the deltas and ManipulationCompleted after them.
            if (ManipulationDelta != null)
                ManipulationDelta(this, new ManipulationDeltaEventArgs(new Point(x, y)));
        }

        internal virtual void OnTap()
        {
            if (MouseLeftButtonDown != null)
                MouseLeftButtonDown(this, new MouseButtonEventArgs());
        }
    }

    public class FrameworkElement : UIElement
    {
        internal readonly Dictionary<string, object> names = new Dictionary<string, object>();
        internal readonly List<FrameworkElement> tree = new List<FrameworkElement>();
        private object dataContext;

        public string Name { get; set; }
        public DependencyObject Parent { get; internal set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public object DataContext
        {
            get
            {
                var parent = Parent as FrameworkElement;
                return dataContext ?? (parent == null ? null : parent.DataContext);
            }
            set { dataContext = value; }
        }

        public event RoutedEventHandler Loaded;

        public object FindName(string name)
        {
            object found;
            if (names.TryGetValue(name, out found))
                return found;
            var parent = Parent as FrameworkElement;
            return parent == null ? null : parent.FindName(name);
        }

        internal void RaiseLoaded()
        {
            if (Loaded != null)
                Loaded(this, new RoutedEventArgs());
            foreach (var element in tree)
                element.RaiseLoaded();
        }
    }

    public class ResourceDictionary : Dictionary<object, object> { }

    // A template keeps its XAML; LoadContent builds a new element tree from it.
    public class DataTemplate : DependencyObject
    {
        internal Xaml.Template content;

        public DependencyObject LoadContent()
        {
            return content == null ? null : content.Build();
        }
    }

    public class Application
    {
        internal readonly Dispatcher dispatcher = new Dispatcher();

        public Application()
        {
            Current = this;
            SynchronizationContext.SetSynchronizationContext(dispatcher);
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Xaml.Load(component, resourceLocator);
        }
    }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None, OK, Cancel }

    public static class MessageBox
    {
        // The user's answers to the OK / Cancel questions, taken in turn (OK when none is left),
        // and every message shown, as "caption: text".
        public static Queue<MessageBoxResult> Answers { get; } = new Queue<MessageBoxResult>();
        public static List<string> Shown { get; } = new List<string>();

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Shown.Add(caption + ": " + messageBoxText);
            if (button == MessageBoxButton.OK || Answers.Count == 0)
                return MessageBoxResult.OK;
            return Answers.Dequeue();
        }
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs { }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class GestureEventArgs : RoutedEventArgs { }

    public class ManipulationDelta
    {
        /// <summary>
        /// Has no Scale here; the phone's ManipulationDelta also carries the pinch scale.
        /// </summary>
        public Point Translation { get; internal set; }
    }

    public class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        internal ManipulationDeltaEventArgs(Point translation)
        {
            DeltaManipulation = new ManipulationDelta { Translation = translation };
        }

        public ManipulationDelta DeltaManipulation { get; private set; }
    }
}

namespace System.Windows.Data
{
    using System.Globalization;

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace System.Windows.Threading
{
    // The phone's UI thread: work posted to it runs when a caller runs the dispatcher.
    public sealed class Dispatcher : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        /// <summary>
        /// Returns nothing here; Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            queue.Add(a);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            d(state);
        }

        // Runs the UI thread until `done` holds (false after the timeout), or, without `done`,
        // until nothing has been posted for a fifth of a second.
        public bool Run(Func<bool> done = null, int timeoutMilliseconds = 10000)
        {
            SetSynchronizationContext(this);
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (done == null || !done())
            {
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return false;
                Action next;
                if (queue.TryTake(out next, done == null ? 200 : Math.Min(20, (int)left.TotalMilliseconds) + 1))
                    next();
                else if (done == null)
                    return true;
            }
            return true;
        }
    }

    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get { return timer != null; } }

        public event EventHandler Tick;

        public void Start()
        {
            if (timer != null)
                return;
            // Ticks go to the context that is current at Start, or to thread-pool threads when
            // there is none; Silverlight's timer ticks on the UI thread it was created on.
            var ui = SynchronizationContext.Current ?? new SynchronizationContext();
            timer = new Timer(_ => ui.Post(__ =>
            {
                if (timer != null && Tick != null)
                    Tick(this, EventArgs.Empty);
            }, null), null, Interval, Interval);
        }

        public void Stop()
        {
            if (timer != null)
                timer.Dispose();
            timer = null;
        }
    }
}

namespace System.Windows.Navigation
{
    using Microsoft.Phone.Controls;

    /// <summary>
    /// Only New and Back exist here; the phone's NavigationMode also has Forward, Refresh and
    /// Reset.
    /// </summary>
    public enum NavigationMode { New, Back }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public sealed class NavigationContext
    {
        public NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public sealed class NavigationService
    {
        private readonly PhoneApplicationFrame frame;

        internal NavigationService(PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public Uri Source { get { return frame.Source; } }
        public bool CanGoBack { get { return frame.CanGoBack; } }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }

        public void RemoveBackEntry()
        {
            frame.RemoveBackEntry();
        }
    }
}
