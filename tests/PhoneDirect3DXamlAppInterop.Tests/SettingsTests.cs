/*
 * Exercises the settings page, the portrait and landscape pad-layout pages and the help page.
 * Tests write values into IsolatedStorageSettings, launch the app, tap app-bar buttons and wait
 * with Run for the next page. Keys and Stored are parallel arrays that OpenSettings writes and
 * that Shown and Saved read back in the same order. Each pad key's position is a four-int array
 * whose halves belong to the portrait and landscape pages. Licence.Licensed and the CurrentApp
 * state are static, so the constructor and Dispose reset them around every test, and trial runs
 * check the buy question and the MarketplaceDetailTask count.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DragImage;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using PhoneDirect3DXamlAppInterop.Resources;
using Windows.ApplicationModel.Store;
using Xunit;
using Licence = Microsoft.Phone.Marketplace.LicenseInformation;

namespace PhoneDirect3DXamlAppInterop.Tests
{
    public class SettingsTests : AppTest, IDisposable
    {
        /// <summary>
        /// Setting names without the Setting suffix. Indexes 0 to 6 are the pickers and sliders and
        /// 7 to 17 the check boxes, in the order Shown and Boxes use.
        /// </summary>
        private static readonly string[] Keys = { "ImageSize", "FrameSkip", "CpuSpeed", "CpuBias", "Orient", "Volume", "VcTransparency", "FrameLimit", "ScreenSaver", "Sound", "SIrq", "VideoLight", "VideoBlend", "Bios", "Moga", "Skin", "Analog", "Accell" };
        /// <summary>
        /// Stored[i] is the value for Keys[i], so Moga sits at index 14 and is stored true.
        /// </summary>
        private static readonly object[] Stored = { 2, 3, 1, 2, 1, 100, 50, false, true, false, true, true, true, true, true, true, true, true };
        /// <summary>
        /// Names of the pad's key images, each found with FindName and stored under the name plus
        /// PosSetting.
        /// </summary>
        private static readonly string[] PadKeys = { "PadKey", "XKey", "CKey", "TKey", "SKey", "L1Key", "R1Key", "L2Key", "R2Key", "StKey", "SlKey" };
        /// <summary>
        /// Expected MessageBox entries, built as caption, ": ", text.
        /// </summary>
        private static readonly string BuyQuestion = AppResources.BuyQuestionText + ": " + AppResources.FullVersionText;
        private static readonly string ThankYou = AppResources.ConfirmDonationTittle + ": " + AppResources.ConfirmDonationText;

        public SettingsTests()
        {
            CurrentApp.Reset();
        }

        public void Dispose()
        {
            // Licensing is static, so putting it back to trial keeps a licensed test from leaking
            // into the next one.
            Licence.Licensed = false;
            CurrentApp.Reset();
        }

        [Fact]
        public void Settings_ShowsStoredSettingsAndDoneSavesEveryControlInTrial()
        {
            Options options = OpenSettings();
            int storeShown = MarketplaceDetailTask.Shown;

            // In trial the Moga box shows unchecked although true is stored, and every other
            // control shows its stored value.
            Assert.Equal(Stored.Select((value, i) => Keys[i] == "Moga" ? false : value), Shown(options));
            Assert.True(options.Bios.IsEnabled);
            ChangeEveryControl(options);
            object[] chosen = Shown(options);
            // Button 0 is Done.
            Tap(options, 0);
            Run(() => frame.Content is MainPage);

            Assert.Contains(BuyQuestion, MessageBox.Shown);
            // Done in trial shows the buy question and opens the store detail page once.
            Assert.Equal(storeShown + 1, MarketplaceDetailTask.Shown);
            // The raw settings hold every chosen value, Moga included, yet AppSettings still
            // reports MogaSetting false.
            Assert.Equal(chosen, Saved());
            Assert.False(new AppSettings().MogaSetting);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PadLayout_PlacesDragsAndSavesItsOwnPositions(bool landscape)
        {
            Licence.Licensed = true;
            PhoneApplicationPage pad = DraggedPad(landscape);
            // Portrait positions live at indexes 0 and 1, landscape positions at 2 and 3.
            int at = landscape ? 2 : 0;

            Assert.Same(pad, frame.Content);
            Assert.True(pad.ApplicationBar.IsVisible);
            for (int k = 0; k < PadKeys.Length; k++)
                Assert.Same(Key(pad, k).translate, Key(pad, k).RenderTransform);
            Tap(pad, 0);
            Run(() => frame.Content is Options);

            for (int k = 0; k < PadKeys.Length; k++)
            {
                // Each key is placed at its stored position, and the saved array adds the drag
                // only to this page's half. For example, landscape with k = 2 has Pos {102, 202,
                // 302, 402} and a drag of (3, -2), giving placed {302, 402} and saved {102, 202,
                // 305, 400}.
                Assert.Equal(new[] { Pos(k)[at], Pos(k)[at + 1] }, Placed(pad, k));
                int[] expected = Pos(k);
                expected[at] += k + 1;
                expected[at + 1] -= k;
                Assert.Equal(expected, SavedPos(k));
            }
        }

        [Fact]
        public void Help_ShowsTextsDonateAsksTheStoreAndBackReturnsToMainPage()
        {
            MainPage page = Launch();
            // With false, the purchase is requested but, as the checks show, nothing is fulfilled
            // and no thanks appear.
            CurrentApp.AddProduct("onedonation", ProductType.Durable, false);
            Tap(page, 1);
            Run(() => frame.Content is PivotPage1);
            var help = (PivotPage1)frame.Content;

            // Each named text block on the help pivot must carry text.
            Assert.All(new[] { "DonateText", "header1", "text1", "header2", "text2", "header3", "text3", "AboutText", "FaqText", "FaqText2" }, name => Assert.NotEmpty(((TextBlock)help.FindName(name)).Text));
            help.btnDonateOne.Tap();
            Run();
            Assert.Equal(new[] { "onedonation" }, CurrentApp.PurchaseRequests);
            Assert.Empty(CurrentApp.Fulfilled);
            Assert.DoesNotContain(ThankYou, MessageBox.Shown);

            frame.PressBackKey();
            Run(() => frame.Content is MainPage);
            // Back from help returns to the main page with reload=true in the address.
            Assert.Equal("/MainPage.xaml?reload=true", frame.Source.OriginalString);
        }

        [Fact]
        public void Settings_LicensedDone_KeepsMogaWithoutTheBuyQuestion()
        {
            Licence.Licensed = true;
            Options options = OpenSettings();
            // When licensed, Moga shows its stored true.
            Assert.Equal(Stored, Shown(options));
            Tap(options, 0);
            Run(() => frame.Content is MainPage);

            // Done with nothing changed leaves every value as stored.
            Assert.Equal(Stored, Saved());
            Assert.DoesNotContain(BuyQuestion, MessageBox.Shown);
        }

        [Fact]
        public void Settings_Cancel_GoesBackAndChangesNothing()
        {
            Options options = OpenSettings();
            ChangeEveryControl(options);
            // Button 1 cancels, so the changes made by ChangeEveryControl must not reach storage.
            Tap(options, 1);
            Run(() => frame.Content is MainPage);

            Assert.Equal(Stored, Saved());
        }

        [Theory]
        [InlineData(false, MessageBoxResult.OK)]
        [InlineData(false, MessageBoxResult.Cancel)]
        [InlineData(true, MessageBoxResult.OK)]
        [InlineData(true, MessageBoxResult.Cancel)]
        public void PadLayout_TrialDone_AsksToBuyThenSavesNoDragOrPutsTheDefaultsBack(bool landscape, MessageBoxResult answer)
        {
            // Read before this test writes any Pos values, so it holds what AppSettings gives for
            // the positions at that point.
            int[][] defaults = Defaults();
            int storeShown = MarketplaceDetailTask.Shown;
            PhoneApplicationPage pad = DraggedPad(landscape);
            // The queued answer is returned for the buy question that Done shows.
            MessageBox.Answers.Enqueue(answer);
            Tap(pad, 0);
            Run(() => frame.Content is Options);

            Assert.Contains(BuyQuestion, MessageBox.Shown);
            bool toStore = answer == MessageBoxResult.OK;
            Assert.Equal(storeShown + (toStore ? 1 : 0), MarketplaceDetailTask.Shown);
            // OK opens the store and keeps the stored positions without the drag. Cancel writes
            // this page's half back to the defaults and places the keys there.
            if (toStore)
                AssertStored();
            else
                AssertDefaults(pad, defaults, landscape);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PadLayout_Defaults_WritesAndPlacesTheDefaultPositions(bool landscape)
        {
            int[][] defaults = Defaults();
            PhoneApplicationPage pad = DraggedPad(landscape);
            // Button 2 writes the default positions and keeps the pad page open.
            Tap(pad, 2);
            Run();

            Assert.Same(pad, frame.Content);
            AssertDefaults(pad, defaults, landscape);
            // The drag offsets are cleared as well.
            Assert.All(PadKeys.Select((name, k) => Key(pad, k).translate), t => Assert.True(t.X == 0 && t.Y == 0));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PadLayout_Cancel_GoesBackAndSavesNothing(bool landscape)
        {
            Licence.Licensed = true;
            PhoneApplicationPage pad = DraggedPad(landscape);
            Tap(pad, 1);
            Run(() => frame.Content is Options);

            // A licensed cancel leaves every key at its full Pos(k).
            AssertStored();
        }

        [Fact]
        public void Help_DonatePaid_ShowsTheThankYou()
        {
            MainPage page = Launch();
            CurrentApp.AddProduct("onedonation", ProductType.Durable, true);
            Tap(page, 1);
            Run(() => frame.Content is PivotPage1);
            ((PivotPage1)frame.Content).btnDonateOne.Tap();
            Run();

            // With true, the product is fulfilled and the thank-you is shown.
            Assert.Equal(new[] { "onedonation" }, CurrentApp.Fulfilled);
            Assert.Contains(ThankYou, MessageBox.Shown);
        }

        // The settings page, opened from the main page on the stored settings.
        private Options OpenSettings()
        {
            // Values are written before Launch so the settings page reads them when it opens.
            for (int i = 0; i < Keys.Length; i++)
                IsolatedStorageSettings.ApplicationSettings[Keys[i] + "Setting"] = Stored[i];
            MainPage page = Launch();
            Tap(page, 0);
            Run(() => frame.Content is Options);
            return (Options)frame.Content;
        }

        private PhoneApplicationPage OpenPad(bool landscape)
        {
            // The pad buttons sit in the stack panel inside the scroll viewer that is the content
            // panel's first child; the first button opens portrait and the second landscape.
            var panel = (StackPanel)((ScrollViewer)OpenSettings().ContentPanel.Children[0]).Content;
            panel.Children.OfType<Button>().ElementAt(landscape ? 1 : 0).Tap();
            Type type = landscape ? typeof(VirtualControlLandscapeSetup) : typeof(VirtualControlSetup);
            // Compares the exact type, so only the requested pad page ends the wait.
            Run(() => frame.Content != null && frame.Content.GetType() == type);
            return (PhoneApplicationPage)frame.Content;
        }

        // A pad page on stored positions, every key dragged, its app bar shown with back.
        private PhoneApplicationPage DraggedPad(bool landscape)
        {
            for (int k = 0; k < PadKeys.Length; k++)
                IsolatedStorageSettings.ApplicationSettings[PadKeys[k] + "PosSetting"] = Pos(k);
            PhoneApplicationPage pad = OpenPad(landscape);
            for (int k = 0; k < PadKeys.Length; k++)
                Key(pad, k).Drag(k + 1, -k);
            frame.PressBackKey();
            Run();
            return pad;
        }

        /// <summary>
        /// Index into the page's app-bar buttons. On the main page 0 opens settings and 1 opens
        /// help; on settings and pad pages 0 is Done and 1 cancels, and on the pad 2 writes the
        /// defaults.
        /// </summary>
        private static void Tap(PhoneApplicationPage page, int button)
        {
            ((ApplicationBarIconButton)page.ApplicationBar.Buttons[button]).Tap();
        }

        private static object[] Shown(Options o)
        {
            // Slider values are cast to int, dropping any fraction, and the order matches Keys.
            var values = new object[] { o.ImageSize.SelectedIndex, o.FrameSkip.SelectedIndex, o.CpuSpeed.SelectedIndex, o.CpuBias.SelectedIndex, o.OrientSetting.SelectedIndex, (int)o.Volume.Value, (int)o.VCTransparency.Value };
            // IsChecked.Value throws if a box is in the null state.
            return values.Concat(Boxes(o).Select(box => (object)box.IsChecked.Value)).ToArray();
        }

        private static CheckBox[] Boxes(Options o)
        {
            return new[] { o.FrameLimit, o.ScreenSaver, o.SoundSettings, o.SoundIRQ, o.videoLight, o.videoBlend, o.Bios, o.Moga, o.Skin, o.Analog, o.Accell };
        }

        private static void ChangeEveryControl(Options o)
        {
            foreach (var picker in new[] { o.ImageSize, o.FrameSkip, o.CpuSpeed, o.CpuBias, o.OrientSetting })
                picker.SelectedIndex = (picker.SelectedIndex + 1) % picker.Items.Count;
            // Slider values 7 and 9 differ from the stored 100 and 50.
            o.Volume.Value = 7;
            o.VCTransparency.Value = 9;
            foreach (CheckBox box in Boxes(o))
                box.Tap();
        }

        private static object[] Saved()
        {
            // Reads the raw settings rather than AppSettings, so it sees exactly what was written.
            return Keys.Select(key => IsolatedStorageSettings.ApplicationSettings[key + "Setting"]).ToArray();
        }

        private static int[][] Defaults()
        {
            // One position array per pad key, in PadKeys order.
            return PadKeys.Select((name, k) => SavedPos(k)).ToArray();
        }

        private static void AssertStored()
        {
            Assert.All(Enumerable.Range(0, PadKeys.Length), k => Assert.Equal(Pos(k), SavedPos(k)));
        }

        private static int[] Pos(int k)
        {
            // Values differ per key so a swapped key shows: 0 and 1 are portrait left and top, 2
            // and 3 landscape left and top.
            return new[] { 100 + k, 200 + k, 300 + k, 400 + k };
        }

        private static int[] SavedPos(int k)
        {
            // Reads the AppSettings property named after the key through reflection, on a new
            // AppSettings each call.
            return (int[])typeof(AppSettings).GetProperty(PadKeys[k] + "PosSetting").GetValue(new AppSettings());
        }

        private static DraggableImage Key(PhoneApplicationPage pad, int k)
        {
            return (DraggableImage)pad.FindName(PadKeys[k]);
        }

        private static int[] Placed(PhoneApplicationPage pad, int k)
        {
            // Canvas left and top, cast to int.
            return new[] { (int)Canvas.GetLeft(Key(pad, k)), (int)Canvas.GetTop(Key(pad, k)) };
        }

        // Each key: its own page's half (portrait 0, 1; landscape 2, 3) at the default, placed there.
        private static void AssertDefaults(PhoneApplicationPage pad, int[][] defaults, bool landscape)
        {
            int at = landscape ? 2 : 0;
            for (int k = 0; k < PadKeys.Length; k++)
            {
                int[] expected = Pos(k);
                // Copies only this page's two values from the defaults, so the other half must
                // keep Pos(k). For example, landscape with k = 0 expects {100, 200, d[2], d[3]}.
                Array.Copy(defaults[k], at, expected, at, 2);
                Assert.Equal(expected, SavedPos(k));
                Assert.Equal(new[] { defaults[k][at], defaults[k][at + 1] }, Placed(pad, k));
            }
        }
    }
}
