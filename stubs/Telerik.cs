// Stand-in for Telerik's controls for Windows Phone (Telerik.Windows.Controls): windows, busy
// indicators, context menus, list pickers, message boxes, live tiles and the rate reminder, as
// plain objects that record what they are asked.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Telerik.Windows.Controls
{
    public enum PlacementMode { CenterCenter, TopCenter, BottomCenter }

    public class RadWindow : ContentControl
    {
        public bool IsOpen { get; set; }
        public bool IsFullScreen { get; set; }
        public PlacementMode Placement { get; set; }
        public ApplicationBarInfo ApplicationBarInfo { get; set; }
    }

    [ContentProperty("Buttons")]
    public class ApplicationBarInfo : DependencyObject
    {
        public ApplicationBarInfo()
        {
            Buttons = new ButtonCollection(this);
        }

        public Collection<ApplicationBarButton> Buttons { get; private set; }

        public event EventHandler<ApplicationBarButtonClickEventArgs> ButtonClick;

        internal void RaiseButtonClick(ApplicationBarButton button)
        {
            if (ButtonClick != null)
                ButtonClick(this, new ApplicationBarButtonClickEventArgs(button));
        }

        private class ButtonCollection : Collection<ApplicationBarButton>
        {
            private readonly ApplicationBarInfo owner;

            public ButtonCollection(ApplicationBarInfo owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, ApplicationBarButton item)
            {
                item.owner = owner;
                base.InsertItem(index, item);
            }
        }
    }

    public class ApplicationBarButton : DependencyObject
    {
        internal ApplicationBarInfo owner;

        public Uri IconUri { get; set; }
        public string Text { get; set; }

        // The phone's user taps the button.
        public void Tap()
        {
            owner.RaiseButtonClick(this);
        }
    }

    public class ApplicationBarButtonClickEventArgs : EventArgs
    {
        internal ApplicationBarButtonClickEventArgs(ApplicationBarButton button)
        {
            Button = button;
        }

        public ApplicationBarButton Button { get; private set; }
    }

    public enum MessageBoxButtons { OK, OKCancel, YesNo }

    public static class RadMessageBox
    {
        // Shown as the phone's message boxes are: recorded in MessageBox.Shown, as "title: message".
        public static void Show(string title, MessageBoxButtons buttons, string message)
        {
            System.Windows.MessageBox.Shown.Add(title + ": " + message);
        }
    }

    public class RadBusyIndicator : ContentControl
    {
        public bool IsRunning { get; set; }
    }

    public class RadListPicker : ItemsControl
    {
        private int selectedIndex;

        public object Header { get; set; }

        public int SelectedIndex
        {
            get { return Items.Count == 0 ? -1 : selectedIndex; }
            set { selectedIndex = value; }
        }
    }

    public class RadContextMenu : ItemsControl
    {
        public static void SetContextMenu(DependencyObject element, RadContextMenu menu)
        {
            ((UIElement)element).attached["RadContextMenu.ContextMenu"] = menu;
            menu.Parent = element;
        }

        public static RadContextMenu GetContextMenu(DependencyObject element)
        {
            object menu;
            return ((UIElement)element).attached.TryGetValue("RadContextMenu.ContextMenu", out menu) ? (RadContextMenu)menu : null;
        }
    }

    public class ContextMenuItemSelectedEventArgs : EventArgs { }

    public class RadContextMenuItem : ContentControl
    {
        public event EventHandler<ContextMenuItemSelectedEventArgs> Tapped;

        internal override void OnTap()
        {
            if (Tapped != null)
                Tapped(this, new ContextMenuItemSelectedEventArgs());
        }
    }

    public class RadTileData
    {
        public string Title { get; set; }
        public Uri BackgroundImage { get; set; }
    }

    public class RadExtendedTileData : RadTileData
    {
        public string BackTitle { get; set; }
        public Uri BackBackgroundImage { get; set; }
    }

    public static class LiveTileHelper
    {
        // The tiles pinned to the start screen, with the page each one opens.
        public static List<KeyValuePair<RadTileData, Uri>> Tiles { get; } = new List<KeyValuePair<RadTileData, Uri>>();

        public static void CreateOrUpdateTile(RadTileData data, Uri navigationUri)
        {
            Tiles.RemoveAll(tile => tile.Value == navigationUri);
            Tiles.Add(new KeyValuePair<RadTileData, Uri>(data, navigationUri));
        }
    }

    public class RadRateApplicationReminder
    {
        public int RecurrencePerUsageCount { get; set; }
        public bool AllowUsersToSkipFurtherReminders { get; set; }

        public void Notify() { }
    }

    public static class InteractionEffectManager
    {
        public static IList<Type> AllowedTypes { get; } = new List<Type>();
    }
}
