/*
 * Hosts the emulator: a native Direct3D background draws and runs the game behind a
 * semi-transparent application bar, and the page feeds it settings, on-screen key layouts and
 * save-state commands. When the drawing surface loads, the page picks a ROM from the query string
 * (a shared-file token, an SD card path or a local file name), copies it into local storage when
 * needed and hands the bare file name to the native LoadRom or ChangeDisk. Showing the bar pauses
 * emulation and hiding it resumes; while it is shown, save and load open a six-slot popup whose
 * thumbnails are JPEG files named after the ROM. Trial licences get a countdown popup after
 * loading and are limited to slot 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using PhoneDirect3DXamlAppInterop.Resources;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Phone.Shell;
using System.Xml.Serialization;
using System.Threading.Tasks;
using Windows.Storage;
using System.Threading;
using Windows.Storage.Streams;
using System.Windows.Media.Imaging;
using Windows.Storage.FileProperties;
using System.Windows.Threading;
using Microsoft.Phone.Storage;
using Microsoft.Phone;
using Microsoft.Phone.Tasks;
using Windows.Phone.Storage.SharedAccess;
using Microsoft.Phone.Marketplace;
using Telerik.Windows.Controls;

namespace PhoneDirect3DXamlAppInterop
{
    public partial class GameView : PhoneApplicationPage
    {
        /// <summary>
        /// Holds the content provider made by the native background so it stays referenced while
        /// set on the drawing surface.
        /// </summary>
        object m_d3dContentProvider;
        PhoneDirect3DXamlAppComponent.Direct3DBackground m_d3dBackground;

        /// <summary>
        /// Read for every configuration push; Apply_Settings re-reads it on each return to this
        /// page.
        /// </summary>
        AppSettings settings = new AppSettings();
       
        /// <summary>
        /// Slot number that SaveState, LoadState and Save_State_Image act on; StateButton_Click
        /// sets it from 1 to 6 before each save or load.
        /// </summary>
        int currentState = 1;

        /// <summary>
        /// Backing list for the slot popup; UpdateStatesList clears and refills it with exactly six
        /// entries, one per slot.
        /// </summary>
        List<StateDef> StateListSource = new List<StateDef>();

        /// <summary>
        /// Last path segment of the ROM path, e.g. "game.cue" from "ROMS\\game.cue"; thumbnails are
        /// named by appending the slot number and ".jpg".
        /// </summary>
        string filename;
        /// <summary>
        /// Set only when the page was opened with a fileToken; a non-null value selects the
        /// shared-file path in DrawingSurfaceBackground_Loaded.
        /// </summary>
        string fileID;
        /// <summary>
        /// Read once in the constructor; when true, LoadRom receives it and the back key saves slot
        /// 0 before showing the bar.
        /// </summary>
        bool autoSave;

        /// <summary>
        /// Taken from the licence check in the constructor; gates the countdown popup, the purchase
        /// prompts and slots other than 1.
        /// </summary>
        bool trialMode = true;
        LicenseInformation licence;
        /// <summary>
        /// Created for each large copy so Copy_Cancel_Click can stop the reads and writes of the
        /// copy in progress.
        /// </summary>
        CancellationTokenSource ctsCopy;
        /// <summary>
        /// Ticks once a second while the trial popup counts down; adCounter holds the seconds left.
        /// </summary>
        DispatcherTimer adTimer = new DispatcherTimer();
        /// <summary>
        /// Seconds left before the trial popup can be dismissed; 0 means it may close.
        /// </summary>
        int adCounter = 0;
        /// <summary>
        /// Mode of the slot popup: true when opened by the save button, false by the load button.
        /// </summary>
        bool SaveLoad = false;
        /// <summary>
        /// True while a disk change is in progress; it keeps OnNavigatedFrom from closing the
        /// emulator and makes Start_Rom call ChangeDisk instead of LoadRom.
        /// </summary>
        bool DiskSwap = false;

        /// <summary>
        /// The numeric values are the key indices passed to setKey, so they must match the native
        /// side's order.
        /// </summary>
        enum Buttons
        {
            DPad = 0,
            Start = 1,
            Select = 2,
            TR1 = 3,
            TL1 = 4,
            TR2 = 5,
            TL2 = 6,
            TR3 = 7,
            TL3 = 8,
            T = 9,
            S = 10,
            X = 11,
            C = 12,
            Menu = 13
        }

        /// <summary>
        /// Builds the application bar in code with three state/settings buttons and three menu
        /// items, then reads the licence and the autosave flag.
        /// </summary>
        public GameView()
        {
            this.InitializeComponent();

            // ApplicationBar
            this.ApplicationBar = new ApplicationBar();
            this.ApplicationBar.IsMenuEnabled = true;
            // The bar starts hidden so the game fills the screen; Show_ui reveals it and pauses
            // emulation.
            this.ApplicationBar.IsVisible = false;
            this.ApplicationBar.Opacity = 0.5;
            this.ApplicationBar.Mode = ApplicationBarMode.Default;

            // Icon buttons
            ApplicationBarIconButton saveStateButton = new ApplicationBarIconButton(new Uri("/Assets/save.png", UriKind.Relative));
            saveStateButton.Text = AppResources.SaveStateButtonText;
            saveStateButton.Click += new EventHandler(State_Save_Click);
            
            ApplicationBarIconButton loadStateButton = new ApplicationBarIconButton(new Uri("/Assets/sync.png", UriKind.Relative));
            loadStateButton.Text = AppResources.LoadStateButtonText;
            loadStateButton.Click += new EventHandler(State_Load_Click);

            ApplicationBarIconButton settingsButton = new ApplicationBarIconButton(new Uri("/Assets/feature.settings.png", UriKind.Relative));
            settingsButton.Text = AppResources.SettingsButtonText;
            settingsButton.Click += new EventHandler(Open_Settings);
            
            this.ApplicationBar.Buttons.Add(saveStateButton);
            this.ApplicationBar.Buttons.Add(loadStateButton);
            this.ApplicationBar.Buttons.Add(settingsButton);
            
            // Menu items
            ApplicationBarMenuItem loadRomItem = new ApplicationBarMenuItem();
            loadRomItem.Text = AppResources.LoadRomText;
            loadRomItem.Click += new EventHandler(Load_Rom);

            ApplicationBarMenuItem changeDiskItem = new ApplicationBarMenuItem();
            changeDiskItem.Text = AppResources.ChangeDiskText;
            changeDiskItem.Click += new EventHandler(ChangeDiskItem_Click);
            

            ApplicationBarMenuItem resetItem = new ApplicationBarMenuItem();
            resetItem.Text = AppResources.ResetText;
            resetItem.Click += new EventHandler(Game_Reset);
                       

            this.ApplicationBar.MenuItems.Add(changeDiskItem);
            this.ApplicationBar.MenuItems.Add(loadRomItem);
            this.ApplicationBar.MenuItems.Add(resetItem);
                  
            // The trial flag is captured here once and not re-checked while the page lives.
            licence = new LicenseInformation();
            trialMode = licence.IsTrial();
            autoSave = settings.AutoSaveSetting;
        }

        /// <summary>
        /// When the frame is covered, e.g. by a call or the lock screen, the bar is shown, which
        /// also pauses emulation.
        /// </summary>
        private void OnObscured(object sender, ObscuredEventArgs e){
            Show_ui();
        }

        /// <summary>
        /// Uncovering the frame hides the bar again, and hide_ui resumes emulation only if the bar
        /// was visible.
        /// </summary>
        private void Unobscured(Object sender, EventArgs e){
            hide_ui();
        }

        /// <summary>
        /// The flag must be set before navigating, because OnNavigatedFrom reads it to decide
        /// whether to keep the emulator running for the swap.
        /// </summary>
        private void ChangeDiskItem_Click(Object sender, EventArgs e){
            DiskSwap = true;
            NavigationService.Navigate(new Uri("/MainPage.xaml?swap=true", UriKind.Relative));
        }

        /// <summary>
        /// Unhooks the frame events added in OnNavigatedTo so a page instance that is not shown
        /// does not react to them.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            var rootFrame = (App.Current as App).RootFrame;
            rootFrame.Obscured -= OnObscured;
            rootFrame.Unobscured -= Unobscured;

            // Going to the main page closes the native emulator unless a disk swap is pending; any
            // other destination only pauses it through Show_ui.
            if (m_d3dBackground != null)
            {
                // When leave OnGameView class page, stop emulator thread
                if (NavigationService.Source.OriginalString.Contains("MainPage.xaml"))
                {
                    if (!DiskSwap)
                    {
                        m_d3dBackground.Close();
                    }
                }
                else
                {
                    Show_ui();
                }

                // Restores automatic screen lock on leave when the screen-saver setting is on.
                if (settings.ScreenSaverSetting == true)
                {
                    PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
                }
            }
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Pairs with OnNavigatedFrom, which removes these handlers on every departure.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            var rootFrame = (App.Current as App).RootFrame;
            rootFrame.Obscured += OnObscured;
            rootFrame.Unobscured += Unobscured;

            // On returns to a page whose emulator already exists, settings may have changed
            // elsewhere, so they are pushed again; the first visit gets them in
            // DrawingSurfaceBackground_Loaded.
            if (m_d3dBackground != null)
            {
                Apply_Settings();
            }
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Sends every emulator setting and the key layout to the native background; it must only
        /// run once m_d3dBackground exists.
        /// </summary>
        void Apply_Settings()
        {
            m_d3dBackground.setConfig(settings.ImageSizeSetting, 
                                    settings.FrameSkipSetting, 
                                    settings.BiosSetting,
                                    settings.SoundSetting,
                                    settings.VcTransparencySetting,
                                    settings.CpuSpeedSetting,
                                    settings.CpuBiasSetting,
                                    settings.VideoLightSetting,
                                    settings.VideoBlendSetting,
                                    settings.SkinSetting,
                                    settings.AnalogSetting,
                                    settings.SIrqSetting,
                                    settings.FrameLimitSetting,
                                    settings.AccellSetting);

            // Volume is stored as 0 to 255 and sent as a fraction, so 255 gives 1.0 and 128 about
            // 0.502.
            m_d3dBackground.setVolume(settings.VolumeSetting / (float)255);
            KeyConfig();
        }

        /// <summary>
        /// Creates the native background once, wires it to the drawing surface, applies settings
        /// and then chooses how to obtain the ROM from the query string.
        /// </summary>
        private async void DrawingSurfaceBackground_Loaded(object sender, RoutedEventArgs e)
        {
            // Returning early keeps the running emulator and its state when the surface loads
            // again for the same page.
            if (m_d3dBackground != null)
                return;
            m_d3dBackground = new PhoneDirect3DXamlAppComponent.Direct3DBackground();
            m_d3dContentProvider = m_d3dBackground.CreateContentProvider();
            DrawingSurfaceBackground.SetBackgroundContentProvider(m_d3dContentProvider);
            DrawingSurfaceBackground.SetBackgroundManipulationHandler(m_d3dBackground);
            Apply_Settings();

            string file, swap;
            // A swap=true query marks this load as a disk change, so Start_Rom calls ChangeDisk.
            if (NavigationContext.QueryString.TryGetValue("swap", out swap) && swap == "true")
                DiskSwap = true;
            // Source priority: a fileToken (shared file) wins, then sdfilename, then infilename;
            // fileID stays null unless the token is present.
            if (NavigationContext.QueryString.TryGetValue("fileToken", out fileID))
                file = SharedStorageAccessManager.GetSharedFileName(fileID);
            else if (!NavigationContext.QueryString.TryGetValue("sdfilename", out file))
                NavigationContext.QueryString.TryGetValue("infilename", out file);
            
            // A missing name or one under three characters leaves the page: back if possible,
            // otherwise to the main page with reload.
            if (file == null || file.Length < 3)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
                return;
            }

            // With no backslash LastIndexOf gives -1, so the start index is 0 and the whole string
            // is kept.
            filename = file.Substring(file.LastIndexOf("\\") + 1);

            // Shared files are copied in by token, local names are loaded directly, and anything
            // else is treated as an SD card path.
            if (fileID != null)
            {
                GetSharedRom(filename);
            }
            else if (NavigationContext.QueryString.ContainsKey("infilename"))
            {
                await Start_Rom(filename);
            }
            else
            {
                await GetSDRom(file);
            }
        }

        /// <summary>
        /// Counts the trial popup down by one second per tick and swaps the bar icon to show how
        /// many ten-second bands remain, e.g. adCounter 25 shows 3.png, 15 shows 2.png and 5 shows
        /// 1.png.
        /// </summary>
        private void adTimer_Tick(Object sender, EventArgs e)
        {
            if (adCounter > 0)
            {
                adCounter--;

                foreach (ApplicationBarButton aButton in AdWindow.ApplicationBarInfo.Buttons) {
                    // After the decrement, values 21 to 29 show 3.png, 11 to 20 show 2.png and 0
                    // to 10 show 1.png.
                    if (adCounter > 20)
                    {
                        aButton.IconUri = new Uri("assets/3.png", UriKind.Relative);
                    }
                    else if (adCounter > 10 && adCounter < 21)
                    {
                        aButton.IconUri = new Uri("assets/2.png", UriKind.Relative);
                    }
                    else
                    {
                        aButton.IconUri = new Uri("assets/1.png", UriKind.Relative);
                    }
                }
            }
            else
            {
                // At zero the timer stops and the play icon signals that the popup can now be
                // closed.
                adTimer.Stop();
                foreach (ApplicationBarButton aButton in AdWindow.ApplicationBarInfo.Buttons) {
                    aButton.IconUri = new Uri("assets/transport.play.png", UriKind.Relative);
                }
            }
        }

        /// <summary>
        /// A tap on the game hides the bar only when all three popups exist and are closed and the
        /// bar is visible, so taps inside a popup leave the UI alone.
        /// </summary>
        private void GameView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (StatesWindow != null) if (!StatesWindow.IsOpen) if (AdWindow != null) if (!AdWindow.IsOpen) if (copyWindow != null) if (!copyWindow.IsOpen) if (ApplicationBar.IsVisible){ 
                                    hide_ui();
            }

        }

        /// <summary>
        /// Bound to a play action: hides the bar, which resumes emulation.
        /// </summary>
        private void Play_Game(Object sender, EventArgs e)
        {
            if (ApplicationBar != null && ApplicationBar.IsVisible) {
                hide_ui();
            }
        }

        /// <summary>
        /// Back is handled in priority order: close the slot popup, then handle the trial popup,
        /// then block while copying, then reveal a hidden bar; only when the bar is already visible
        /// does back really navigate.
        /// </summary>
        private void GameView_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only the popup closes; the press is consumed.
            if (StatesWindow != null && StatesWindow.IsOpen)
            {
                StatesWindow.IsOpen = false;
                e.Cancel = true;
                return;
            }

            if (AdWindow != null && AdWindow.IsOpen)
            {
                // Once the countdown reaches zero back closes the popup; before that it only
                // offers the store page and the popup stays open.
                if (adCounter == 0)
                {
                    AdWindow.IsOpen = false;
                }
                else
                {
                    if (MessageBox.Show(AppResources.FullVersionText, AppResources.BuyQuestionText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                        marketplaceDetailTask.Show();
                    }
                }
                e.Cancel = true;
                return;
            }

            // Back is ignored during a ROM copy so the page cannot leave mid-copy.
            if (copyWindow != null && copyWindow.IsOpen == true)
            {
                e.Cancel = true;
                return;
            }

            // With the bar hidden the game is running, so back pauses it and shows the bar instead
            // of leaving.
            if (ApplicationBar != null)
            {
                if (!ApplicationBar.IsVisible)
                {
                    // Autosave writes to slot 0, which is kept apart from the six user slots.
                    if (autoSave) m_d3dBackground.SaveState(0);
                    Show_ui();
                    e.Cancel = true;
                    return;
                }
            }

            // Reaching here means the bar was already visible and the press goes ahead as a normal
            // back navigation.
            SystemTray.IsVisible = false;
            ApplicationBar.IsVisible = true;

            // With no back entry, back would leave the app, so the main page is opened with
            // reload.
            if (!NavigationService.CanGoBack)
            {
                NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
            
        }


        /// <summary>
        /// Sends the screen rectangle of each on-screen control to the native side, using the enum
        /// value as the key index and four values from the matching setting array.
        /// </summary>
        void KeyConfig()
        {
            // The loop covers indices 0 to 13; the Menu index has no case, so it gets no setKey
            // call.
            for (int i = 0; i < 14; i++)
            {
                switch ((Buttons)i)
                {
                    case Buttons.DPad:
                        m_d3dBackground.setKey(i, settings.PadKeyPosSetting[0], settings.PadKeyPosSetting[1], settings.PadKeyPosSetting[2], settings.PadKeyPosSetting[3]);
                        break;
                    case Buttons.X:
                        m_d3dBackground.setKey(i, settings.XKeyPosSetting[0], settings.XKeyPosSetting[1], settings.XKeyPosSetting[2], settings.XKeyPosSetting[3]);
                        break;
                    case Buttons.C:
                        m_d3dBackground.setKey(i, settings.CKeyPosSetting[0], settings.CKeyPosSetting[1], settings.CKeyPosSetting[2], settings.CKeyPosSetting[3]);
                        break;
                    case Buttons.S:
                        m_d3dBackground.setKey(i, settings.SKeyPosSetting[0], settings.SKeyPosSetting[1], settings.SKeyPosSetting[2], settings.SKeyPosSetting[3]);
                        break;
                    case Buttons.T:
                        m_d3dBackground.setKey(i, settings.TKeyPosSetting[0], settings.TKeyPosSetting[1], settings.TKeyPosSetting[2], settings.TKeyPosSetting[3]);
                        break;
                    case Buttons.TL1:
                        m_d3dBackground.setKey(i, settings.L1KeyPosSetting[0], settings.L1KeyPosSetting[1], settings.L1KeyPosSetting[2], settings.L1KeyPosSetting[3]);
                        break;
                    case Buttons.TR1:
                        m_d3dBackground.setKey(i, settings.R1KeyPosSetting[0], settings.R1KeyPosSetting[1], settings.R1KeyPosSetting[2], settings.R1KeyPosSetting[3]);
                        break;
                    case Buttons.TL2:
                        m_d3dBackground.setKey(i, settings.L2KeyPosSetting[0], settings.L2KeyPosSetting[1], settings.L2KeyPosSetting[2], settings.L2KeyPosSetting[3]);
                        break;
                    case Buttons.TR2:
                        m_d3dBackground.setKey(i, settings.R2KeyPosSetting[0], settings.R2KeyPosSetting[1], settings.R2KeyPosSetting[2], settings.R2KeyPosSetting[3]);
                        break;
                    case Buttons.Start:
                        m_d3dBackground.setKey(i, settings.StKeyPosSetting[0], settings.StKeyPosSetting[1], settings.StKeyPosSetting[2], settings.StKeyPosSetting[3]);
                        break;
                    case Buttons.Select:
                        m_d3dBackground.setKey(i, settings.SlKeyPosSetting[0], settings.SlKeyPosSetting[1], settings.SlKeyPosSetting[2], settings.SlKeyPosSetting[3]);
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the six slot entries, using each slot's saved thumbnail when it can be read and
        /// the stock image otherwise, then rebinds the popup list.
        /// </summary>
        async Task UpdateStatesList(string file_name)
        {
            StateListSource.Clear();
            // Slots run 1 to 6; slot 0 (autosave) is never listed.
            for (int i = 1; i < 7; i++)
            {
                StateDef tempstate = null;
                int sindex;
                String strFilename;
                if (file_name != null)
                {
                    try
                    {
                        // LastIndexOf returns -1 with no backslash, so sindex is 0 and the whole
                        // name is used.
                        sindex = file_name.LastIndexOf("\\") + 1;
                        if (sindex < 0 || sindex > file_name.Length)
                        {
                            sindex = 0;
                        }

                        // Builds the thumbnail name as ROM name plus slot plus ".jpg", e.g.
                        // "game.cue" and slot 3 give "game.cue3.jpg", matching Save_State_Image.
                        strFilename = file_name.Substring(sindex, Enumerable.Count(file_name) - sindex) + Convert.ToString(i) + ".jpg";


                        BitmapSource tempimage = await FetchImage(strFilename);

                        if (tempimage != null) {
                            tempstate = new StateDef(tempimage, strFilename, i);
                        }
                    }
                    catch (IsolatedStorageException)
                    {
                    }
                    catch (FileNotFoundException)
                    {
                    }
                    catch (ArgumentNullException)
                    {
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                    catch (OverflowException)
                    {
                    }
                }
                // Any read failure above or a missing file leaves tempstate null and falls back to
                // the stock slot image.
                if (tempstate == null)
                {
                    tempstate = new StateDef(new BitmapImage(new Uri("assets/stateimage.png", UriKind.Relative)), "assets/stateimage.png", i);
                }
                this.StateListSource.Add(tempstate);

            }
            // Clearing ItemsSource first forces the list to rebind, because the same List instance
            // is reused and raises no change notifications.
            StatesList.ItemsSource = null;
            StatesList.ItemsSource = StateListSource;

            return;
        }

        /// <summary>
        /// Locates the ROM on the first external storage device, copies it into local storage when
        /// no local copy of the same size exists, then starts it by its bare name; any listed
        /// failure leaves the page.
        /// </summary>
        private async Task GetSDRom(string filename)
        {
            try
            {
                if (filename == null || filename.Length < 3)
                {
                    if (NavigationService.CanGoBack) NavigationService.GoBack();
                    else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
                }

                // Only the first device found is used; none at all is handled as a missing file.
                var ExternalDevs = await ExternalStorage.GetExternalStorageDevicesAsync();
                var SD = ExternalDevs.FirstOrDefault();
                if (SD == null)
                {
                    throw new FileNotFoundException();
                }
                ExternalStorageFile SDFile = await SD.GetFileAsync(filename);
                Stream file_stream = await SDFile.OpenForReadAsync();
                int sindex = filename.LastIndexOf("\\") + 1;
                if (sindex < 0 || sindex > filename.Length)
                {
                    sindex = 0;
                }
                string substrFilename = filename.Substring(sindex);
                bool NeedsCopy = false;

                // A local copy whose size differs from the SD file is deleted and re-copied; a
                // missing one is copied; if access is denied the check is skipped and the existing
                // local file is used.
                try{
                    StorageFile ApplicationFile = await ApplicationData.Current.LocalFolder.GetFileAsync(substrFilename);

                    if (ApplicationFile != null)
                    {
                        IRandomAccessStreamWithContentType file1 = await ApplicationFile.OpenReadAsync();
                        if (file_stream.Length != (long)file1.Size)
                        {
                            await ApplicationFile.DeleteAsync();
                            NeedsCopy = true;
                        }
                        file1.Dispose();
                    }
                    else
                    {
                        NeedsCopy = true;
                    }
                }
                catch (FileNotFoundException)
                {
                    NeedsCopy = true;
                }
                catch (UnauthorizedAccessException)
                {
                }
                file_stream.Dispose();

                // The copy runs before Start_Rom because the native loader opens the file by name
                // from local storage.
                if (NeedsCopy)
                {
                    await CopySDRom(filename);
                }

                await Start_Rom(substrFilename);
            }
            catch (InvalidOperationException)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
            catch (ArgumentNullException)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
            catch (ArgumentOutOfRangeException)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
            catch (UnauthorizedAccessException)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
            catch (FileNotFoundException)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
        }

        /// <summary>
        /// Starts the game or changes its disk by file name, then refreshes the slot thumbnails for
        /// the ROM named in the filename field.
        /// </summary>
        async Task Start_Rom(string substrFilename)
        {
            // A disk change reuses the running emulator instead of loading a new ROM, and DiskSwap
            // is cleared on both outcomes.
            if (DiskSwap)
            {
                // A ChangeDisk result of 1 leaves the page in the same way as a LoadRom result of
                // 1.
                if (m_d3dBackground.ChangeDisk(substrFilename) == 1)
                {
                    DiskSwap = false;
                    if (NavigationService.CanGoBack) NavigationService.GoBack();
                    else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
                }
                else
                {
                    DiskSwap = false;
                }
                // Drops the newest back-stack entry after the swap.
                NavigationService.RemoveBackEntry();
            }
            else if (m_d3dBackground.LoadRom(substrFilename, autoSave) == 1)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
                return;
            }
            else if (trialMode)
            {
                // Trial loads open the popup with a 30-second countdown driven by adTimer_Tick.
                adCounter = 30;
                adTimer.Interval = TimeSpan.FromSeconds(1);
                adTimer.Tick += adTimer_Tick;
                adTimer.Start();
                AdWindow.IsOpen = true;
            }
            // Still runs after a disk change, so the slot list matches the current ROM name.
            await UpdateStatesList(filename);
        }


        /// <summary>
        /// Copies a ROM from the SD card into isolated storage under its last path segment, showing
        /// progress in copyWindow; on any listed failure or cancel the partial copy is removed, and
        /// the finally block always closes the popup and releases both streams.
        /// </summary>
        private async Task CopySDRom(string filepath)
        {
            Stream SDFileStream = null;
            Stream AppFileStream = null;

            try
            {
                string destFilename = filepath.Substring(filepath.LastIndexOf("\\") + 1);
                var ExternalDevs = await ExternalStorage.GetExternalStorageDevicesAsync();
                var SD = ExternalDevs.FirstOrDefault();
                ExternalStorageFile SDFile = await SD.GetFileAsync(filepath);
                SDFileStream = await SDFile.OpenForReadAsync();

                if (SDFileStream != null)
                {
                    var isostore = IsolatedStorageFile.GetUserStoreForApplication();

                    // Requires the file size plus 20,000,000 bytes of free space, e.g. a
                    // 100,000,000-byte ROM needs 120,000,000 free.
                    if (isostore.AvailableFreeSpace < SDFileStream.Length + 20000000L)
                    {
                        MessageBox.Show("There's Not Enough Free Space to Copy File");
                        SDFileStream.Close();
                        SDFileStream.Dispose();
                        return;
                    }
                    try
                    {
                        // If the destination cannot be created the copy ends quietly; the finally
                        // block still closes the popup and disposes the SD stream.
                        AppFileStream = isostore.OpenFile(destFilename, System.IO.FileMode.Create);
                    }
                    catch (Exception)
                    {
                        copyWindow.IsOpen = false;
                        copyProgressBar.Value = 0;
                        
                        return;
                    }
                    // The popup must be open so its cancel button, wired to ctsCopy, can be
                    // pressed.
                    copyWindow.IsOpen = true;

                    // Multiplying by 1/1024 twice converts bytes to MiB, e.g. 23,068,672 bytes
                    // gives 22.0.
                    double SDFileSize = Convert.ToDouble((SDFileStream.Length) * 0.0009765625 * 0.0009765625);
                    copyProgressBar.Value = 0;
                    ctsCopy = new CancellationTokenSource();

                    // Files under 10 MiB are copied in one call with only a final progress step;
                    // larger ones go in 5 MiB chunks so the bar can advance.
                    if (SDFileSize < 10)
                    {
                        await SDFileStream.CopyToAsync(AppFileStream, 4096, ctsCopy.Token);

                        await AppFileStream.FlushAsync();
                        AppFileStream.Dispose();

                        copyProgressBar.Value = 100;
                        await Task.Delay(500);

                    }
                    else
                    {
                        // Convert.ToInt32 rounds to nearest, so 22 MiB gives 4 chunks and 23 MiB
                        // gives 5.
                        int vel = Convert.ToInt32(SDFileSize / 5);

                        // Each chunk advances the bar by 100/vel, e.g. 25 per chunk when vel is 4.
                        float porcent = 100.0f / vel;

                        for (int i = 0; i < vel; i++)
                        {
                            copyProgressBar.Value = i*porcent;
                            // Chunk size is capped at what remains, so when vel rounds up the last
                            // chunk is short and a chunk of zero bytes reads nothing.
                            int cuenta = Convert.ToInt32(SDFileStream.Length) - Convert.ToInt32(SDFileStream.Position);

                            int buffersize = 5242880;
                            if (cuenta < buffersize) buffersize = cuenta;

                            byte[] buffer = new byte[buffersize];

                            // ReadAsync may return fewer bytes than asked, so the loop keeps
                            // reading until the buffer is full.
                            for (int j = 0; j < buffersize; j += await SDFileStream.ReadAsync(buffer, j, buffersize - j, ctsCopy.Token)) ;
                            await AppFileStream.WriteAsync(buffer, 0, buffersize, ctsCopy.Token);
                        }

                        // Bytes left after rounding down vel are copied in one final block, e.g.
                        // 22 MiB with 4 chunks leaves 2 MiB here.
                        long dif2 = SDFileStream.Length - SDFileStream.Position;

                        if (dif2 > 0)
                        {
                            byte[] buffer2 = new byte[dif2];

                            for (int j2 = 0; j2 < dif2; j2 += await SDFileStream.ReadAsync(buffer2, j2, Convert.ToInt32(dif2 - j2), ctsCopy.Token)) ;

                            await AppFileStream.WriteAsync(buffer2, 0, Convert.ToInt32(dif2), ctsCopy.Token);
                        }
                        copyProgressBar.Value = 100;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                if (AppFileStream != null) AppFileStream.Dispose();
                // The partial file is removed by the name in the filename field, which is the same
                // last path segment as destFilename when GetSDRom starts the copy.
                if (IsolatedStorageFile.GetUserStoreForApplication().FileExists(filename))
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
            }
            catch (IsolatedStorageException)
            {
                if (AppFileStream != null) AppFileStream.Dispose();
                if (IsolatedStorageFile.GetUserStoreForApplication().FileExists(filename))
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
            }
            catch (NotSupportedException)
            {
                if (AppFileStream != null) AppFileStream.Dispose();
                if (IsolatedStorageFile.GetUserStoreForApplication().FileExists(filename))
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
            }
            catch (ArgumentNullException)
            {
                if (AppFileStream != null) AppFileStream.Dispose();
                if (IsolatedStorageFile.GetUserStoreForApplication().FileExists(filename))
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                if (AppFileStream != null) AppFileStream.Dispose();
                if (IsolatedStorageFile.GetUserStoreForApplication().FileExists(filename))
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
            }
            catch (FileNotFoundException)
            {
                if (AppFileStream != null) AppFileStream.Dispose();
                if (IsolatedStorageFile.GetUserStoreForApplication().FileExists(filename))
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
            }
            catch (OverflowException)
            {
                if (AppFileStream != null) AppFileStream.Dispose();
                if (IsolatedStorageFile.GetUserStoreForApplication().FileExists(filename))
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
            }
            catch (OperationCanceledException)
            {
                if (AppFileStream != null) AppFileStream.Dispose();
                if (IsolatedStorageFile.GetUserStoreForApplication().FileExists(filename))
                {
                    IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(filename);
                }
            }
            finally
            {
                // Runs after success, failure or cancel, so the popup never stays open and the bar
                // is reset for the next copy.
                copyWindow.IsOpen = false;
                copyProgressBar.Value = 0;
                if (SDFileStream != null)
                {
                    SDFileStream.Dispose();
                }
                if (AppFileStream != null)
                {
                    AppFileStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Cancels the token passed to every read and write of the current copy; the resulting
        /// OperationCanceledException removes the partial file.
        /// </summary>
        private void Copy_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (ctsCopy != null) {
                ctsCopy.Cancel();
            }
        }

        /// <summary>
        /// Copies a file shared by another app into the local folder, replacing any earlier copy,
        /// then starts it; listed I/O or access failures leave the page.
        /// </summary>
        private async void GetSharedRom(string filename)
        {
            try
            {
                // The local copy takes the bare file name, which is the name Start_Rom passes to
                // the native loader.
                await SharedStorageAccessManager.CopySharedFileAsync(ApplicationData.Current.LocalFolder, filename, NameCollisionOption.ReplaceExisting, fileID);
                
                await Start_Rom(filename);

            }
            catch (IOException)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
            catch (UnauthorizedAccessException)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
            catch (IsolatedStorageException)
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
            }
        }

        /// <summary>
        /// Saves the current frame as the thumbnail for a slot, overwriting an older one, and
        /// refreshes the slot list for user slots.
        /// </summary>
        async Task Save_State_Image(int currentstate)
        {
            int width;
            int height;
            int[] pixels;
            
            // The native side returns the frame as ARGB ints together with its visible width and
            // height.
            pixels = m_d3dBackground.GetFramebuffer(out width, out height);

            var bmp = new WriteableBitmap(width, height);
            try
            {
                int[] bp = bmp.Pixels;

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // The source array is read with a row stride of 640 pixels regardless of
                        // width, so each row is copied from its own 640-pixel row into the tightly
                        // packed bitmap.
                        bp[x + (width * y)] = pixels[x + (640 * y)];
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
           

            try
            {
                int sindex = filename.LastIndexOf("\\") + 1;
                // Same naming as UpdateStatesList, e.g. "game.cue" and slot 2 give
                // "game.cue2.jpg".
                string strFilename = filename.Substring(sindex, Enumerable.Count(filename) - sindex) + Convert.ToString(currentstate) + ".jpg";

                IStorageFile sf = await ApplicationData.Current.LocalFolder.CreateFileAsync(strFilename, CreationCollisionOption.ReplaceExisting);

                Stream file = await sf.OpenStreamForWriteAsync();

                // Writes a JPEG at quality 70 with no rotation.
                bmp.SaveJpeg(file, width, height, 0, 70);
                // An empty output file is removed so UpdateStatesList falls back to the stock
                // image for that slot.
                if (file.Length == 0)
                {
                    file.Dispose();
                    await sf.DeleteAsync();
                }
                file.Dispose();
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }
            catch (ArgumentNullException)
            {
                return;
            }
            catch (OverflowException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }

            // Slot 0 is the autosave slot and is not in the list, so no refresh is needed.
            if (currentstate != 0)
            {
                await UpdateStatesList(filename);
            }
        }

        /// <summary>
        /// Saves the emulator state to the chosen slot, then its thumbnail; any exception resets
        /// the emulator, and the game always resumes with the bar hidden.
        /// </summary>
        async void State_Save(object sender, EventArgs e) 
        {
            try
            {
                m_d3dBackground.SaveState(currentState);
                await Save_State_Image(currentState);
            }
            catch (Exception)
            {
                m_d3dBackground.Reset();
            }

            // hide_ui resumes only when the bar is visible, so the explicit Resume also covers a
            // bar that is already hidden.
            hide_ui();
            m_d3dBackground.Resume();
        }

        /// <summary>
        /// Loads the chosen slot; on any exception the emulator is reset instead, and the game then
        /// resumes with the bar hidden.
        /// </summary>
        void State_Load(object sender, EventArgs e)
        {
            try
            {
                m_d3dBackground.LoadState(currentState);
            }
            catch (Exception)
            {
                m_d3dBackground.Reset();
            }

            hide_ui();
            m_d3dBackground.Resume();
        }

        void Load_Rom(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/MainPage.xaml?reload=true", UriKind.Relative));
        }

        /// <summary>
        /// In trial mode the store prompt comes first, yet the slot popup still opens in load mode
        /// whatever the answer.
        /// </summary>
        void State_Load_Click(object sender, EventArgs e)
        {
            if (trialMode == true && MessageBox.Show(AppResources.FullVersionText, AppResources.BuyQuestionText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                marketplaceDetailTask.Show();
            }

            // Load mode for StateButton_Click; State_Save_Click sets true for save mode.
            SaveLoad = false;
            StatesWindow.IsOpen = true;
        }

        /// <summary>
        /// Mirror of State_Load_Click that opens the slot popup in save mode.
        /// </summary>
        void State_Save_Click(object sender, EventArgs e)
        {
            if (trialMode == true && MessageBox.Show(AppResources.FullVersionText, AppResources.BuyQuestionText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                marketplaceDetailTask.Show();
            }
            
            SaveLoad = true;
            StatesWindow.IsOpen = true;
        }

        /// <summary>
        /// Resets the running game and hides the bar, which resumes emulation.
        /// </summary>
        void Game_Reset(object sender, EventArgs e)
        {
            m_d3dBackground.Reset();
            hide_ui();
        }

        void Exit(object sender, EventArgs e)
        {
            m_d3dBackground.Exit();
        }

        /// <summary>
        /// The page orientation value is passed to the native side as its integer.
        /// </summary>
        void Page_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            m_d3dBackground.SetOrientation((int)e.Orientation);
        }

        /// <summary>
        /// Hides the bar and tray and resumes emulation, but only when the bar was visible, so
        /// repeated calls do not resume twice.
        /// </summary>
        void hide_ui()
        {

            if (ApplicationBar != null)
            {
                if (ApplicationBar.IsVisible)
                {
                    SystemTray.IsVisible = false;
                    ApplicationBar.IsVisible = false;
                    m_d3dBackground.Resume();
                }
            }
        }

        /// <summary>
        /// Shows tray and bar and pauses emulation; unlike hide_ui it runs unconditionally.
        /// </summary>
        void Show_ui()
        {
            SystemTray.IsVisible = true;
            if (ApplicationBar != null)
            {
                ApplicationBar.IsVisible = true;
            }
            m_d3dBackground.Pause();
        }

        /// <summary>
        /// The emulating flag tells the options page it was opened from a running game;
        /// OnNavigatedTo reapplies settings on return.
        /// </summary>
        void Open_Settings(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Options.xaml?emulating=true", UriKind.Relative));
        }


        void Choose_Slot(object sender, EventArgs e)
        {
            StatesWindow.IsOpen = true;
        }

        /// <summary>
        /// Handles a slot tap: trial users may use only slot 1, others confirm and then save or
        /// load the slot according to SaveLoad; conversion and cast errors are swallowed.
        /// </summary>
        private void StateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StateDef stateItem = (StateDef)((Button)sender).DataContext;

                // In trial mode any slot other than 1 closes the popup after the store prompt
                // without saving or loading.
                if (trialMode == true && Convert.ToInt32(stateItem.id) != 1) 
                {
                    if (MessageBox.Show(AppResources.FullVersionText, AppResources.BuyQuestionText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                        marketplaceDetailTask.Show();
                    }
                    StatesWindow.IsOpen = false;
                    return;
                }

                StatesWindow.IsOpen = false;
                // currentState changes only after the user confirms, so cancelling keeps the
                // previous slot.
                if (SaveLoad)
                {
                    if (MessageBox.Show(AppResources.SaveConfirmText, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        currentState = Convert.ToInt32(stateItem.id);
                        State_Save(sender, e);
                    }
                }
                else
                {
                    
                    if (MessageBox.Show(AppResources.LoadConfirmText, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        currentState = Convert.ToInt32(stateItem.id);
                        State_Load(sender, e);
                    }
                }


            }
            catch (ArgumentException)
            {

            }
            catch (FormatException)
            {

            }
            catch (OverflowException)
            {

            }
            catch (InvalidCastException)
            {

            }
        }

        private void StateImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        private void StateImageLoaded(object sender, ExceptionRoutedEventArgs e)
        {
                
        }

        /// <summary>
        /// Opens a file from isolated storage on a worker task and returns the stream, or null when
        /// the name is null, the file is missing or opening fails; the caller owns and disposes the
        /// stream.
        /// </summary>
        private Task<Stream> LoadImageAsync(String filename)
        {
            return Task.Factory.StartNew(() =>
            {
                Stream fileStream = null;

                try
                {
                    if (filename != null)
                    {
                        using (IsolatedStorageFile cacheStore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            try
                            {
                                if (cacheStore.FileExists(filename))
                                {
                                    fileStream = cacheStore.OpenFile(filename, System.IO.FileMode.Open, FileAccess.Read);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (IsolatedStorageException)
                {
                }
                return fileStream;
            });
        }

        /// <summary>
        /// Decodes a stored image into a BitmapImage, returning null when LoadImageAsync finds no
        /// file; a using block on a null stream is allowed and disposes nothing.
        /// </summary>
        public async Task<BitmapSource> FetchImage(String filename)
        {
            BitmapImage memmoryImage = null;
            using (Stream stream = await LoadImageAsync(filename))
            {
                if (stream != null)
                {
                    memmoryImage = new BitmapImage();
                    memmoryImage.SetSource(stream);
                }
                
            }
            return memmoryImage;
        }

        /// <summary>
        /// Button on the trial popup: it closes the popup once the countdown has reached zero, and
        /// before that it only offers the store page.
        /// </summary>
        private void adApplicationBarInfo_ButtonClick(object sender, ApplicationBarButtonClickEventArgs e)
        {
            if (adCounter == 0)
            {
                AdWindow.IsOpen = false;
                return;
            }
            if (MessageBox.Show(AppResources.FullVersionText, AppResources.BuyQuestionText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                marketplaceDetailTask.Show();
            }
        }
        
    }
}
