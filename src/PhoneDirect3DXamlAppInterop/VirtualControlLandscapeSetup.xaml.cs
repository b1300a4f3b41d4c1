/*
 * Lets the user rearrange eleven on-screen control images on a canvas and save their positions in
 * AppSettings. On load, each image is placed from elements 2 and 3 of its position array, which
 * are used as canvas left and top. Each image's translate offset holds how far it has moved from
 * that saved spot. Done adds those offsets into the stored arrays, Defaults writes fixed
 * coordinates and zeroes the offsets, and Cancel leaves the settings alone. The application bar
 * starts hidden, and the first Back press shows it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using System.Xml.Serialization;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using PhoneDirect3DXamlAppInterop.Resources;

namespace PhoneDirect3DXamlAppInterop
{
    public partial class VirtualControlLandscapeSetup : PhoneApplicationPage
    {
        /// <summary>
        /// Shared by the Loaded, Done and Defaults handlers; every position is read from and
        /// written back through this instance.
        /// </summary>
        AppSettings settings = new AppSettings();
        LicenseInformation licence;
        /// <summary>
        /// Starts true and is overwritten once in the constructor, so the licence state is read
        /// only when the page is built.
        /// </summary>
        bool trialMode=true;

        public VirtualControlLandscapeSetup()
        {
            InitializeComponent();

            // The bar is built in code with its menu disabled and half opacity, so only its three
            // icon buttons are available.
            ApplicationBar = new ApplicationBar();
            ApplicationBar.IsMenuEnabled = false;
            // Hidden at first so the canvas is clear while the user drags; the Back key handler or
            // nothing else in this page makes it visible.
            ApplicationBar.IsVisible = false;
            ApplicationBar.Opacity = 0.50;
            ApplicationBar.Mode = ApplicationBarMode.Default;

            ApplicationBarIconButton appBarDoneButton =
                new ApplicationBarIconButton(new Uri("/Assets/check.png", UriKind.Relative));
            appBarDoneButton.Text = AppResources.DoneButtonText;
            appBarDoneButton.Click += new EventHandler(doneButton_Click);

            ApplicationBarIconButton appBarCancelButton =
                new ApplicationBarIconButton(new Uri("/Assets/cancel.png", UriKind.Relative));
            appBarCancelButton.Text = AppResources.CancelText;
            appBarCancelButton.Click += new EventHandler(cancelButton_Click);

            ApplicationBarIconButton appBarDefaultButton =
                new ApplicationBarIconButton(new Uri("/Assets/sync.png", UriKind.Relative));
            appBarDefaultButton.Text = AppResources.DefaultsButtonText;
            appBarDefaultButton.Click += new EventHandler(defaultButton_Click);

            // Buttons appear on the bar in the order they are added: Done, Cancel, Defaults.
            ApplicationBar.Buttons.Add(appBarDoneButton);
            ApplicationBar.Buttons.Add(appBarCancelButton);
            ApplicationBar.Buttons.Add(appBarDefaultButton);

            BackKeyPress += new EventHandler<CancelEventArgs>(VirtualControlSetup_BackKeyPress);
            Loaded += new RoutedEventHandler(VirtualControlSetup_Loaded);

            // IsTrial is checked here, so a purchase made while the page is open does not change
            // trialMode until the page is created again.
            licence=new LicenseInformation();
            trialMode=licence.IsTrial();
        }

        /// <summary>
        /// Runs when the page is loaded: applies the optional skin, then moves each image to its
        /// saved left and top.
        /// </summary>
        void VirtualControlSetup_Loaded(object sender, RoutedEventArgs e)
        {

            // When SkinSetting is true, each image gets an alternate asset, the page background
            // turns black and the title text white; otherwise the images and colours set in XAML
            // stay.
            if (settings.SkinSetting)
            {
                PadKey.Source = new BitmapImage(new Uri("assets/dpadw.png", UriKind.Relative));
                XKey.Source = new BitmapImage(new Uri("assets/buttonxw.png", UriKind.Relative));
                CKey.Source = new BitmapImage(new Uri("assets/buttoncw.png", UriKind.Relative));
                SKey.Source = new BitmapImage(new Uri("assets/buttonsw.png", UriKind.Relative));
                TKey.Source = new BitmapImage(new Uri("assets/buttontw.png", UriKind.Relative));
                L1Key.Source = new BitmapImage(new Uri("assets/buttonl1w.png", UriKind.Relative));
                R1Key.Source = new BitmapImage(new Uri("assets/buttonr1w.png", UriKind.Relative));
                L2Key.Source = new BitmapImage(new Uri("assets/buttonl2w.png", UriKind.Relative));
                R2Key.Source = new BitmapImage(new Uri("assets/buttonr2w.png", UriKind.Relative));
                StKey.Source = new BitmapImage(new Uri("assets/stbuttonw.png", UriKind.Relative));
                SlKey.Source = new BitmapImage(new Uri("assets/slbuttonw.png", UriKind.Relative));
                LayoutRoot.Background = new SolidColorBrush(Colors.Black);
                tittletext.Foreground = new SolidColorBrush(Colors.White);
            }
            // Element 2 of each array is used as the canvas left and element 3 as the top; index 2
            // or 3 failing would throw if an array has fewer than four entries.
            Canvas.SetLeft(PadKey, settings.PadKeyPosSetting[2]);
            Canvas.SetLeft(XKey, settings.XKeyPosSetting[2]);
            Canvas.SetLeft(CKey, settings.CKeyPosSetting[2]);
            Canvas.SetLeft(SKey, settings.SKeyPosSetting[2]);
            Canvas.SetLeft(TKey, settings.TKeyPosSetting[2]);
            Canvas.SetLeft(L1Key, settings.L1KeyPosSetting[2]);
            Canvas.SetLeft(R1Key, settings.R1KeyPosSetting[2]);
            Canvas.SetLeft(L2Key, settings.L2KeyPosSetting[2]);
            Canvas.SetLeft(R2Key, settings.R2KeyPosSetting[2]);
            Canvas.SetLeft(StKey, settings.StKeyPosSetting[2]);
            Canvas.SetLeft(SlKey, settings.SlKeyPosSetting[2]);

            Canvas.SetTop(PadKey, settings.PadKeyPosSetting[3]);
            Canvas.SetTop(XKey, settings.XKeyPosSetting[3]);
            Canvas.SetTop(CKey, settings.CKeyPosSetting[3]);
            Canvas.SetTop(SKey, settings.SKeyPosSetting[3]);
            Canvas.SetTop(TKey, settings.TKeyPosSetting[3]);
            Canvas.SetTop(L1Key, settings.L1KeyPosSetting[3]);
            Canvas.SetTop(R1Key, settings.R1KeyPosSetting[3]);
            Canvas.SetTop(L2Key, settings.L2KeyPosSetting[3]);
            Canvas.SetTop(R2Key, settings.R2KeyPosSetting[3]);
            Canvas.SetTop(StKey, settings.StKeyPosSetting[3]);
            Canvas.SetTop(SlKey, settings.SlKeyPosSetting[3]);
        }

      
        /// <summary>
        /// The first Back press while the bar is hidden shows it and cancels navigation. Once the
        /// bar is visible, Back navigates away as usual without saving anything.
        /// </summary>
        void VirtualControlSetup_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (!ApplicationBar.IsVisible) { ApplicationBar.IsVisible = true; e.Cancel = true; }
        }

        /// <summary>
        /// Saves the dragged positions and returns to the previous page, except in trial mode,
        /// where nothing dragged is saved.
        /// </summary>
        private void doneButton_Click(object sender, EventArgs e)
        {
            // In trial mode the user is asked to buy. OK opens the app's store detail page; any
            // other answer resets every position to the defaults. Either way the page then goes
            // back.
            if (trialMode)
            {
                MessageBoxResult result = MessageBox.Show(AppResources.FullVersionText, AppResources.BuyQuestionText, MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                    marketplaceDetailTask.Show();
                }
                else
                {
                    // This saves the default positions to settings, not just on screen, before
                    // GoBack runs below.
                    defaultButton_Click(sender, e);
                }

            }
            else
            {
                // Each saved position gets the drag offset added. Example: a saved left of 10 and
                // a translate X of 37.6 give 10 + 37 = 47, because the cast truncates toward zero;
                // a translate of -12.9 adds -12.
                var tempPadKeyPosSetting = settings.PadKeyPosSetting;
                tempPadKeyPosSetting[2] += (int)PadKey.translate.X;
                tempPadKeyPosSetting[3] += (int)PadKey.translate.Y;
                // The array is written back through the property setter, so the change goes
                // through AppSettings instead of relying on the returned array being the stored
                // one.
                settings.PadKeyPosSetting = tempPadKeyPosSetting;

                var tempXKeyPosSetting = settings.XKeyPosSetting;
                tempXKeyPosSetting[2] += (int)XKey.translate.X;
                tempXKeyPosSetting[3] += (int)XKey.translate.Y;
                settings.XKeyPosSetting = tempXKeyPosSetting;

                var tempCKeyPosSetting = settings.CKeyPosSetting;
                tempCKeyPosSetting[2] += (int)CKey.translate.X;
                tempCKeyPosSetting[3] += (int)CKey.translate.Y;
                settings.CKeyPosSetting = tempCKeyPosSetting;

                var tempTKeyPosSetting = settings.TKeyPosSetting;
                tempTKeyPosSetting[2] += (int)TKey.translate.X;
                tempTKeyPosSetting[3] += (int)TKey.translate.Y;
                settings.TKeyPosSetting = tempTKeyPosSetting;

                var tempSKeyPosSetting = settings.SKeyPosSetting;
                tempSKeyPosSetting[2] += (int)SKey.translate.X;
                tempSKeyPosSetting[3] += (int)SKey.translate.Y;
                settings.SKeyPosSetting = tempSKeyPosSetting;

                var tempL1KeyPosSetting = settings.L1KeyPosSetting;
                tempL1KeyPosSetting[2] += (int)L1Key.translate.X;
                tempL1KeyPosSetting[3] += (int)L1Key.translate.Y;
                settings.L1KeyPosSetting = tempL1KeyPosSetting;

                var tempR1KeyPosSetting = settings.R1KeyPosSetting;
                tempR1KeyPosSetting[2] += (int)R1Key.translate.X;
                tempR1KeyPosSetting[3] += (int)R1Key.translate.Y;
                settings.R1KeyPosSetting = tempR1KeyPosSetting;

                var tempL2KeyPosSetting = settings.L2KeyPosSetting;
                tempL2KeyPosSetting[2] += (int)L2Key.translate.X;
                tempL2KeyPosSetting[3] += (int)L2Key.translate.Y;
                settings.L2KeyPosSetting = tempL2KeyPosSetting;

                var tempR2KeyPosSetting = settings.R2KeyPosSetting;
                tempR2KeyPosSetting[2] += (int)R2Key.translate.X;
                tempR2KeyPosSetting[3] += (int)R2Key.translate.Y;
                settings.R2KeyPosSetting = tempR2KeyPosSetting;

                var tempStKeyPosSetting = settings.StKeyPosSetting;
                tempStKeyPosSetting[2] += (int)StKey.translate.X;
                tempStKeyPosSetting[3] += (int)StKey.translate.Y;
                settings.StKeyPosSetting = tempStKeyPosSetting;

                var tempSlKeyPosSetting = settings.SlKeyPosSetting;
                tempSlKeyPosSetting[2] += (int)SlKey.translate.X;
                tempSlKeyPosSetting[3] += (int)SlKey.translate.Y;
                settings.SlKeyPosSetting = tempSlKeyPosSetting;
            }

            // Reached on every path through this method, including a trial user who chose to buy.
            NavigationService.GoBack();

        }

        /// <summary>
        /// Writes fixed left and top values into elements 2 and 3 of every position array, keeps
        /// any other elements as they were, then moves the images there at once.
        /// </summary>
        private void defaultButton_Click(object sender, EventArgs e)
        {
            var tempPadKeyPosSetting = settings.PadKeyPosSetting;
            // Example: the pad goes to left 10, top 250; the shoulder controls sit at top 20 and
            // 70 near the left and right edges.
            tempPadKeyPosSetting[2] = 10;
            tempPadKeyPosSetting[3] = 250;
            settings.PadKeyPosSetting = tempPadKeyPosSetting;

            var tempXKeyPosSetting = settings.XKeyPosSetting;
            tempXKeyPosSetting[2] = 635;
            tempXKeyPosSetting[3] = 390;
            settings.XKeyPosSetting = tempXKeyPosSetting;

            var tempCKeyPosSetting = settings.CKeyPosSetting;
            tempCKeyPosSetting[2] = 705;
            tempCKeyPosSetting[3] = 325;
            settings.CKeyPosSetting = tempCKeyPosSetting;

            var tempTKeyPosSetting = settings.TKeyPosSetting;
            tempTKeyPosSetting[2] = 635;
            tempTKeyPosSetting[3] = 255;
            settings.TKeyPosSetting = tempTKeyPosSetting;

            var tempSKeyPosSetting = settings.SKeyPosSetting;
            tempSKeyPosSetting[2] = 570;
            tempSKeyPosSetting[3] = 325;
            settings.SKeyPosSetting = tempSKeyPosSetting;

            var tempL1KeyPosSetting = settings.L1KeyPosSetting;
            tempL1KeyPosSetting[2] = 20;
            tempL1KeyPosSetting[3] = 20;
            settings.L1KeyPosSetting = tempL1KeyPosSetting;

            var tempR1KeyPosSetting = settings.R1KeyPosSetting;
            tempR1KeyPosSetting[2] = 716;
            tempR1KeyPosSetting[3] = 20;
            settings.R1KeyPosSetting = tempR1KeyPosSetting;

            var tempL2KeyPosSetting = settings.L2KeyPosSetting;
            tempL2KeyPosSetting[2] = 20;
            tempL2KeyPosSetting[3] = 70;
            settings.L2KeyPosSetting = tempL2KeyPosSetting;

            var tempR2KeyPosSetting = settings.R2KeyPosSetting;
            tempR2KeyPosSetting[2] = 716;
            tempR2KeyPosSetting[3] = 70;
            settings.R2KeyPosSetting = tempR2KeyPosSetting;

            var tempStKeyPosSetting = settings.StKeyPosSetting;
            tempStKeyPosSetting[2] = 406;
            tempStKeyPosSetting[3] = 20;
            settings.StKeyPosSetting = tempStKeyPosSetting;

            var tempSlKeyPosSetting = settings.SlKeyPosSetting;
            tempSlKeyPosSetting[2] = 330;
            tempSlKeyPosSetting[3] = 20;
            settings.SlKeyPosSetting = tempSlKeyPosSetting;

            // The offsets must be cleared, or each image would still be drawn shifted by its old
            // drag on top of the new defaults, and a later Done would add that same shift into the
            // saved values again.
            PadKey.translate.X = 0;
            PadKey.translate.Y = 0;
            XKey.translate.X = 0;
            XKey.translate.Y = 0;
            CKey.translate.X = 0;
            CKey.translate.Y = 0;
            SKey.translate.X = 0;
            SKey.translate.Y = 0;
            TKey.translate.X = 0;
            TKey.translate.Y = 0;
            L1Key.translate.X = 0;
            L1Key.translate.Y = 0;
            R1Key.translate.X = 0;
            R1Key.translate.Y = 0;
            L2Key.translate.X = 0;
            L2Key.translate.Y = 0;
            R2Key.translate.X = 0;
            R2Key.translate.Y = 0;
            StKey.translate.X = 0;
            StKey.translate.Y = 0;
            SlKey.translate.X = 0;
            SlKey.translate.Y = 0;

            // The stored values are read back here so the canvas matches exactly what was saved
            // above.
            Canvas.SetLeft(PadKey, settings.PadKeyPosSetting[2]);
            Canvas.SetLeft(XKey, settings.XKeyPosSetting[2]);
            Canvas.SetLeft(CKey, settings.CKeyPosSetting[2]);
            Canvas.SetLeft(SKey, settings.SKeyPosSetting[2]);
            Canvas.SetLeft(TKey, settings.TKeyPosSetting[2]);
            Canvas.SetLeft(L1Key, settings.L1KeyPosSetting[2]);
            Canvas.SetLeft(R1Key, settings.R1KeyPosSetting[2]);
            Canvas.SetLeft(L2Key, settings.L2KeyPosSetting[2]);
            Canvas.SetLeft(R2Key, settings.R2KeyPosSetting[2]);
            Canvas.SetLeft(StKey, settings.StKeyPosSetting[2]);
            Canvas.SetLeft(SlKey, settings.SlKeyPosSetting[2]);

            Canvas.SetTop(PadKey, settings.PadKeyPosSetting[3]);
            Canvas.SetTop(XKey, settings.XKeyPosSetting[3]);
            Canvas.SetTop(CKey, settings.CKeyPosSetting[3]);
            Canvas.SetTop(SKey, settings.SKeyPosSetting[3]);
            Canvas.SetTop(TKey, settings.TKeyPosSetting[3]);
            Canvas.SetTop(L1Key, settings.L1KeyPosSetting[3]);
            Canvas.SetTop(R1Key, settings.R1KeyPosSetting[3]);
            Canvas.SetTop(L2Key, settings.L2KeyPosSetting[3]);
            Canvas.SetTop(R2Key, settings.R2KeyPosSetting[3]);
            Canvas.SetTop(StKey, settings.StKeyPosSetting[3]);
            Canvas.SetTop(SlKey, settings.SlKeyPosSetting[3]);
            // Hides the bar again so the user can keep arranging; when called from the trial
            // prompt this has no visible effect because the page is then left.
            ApplicationBar.IsVisible = false;
        }

        /// <summary>
        /// Leaves without touching settings; any dragging done on this page is lost.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        /// <summary>
        /// Handler with an empty body; it does nothing when the SKey image loads.
        /// </summary>
        private void SKey_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
