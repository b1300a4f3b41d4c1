// Stand-in for the Windows Phone SDK (Microsoft.Phone): the frame that navigates between pages,
// pages, panorama, pivot and lists, the application bar, the system tray, the marketplace task,
// device status and the application settings, plus the Live SDK's sign-in button.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Live;
using Microsoft.Phone.Shell;
using PhoneStandIn;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }

    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            Orientation = orientation;
        }

        public PageOrientation Orientation { get; private set; }
    }

    /// <summary>
    /// Carries no IsLocked here; the phone's ObscuredEventArgs tells whether the lock screen caused
    /// the event.
    /// </summary>
    public class ObscuredEventArgs : EventArgs { }

    public class PhoneApplicationPage : UserControl
    {
        public ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public PageOrientation Orientation { get; set; }

        public event EventHandler<CancelEventArgs> BackKeyPress;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }

        internal void RaiseBackKeyPress(CancelEventArgs e)
        {
            if (BackKeyPress != null)
                BackKeyPress(this, e);
        }

        /// <summary>
        /// Turns the page to any orientation without consulting SupportedOrientations; the phone
        /// turns a page only to orientations it supports.
        /// </summary>
        internal void RaiseOrientationChanged(PageOrientation orientation)
        {
            Orientation = orientation;
            if (OrientationChanged != null)
                OrientationChanged(this, new OrientationChangedEventArgs(orientation));
        }
    }

    // The phone: navigation runs on the UI thread, as on the phone, after the caller's handler.
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<KeyValuePair<Uri, PhoneApplicationPage>> backStack = new Stack<KeyValuePair<Uri, PhoneApplicationPage>>();
        private readonly NavigationService service;

        public PhoneApplicationFrame()
        {
            service = new NavigationService(this);
        }

        public Uri Source { get; private set; }
        public bool CanGoBack { get { return backStack.Count > 0; } }

        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => Show(source, null));
            return true;
        }

        public void GoBack()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (CanGoBack)
                {
                    var entry = backStack.Pop();
                    Show(entry.Key, entry.Value);
                }
            });
        }

        /// <summary>
        /// Returns nothing here; the phone's RemoveBackEntry returns the removed JournalEntry.
        /// </summary>
        public void RemoveBackEntry()
        {
            if (CanGoBack)
                backStack.Pop();
        }

        // The phone's user presses the back key.
        public void PressBackKey()
        {
            var e = new CancelEventArgs();
            ((PhoneApplicationPage)Content).RaiseBackKeyPress(e);
            // With an empty back stack the phone closes the app; here the press ends with nothing
            // done.
            if (!e.Cancel && CanGoBack)
                GoBack();
        }

        // Something covers the app (the lock screen, a call), or leaves it again.
        public void Obscure(bool obscured)
        {
            if (obscured && Obscured != null)
                Obscured(this, new ObscuredEventArgs());
            else if (!obscured && Unobscured != null)
                Unobscured(this, EventArgs.Empty);
        }

        // The phone's user turns the phone.
        public void Turn(PageOrientation orientation)
        {
            ((PhoneApplicationPage)Content).RaiseOrientationChanged(orientation);
        }

        private void Show(Uri uri, PhoneApplicationPage back)
        {
            string[] parts = uri.OriginalString.Split(new[] { '?' }, 2);
            var page = back;
            if (page == null)
            {
                page = (PhoneApplicationPage)Xaml.Create(parts[0].TrimStart('/'));
                var query = new Dictionary<string, string>();
                foreach (var pair in (parts.Length > 1 ? parts[1] : "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] keyValue = pair.Split(new[] { '=' }, 2);
                    query[Uri.UnescapeDataString(keyValue[0])] = keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1]) : "";
                }
                page.NavigationContext = new NavigationContext(query);
                page.NavigationService = service;
            }
            var mode = back == null ? NavigationMode.New : NavigationMode.Back;
            var old = Content as PhoneApplicationPage;
            var oldSource = Source;
            Source = uri;
            if (old != null)
            {
                // No OnNavigatingFrom call comes before this, so a page can't cancel leaving; the
                // phone calls it first with cancellable arguments.
                old.OnNavigatedFrom(new NavigationEventArgs(page, uri, mode));
                if (back == null)
                    backStack.Push(new KeyValuePair<Uri, PhoneApplicationPage>(oldSource, old));
            }
            Content = page;
            page.OnNavigatedTo(new NavigationEventArgs(page, uri, mode));
            page.RaiseLoaded();
        }
    }

    public class Panorama : ItemsControl
    {
        // Settable here: the phone's user swipes to an item.
        public int SelectedIndex { get; set; }
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class Pivot : ItemsControl { }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class LongListSelector : Control
    {
        public IList ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public bool IsGroupingEnabled { get; set; }
        public object SelectedItem { get; set; }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum ApplicationBarMode { Default, Minimized }

    public class ApplicationBar
    {
        /// <summary>
        /// No limit here; the phone's application bar throws when a fifth icon button is added.
        /// </summary>
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public ApplicationBarMode Mode { get; set; }
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        // The phone's user taps the item.
        public void Tap()
        {
            if (IsEnabled && Click != null)
                Click(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public ApplicationBarIconButton(Uri iconUri)
        {
            IconUri = iconUri;
        }

        public Uri IconUri { get; set; }
    }

    public static class SystemTray
    {
        public static bool IsVisible { get; set; }
    }

    public enum IdleDetectionMode { Enabled, Disabled }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    // Opens the app's page in the store: here it only counts how often it was asked.
    public class MarketplaceDetailTask
    {
        public static int Shown { get; private set; }

        public void Show()
        {
            Shown++;
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        /// <summary>
        /// Reports the managed heap size only, where the phone reports the app's whole memory use.
        /// </summary>
        public static long ApplicationCurrentMemoryUsage { get { return GC.GetTotalMemory(false); } }
        /// <summary>
        /// Fixed here; on the phone the limit depends on the device.
        /// </summary>
        public static long ApplicationMemoryUsageLimit { get { return 150L * 1024 * 1024; } }
    }
}

namespace Microsoft.Live.Controls
{
    // Signs in when tapped: connected to the folder ONEDRIVE_DIR names, else no session.
    public class SignInButton : Control
    {
        public event EventHandler<LiveConnectSessionChangedEventArgs> SessionChanged;

        internal override void OnTap()
        {
            string root = Environment.GetEnvironmentVariable("ONEDRIVE_DIR");
            bool connected = !string.IsNullOrEmpty(root) && Directory.Exists(root);
            if (SessionChanged != null)
                SessionChanged(this, connected
                    ? new LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus.Connected, new LiveConnectSession(root))
                    : new LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus.NotConnected, null));
        }
    }
}

namespace System.IO.IsolatedStorage
{
    // The app's settings, kept in the isolated store.
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (applicationSettings == null)
                {
                    applicationSettings = new IsolatedStorageSettings();
                    var store = IsolatedStorageFile.GetUserStoreForApplication();
                    if (store.FileExists(FileName))
                    {
                        using (var stream = store.OpenFile(FileName, FileMode.Open))
                        {
                            foreach (var item in XDocument.Load(stream).Root.Elements())
                            {
                                var type = Type.GetType((string)item.Attribute("type"));
                                // Only int[] and the types Convert.ChangeType handles are read
                                // back; the phone's settings store any type that its data-contract
                                // serializer handles.
                                applicationSettings.values[(string)item.Attribute("key")] = type == typeof(int[])
                                    ? item.Value.Split(',').Select(int.Parse).ToArray()
                                    : Convert.ChangeType(item.Value, type, CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
                return applicationSettings;
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public void Clear()
        {
            values.Clear();
        }

        /// <summary>
        /// Settings reach disk only through Save here; the phone's settings are also saved when the
        /// app closes.
        /// </summary>
        public void Save()
        {
            var root = new XElement("settings", values.Select(pair => new XElement("setting",
                new XAttribute("key", pair.Key),
                new XAttribute("type", pair.Value.GetType().FullName),
                pair.Value is int[] ? string.Join(",", (int[])pair.Value) : Convert.ToString(pair.Value, CultureInfo.InvariantCulture))));
            using (var stream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(FileName, FileMode.Create))
                root.Save(stream);
        }
    }
}
