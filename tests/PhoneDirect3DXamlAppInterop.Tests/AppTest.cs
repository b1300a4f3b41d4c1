/*
 * Gives each UI test a freshly built app in a known state, plus the helpers to drive it. The
 * constructor wipes the files at the root of the isolated store and the app settings. It empties
 * the message-box answer queue and the record of shown boxes, marks the app unlicensed and unsets
 * the SD card and OneDrive folders, and only then builds App. Tests act on pages through the root
 * frame and call Run after each step that queues work, with ShowInternal and ShowSDCard building
 * on Launch. Parallel runs are turned off for the assembly because every test resets this
 * process-wide state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Xml.Serialization;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using PhoneDirect3DXamlAppInterop;
using Telerik.Windows.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhoneDirect3DXamlAppInterop.Tests
{
    // Each test starts the app anew on an empty local folder, no SD card and no OneDrive.
    public abstract class AppTest
    {
        protected readonly App app;
        protected readonly PhoneApplicationFrame frame;
        /// <summary>
        /// The app's own user store, so tests can plant files for it and check the ones it writes.
        /// </summary>
        protected readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

        protected AppTest()
        {
            // GetFileNames with no pattern lists only the root of the store, so folders are left
            // in place.
            foreach (string file in store.GetFileNames())
                store.DeleteFile(file);
            IsolatedStorageSettings.ApplicationSettings.Clear();
            MessageBox.Answers.Clear();
            MessageBox.Shown.Clear();
            Microsoft.Phone.Marketplace.LicenseInformation.Licensed = false;
            Environment.SetEnvironmentVariable("SDCARD_DIR", null);
            Environment.SetEnvironmentVariable("ONEDRIVE_DIR", null);
            // Built last, so the app starts from the cleared storage, settings and environment.
            app = new App();
            frame = app.RootFrame;
        }

        // A licensed app past its first run: the main page does not jump to the help page.
        protected void License()
        {
            Microsoft.Phone.Marketplace.LicenseInformation.Licensed = true;
            new AppSettings().FirstRunSetting = false;
        }

        // Launches the app as the phone does; the trial's help page, when it comes, is left with back.
        protected MainPage Launch(string query = "")
        {
            frame.Navigate(new Uri("/MainPage.xaml" + query, UriKind.Relative));
            Run();
            // Back leaves the help page, and the second Run lets that navigation finish before the
            // frame's content is read.
            if (frame.Content is PivotPage1)
            {
                frame.PressBackKey();
                Run();
            }
            // Null when the launch ends on some other page.
            return frame.Content as MainPage;
        }

        protected MainPage ShowInternal()
        {
            MainPage page = Launch();
            page.btn_Internal.Tap();
            // The list being set with the button enabled again marks the end of the load; index 1
            // is the panorama item that holds the ROM list.
            Run(() => page.RomList.ItemsSource != null && page.btn_Internal.IsEnabled);
            page.PanoramaPage.SelectedIndex = 1;
            return page;
        }

        protected MainPage ShowSDCard(string card)
        {
            // Must be set before Launch; the app then reads this plain folder as the card.
            Environment.SetEnvironmentVariable("SDCARD_DIR", card);
            MainPage page = Launch();
            page.btn_SDCard.Tap();
            Run(() => page.RomList.ItemsSource != null && page.btn_SDCard.IsEnabled);
            page.PanoramaPage.SelectedIndex = 1;
            return page;
        }

        protected List<GameDesc> SavedRecent()
        {
            // FileMode.Open makes this throw if the app has not yet written recentRoms.xml.
            using (var stream = store.OpenFile("recentRoms.xml", FileMode.Open))
                return (List<GameDesc>)new XmlSerializer(typeof(List<GameDesc>)).Deserialize(stream);
        }

        protected void Run(Func<bool> until = null)
        {
            Assert.True(frame.Dispatcher.Run(until), "the UI thread did not get there");
        }

        protected void WriteLocal(string name, int size)
        {
            // FileMode.Create replaces any file of that name; the content is size zero bytes, so
            // only the name and length count.
            using (var stream = store.OpenFile(name, FileMode.Create))
                stream.Write(new byte[size], 0, size);
        }

        // The button that a list's template makes for an item, as the list shows it.
        protected static Button ItemButton(LongListSelector list, GameDesc item)
        {
            // LoadContent builds a new button on each call, not the one on screen, so tapping it
            // runs the list's own template code for that item.
            var button = (Button)list.ItemTemplate.LoadContent();
            button.DataContext = item;
            return button;
        }

        protected static void TapContextItem(Button button, string content)
        {
            // Single fails the test unless exactly one menu item has this label.
            RadContextMenu.GetContextMenu(button).Items.Cast<RadContextMenuItem>().Single(i => (string)i.Content == content).Tap();
        }

        protected static List<GameDesc> Listed(LongListSelector list)
        {
            // ItemsSource holds groups, which are flattened in group order; empty groups add
            // nothing.
            return list.ItemsSource.Cast<IEnumerable>().SelectMany(group => group.Cast<GameDesc>()).ToList();
        }

        protected static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
