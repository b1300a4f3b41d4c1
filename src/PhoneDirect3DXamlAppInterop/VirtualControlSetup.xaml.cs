/*
 * Lets the user drag the on-screen controller images to new places and saves where they end up.
 * Each image's position is stored in AppSettings as a two-element int array, with index 0 as the
 * Canvas left and index 1 as the Canvas top, and the Loaded handler places the images from those
 * arrays. Done adds each image's current translate offset to its stored position and writes the
 * result back. In trial mode, Done instead offers the store page or falls back to the defaults.
 * The defaults handler rewrites every array with fixed coordinates, zeroes the offsets and places
 * the images again, while the application bar stays hidden until the back key reveals it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;

using System.Windows.Media.Imaging;
using Microsoft.Phone.Tasks;


namespace PhoneDirect3DXamlAppInterop
{
    public partial class VirtualControlSetup : PhoneApplicationPage
    {

                /// <summary>
                /// One settings object serves the whole page: Loaded reads the position properties
                /// from it, and the Done and defaults handlers write them back through it.
                /// </summary>
                AppSettings settings = new AppSettings();

        public VirtualControlSetup()
        {
            InitializeComponent();

            ////Inicia controles de fondo, este si tiene controles ocultos
            ApplicationBar = new Microsoft.Phone.Shell.ApplicationBar();
            ApplicationBar.IsMenuEnabled = false;
            // The bar starts hidden, the back-key handler is what makes it visible, and the
            // defaults handler hides it again. The menu is disabled, so the bar holds only the
            // three icon buttons added below.
            ApplicationBar.IsVisible = false;
            ApplicationBar.Opacity = 0.5;
            ApplicationBar.Mode = Microsoft.Phone.Shell.ApplicationBarMode.Default;
            


            
            //Crea botones y demas

            var appBarButton = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Assets/check.png", UriKind.Relative));
            appBarButton.Text = PhoneDirect3DXamlAppInterop.Resources.AppResources.DoneButtonText;
            appBarButton.Click += doneButton_Click;
            var appBarCancel = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Assets/cancel.png", UriKind.Relative));
            appBarCancel.Text = PhoneDirect3DXamlAppInterop.Resources.AppResources.CancelText;
            appBarCancel.Click += cancelButton_Click;
            var appBarDefault = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Assets/sync.png", UriKind.Relative));
            appBarDefault.Text = PhoneDirect3DXamlAppInterop.Resources.AppResources.DefaultsButtonText;
            appBarDefault.Click += defaultButton_Click;

          
            //Agrega botones a la barra

            ApplicationBar.Buttons.Add(appBarButton);
            ApplicationBar.Buttons.Add(appBarCancel);
            ApplicationBar.Buttons.Add(appBarDefault);

            // The first back press while the bar is hidden reveals the bar instead of leaving the
            // page.
            BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(VirtualControlSetup_BackKeyPress);
            Loaded += VirtualControlSetup_Loaded;


            //Inicia Licencias

            licence = new LicenseInformation();
            // The license is read once, at construction. doneButton_Click uses this cached value,
            // so a license change while the page is open is not seen until the page is created
            // again.
            trialMode = licence.IsTrial();


        }

        /* Eventos para los botones */

        private void VirtualControlSetup_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the true case changes anything: each image switches to its w-suffixed asset,
            // the page turns black and the title text turns white. When the setting is false, the
            // XAML appearance stays as it is.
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

            // Index 0 of each stored array is the left coordinate and index 1 is the top. For
            // example, the default XKey array {335, 710} puts that image 335 units from the canvas
            // left and 710 from the top.
            Canvas.SetLeft(PadKey, settings.PadKeyPosSetting[0]);
            Canvas.SetLeft(XKey, settings.XKeyPosSetting[0]);
            Canvas.SetLeft(CKey, settings.CKeyPosSetting[0]);
            Canvas.SetLeft(SKey, settings.SKeyPosSetting[0]);
            Canvas.SetLeft(TKey, settings.TKeyPosSetting[0]);
            Canvas.SetLeft(L1Key, settings.L1KeyPosSetting[0]);
            Canvas.SetLeft(R1Key, settings.R1KeyPosSetting[0]);
            Canvas.SetLeft(L2Key, settings.L2KeyPosSetting[0]);
            Canvas.SetLeft(R2Key, settings.R2KeyPosSetting[0]);
            Canvas.SetLeft(StKey, settings.StKeyPosSetting[0]);
            Canvas.SetLeft(SlKey, settings.SlKeyPosSetting[0]);

            Canvas.SetTop(PadKey, settings.PadKeyPosSetting[1]);
            Canvas.SetTop(XKey, settings.XKeyPosSetting[1]);
            Canvas.SetTop(CKey, settings.CKeyPosSetting[1]);
            Canvas.SetTop(SKey, settings.SKeyPosSetting[1]);
            Canvas.SetTop(TKey, settings.TKeyPosSetting[1]);
            Canvas.SetTop(L1Key, settings.L1KeyPosSetting[1]);
            Canvas.SetTop(R1Key, settings.R1KeyPosSetting[1]);
            Canvas.SetTop(L2Key, settings.L2KeyPosSetting[1]);
            Canvas.SetTop(R2Key, settings.R2KeyPosSetting[1]);
            Canvas.SetTop(StKey, settings.StKeyPosSetting[1]);
            Canvas.SetTop(SlKey, settings.SlKeyPosSetting[1]);

        }

        private void VirtualControlSetup_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // While the bar is hidden, the handler shows it and cancels the navigation so the page
            // stays. Once the bar is visible, the press is not cancelled and normal back
            // navigation proceeds, so leaving from the hidden state takes two presses.
            if (ApplicationBar.IsVisible == false)
            {
                ApplicationBar.IsVisible = true;
                e.Cancel = true;
            }


        }

        private void doneButton_Click(object sender, EventArgs e)
        {
            // Trial users cannot save a layout. OK opens the store detail page, and any other
            // answer resets everything to the defaults. Both paths still reach GoBack at the end.
            if (trialMode)
            {
                if (MessageBox.Show(PhoneDirect3DXamlAppInterop.Resources.AppResources.FullVersionText, PhoneDirect3DXamlAppInterop.Resources.AppResources.BuyQuestionText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    MarketplaceDetailTask _marketPlaceDetailTask = new MarketplaceDetailTask();
                    _marketPlaceDetailTask.Show();
                }
                else
                {
                    defaultButton_Click(sender, e);
                }
            }
            else
            {
                int[] tempint;

                // Each block reads a stored array, adds that image's translate offset and assigns
                // the array back to the same setting. The int cast truncates toward zero: a stored
                // X of 335 with translate.X 42.7 becomes 335 + 42 = 377, and an offset of -12.9
                // adds -12.
                tempint = settings.PadKeyPosSetting;
                tempint[0] = tempint[0] + (int)PadKey.translate.X;
                tempint[1] = tempint[1] + (int)PadKey.translate.Y;
                settings.PadKeyPosSetting = tempint;

                tempint = settings.XKeyPosSetting;
                tempint[0] = tempint[0] + (int)XKey.translate.X;
                tempint[1] = tempint[1] + (int)XKey.translate.Y;
                settings.XKeyPosSetting = tempint;

                tempint = settings.CKeyPosSetting;
                tempint[0] = tempint[0] + (int)CKey.translate.X;
                tempint[1] = tempint[1] + (int)CKey.translate.Y;
                settings.CKeyPosSetting = tempint;

                tempint = settings.TKeyPosSetting;
                tempint[0] = tempint[0] + (int)TKey.translate.X;
                tempint[1] = tempint[1] + (int)TKey.translate.Y;
                settings.TKeyPosSetting = tempint;

                tempint = settings.SKeyPosSetting;
                tempint[0] = tempint[0] + (int)SKey.translate.X;
                tempint[1] = tempint[1] + (int)SKey.translate.Y;
                settings.SKeyPosSetting = tempint;

                tempint = settings.L1KeyPosSetting;
                tempint[0] = tempint[0] + (int)L1Key.translate.X;
                tempint[1] = tempint[1] + (int)L1Key.translate.Y;
                settings.L1KeyPosSetting = tempint;

                tempint = settings.R1KeyPosSetting;
                tempint[0] = tempint[0] + (int)R1Key.translate.X;
                tempint[1] = tempint[1] + (int)R1Key.translate.Y;
                settings.R1KeyPosSetting = tempint;

                tempint = settings.L2KeyPosSetting;
                tempint[0] = tempint[0] + (int)L2Key.translate.X;
                tempint[1] = tempint[1] + (int)L2Key.translate.Y;
                settings.L2KeyPosSetting = tempint;

                tempint = settings.R2KeyPosSetting;
                tempint[0] = tempint[0] + (int)R2Key.translate.X;
                tempint[1] = tempint[1] + (int)R2Key.translate.Y;
                settings.R2KeyPosSetting = tempint;

                tempint = settings.StKeyPosSetting;
                tempint[0] = tempint[0] + (int)StKey.translate.X;
                tempint[1] = tempint[1] + (int)StKey.translate.Y;
                settings.StKeyPosSetting = tempint;

                tempint = settings.SlKeyPosSetting;
                tempint[0] = tempint[0] + (int)SlKey.translate.X;
                tempint[1] = tempint[1] + (int)SlKey.translate.Y;
                settings.SlKeyPosSetting = tempint;
            }
            // Every path through Done reaches this line, trial or not, so the page always closes
            // after Done.
            NavigationService.GoBack();
        }

        private void defaultButton_Click(object sender, EventArgs e)
        {
            int[] tempint;

            // These are fixed default positions as (left, top): PadKey (10, 560); XKey (335, 710),
            // CKey (405, 645), TKey (335, 575), SKey (270, 645); L1Key (20, 10), L2Key (150, 10),
            // R2Key (250, 10), R1Key (390, 10) along the top; SlKey (175, 450) and StKey (265,
            // 450).
            tempint = settings.PadKeyPosSetting;
            tempint[0] = 10;
            tempint[1] = 560;
            settings.PadKeyPosSetting = tempint;

            tempint = settings.XKeyPosSetting;
            tempint[0] = 335;
            tempint[1] = 710;
            settings.XKeyPosSetting = tempint;

            tempint = settings.CKeyPosSetting;
            tempint[0] = 405;
            tempint[1] = 645;
            settings.CKeyPosSetting = tempint;

            tempint = settings.TKeyPosSetting;
            tempint[0] = 335;
            tempint[1] = 575;
            settings.TKeyPosSetting = tempint;

            tempint = settings.SKeyPosSetting;
            tempint[0] = 270;
            tempint[1] = 645;
            settings.SKeyPosSetting = tempint;

            tempint = settings.L1KeyPosSetting;
            tempint[0] = 20;
            tempint[1] = 10;
            settings.L1KeyPosSetting = tempint;

            tempint = settings.R1KeyPosSetting;
            tempint[0] = 390;
            tempint[1] = 10;
            settings.R1KeyPosSetting = tempint;

            tempint = settings.L2KeyPosSetting;
            tempint[0] = 150;
            tempint[1] = 10;
            settings.L2KeyPosSetting = tempint;

            tempint = settings.R2KeyPosSetting;
            tempint[0] = 250;
            tempint[1] = 10;
            settings.R2KeyPosSetting = tempint;

            tempint = settings.StKeyPosSetting;
            tempint[0] = 265;
            tempint[1] = 450;
            settings.StKeyPosSetting = tempint;

            tempint = settings.SlKeyPosSetting;
            tempint[0] = 175;
            tempint[1] = 450;
            settings.SlKeyPosSetting = tempint;

            // The offsets must return to zero. Done adds them to the stored position, so a
            // leftover offset would otherwise be added on top of these defaults at the next Done.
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

            // The images are placed again from the defaults just written, so the screen matches
            // them without reloading the page.
            Canvas.SetLeft(PadKey, settings.PadKeyPosSetting[0]);
            Canvas.SetLeft(XKey, settings.XKeyPosSetting[0]);
            Canvas.SetLeft(CKey, settings.CKeyPosSetting[0]);
            Canvas.SetLeft(SKey, settings.SKeyPosSetting[0]);
            Canvas.SetLeft(TKey, settings.TKeyPosSetting[0]);
            Canvas.SetLeft(L1Key, settings.L1KeyPosSetting[0]);
            Canvas.SetLeft(R1Key, settings.R1KeyPosSetting[0]);
            Canvas.SetLeft(L2Key, settings.L2KeyPosSetting[0]);
            Canvas.SetLeft(R2Key, settings.R2KeyPosSetting[0]);
            Canvas.SetLeft(StKey, settings.StKeyPosSetting[0]);
            Canvas.SetLeft(SlKey, settings.SlKeyPosSetting[0]);

            Canvas.SetTop(PadKey, settings.PadKeyPosSetting[1]);
            Canvas.SetTop(XKey, settings.XKeyPosSetting[1]);
            Canvas.SetTop(CKey, settings.CKeyPosSetting[1]);
            Canvas.SetTop(SKey, settings.SKeyPosSetting[1]);
            Canvas.SetTop(TKey, settings.TKeyPosSetting[1]);
            Canvas.SetTop(L1Key, settings.L1KeyPosSetting[1]);
            Canvas.SetTop(R1Key, settings.R1KeyPosSetting[1]);
            Canvas.SetTop(L2Key, settings.L2KeyPosSetting[1]);
            Canvas.SetTop(R2Key, settings.R2KeyPosSetting[1]);
            Canvas.SetTop(StKey, settings.StKeyPosSetting[1]);
            Canvas.SetTop(SlKey, settings.SlKeyPosSetting[1]);
            
            

            // The bar is hidden again, and another back press brings it back. When this handler is
            // reached from a declined trial prompt in Done, GoBack follows right after.
            ApplicationBar.IsVisible = false;

            
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Cancel leaves without writing any position, so unsaved drag offsets are dropped and
            // stored positions keep their last written values. Defaults applied earlier during
            // this visit were already written to the settings and are not undone.
            NavigationService.GoBack();
        }

        private void SKey_Loaded(object sender, RoutedEventArgs e)
        {

        }

        //Licencia
        LicenseInformation licence;
        /// <summary>
        /// The field starts true, but the constructor overwrites it with the license check before
        /// any button can be pressed.
        /// </summary>
        bool trialMode = true;



    }






}
