/*
 * Lists game files from the app's local folder, the first SD card and OneDrive, keeps a
 * most-recent-first list of up to eight launched games saved as XML in isolated storage, and opens
 * the chosen game by navigating to GameView.xaml with a query string. Item taps all reach one
 * click handler, which uses the panorama's selected index to pick the recent, local/SD or OneDrive
 * logic; a folder entry re-lists instead of launching. Every OneDrive call needs client, which
 * exists only after the sign-in control reports a connected session. Save states and memory cards
 * are copied to and from a PSXsaves folder there. The CancellationTokenSource fields and the
 * uploading and downloading flags together decide whether a transfer button starts work or offers
 * to cancel it. Context-menu actions rename, delete, pin or forget entries and then refresh the
 * affected lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Storage;
using Microsoft.Phone.Tasks;
using Telerik.Windows.Controls;
using System.IO.IsolatedStorage;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Live.Controls;
using Microsoft.Live;
using PhoneDirect3DXamlAppInterop.Resources;
using System.Threading;
using System.Windows.Input;
using Microsoft.Phone.Shell;
using Windows.Storage;
using Microsoft.Phone.Info;
using Windows.ApplicationModel.Store;
using System.Xml.Serialization;
using System.Xml;
using Windows.Phone.Storage.SharedAccess;

namespace PhoneDirect3DXamlAppInterop
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Entries for game files in the app's local folder; GetFiles clears and refills it on
        /// every scan and regroups it into FileList.
        /// </summary>
        private List<GameDesc> InternalDescSource = new List<GameDesc>();
        /// <summary>
        /// Grouped source bound to RomList. GetFiles and GetFilesSD both replace it, so the list
        /// shows whichever storage was scanned last. It is still null when the constructor binds
        /// it, so RomList starts empty.
        /// </summary>
        private List<AlphaKeyGroup<GameDesc>> FileList = null;

        /// <summary>
        /// SD-card entries, cleared at the start of each GetFilesSD call before the card is
        /// queried.
        /// </summary>
        private List<GameDesc> SDDescSource = new List<GameDesc>();
        /// <summary>
        /// Launch history, newest first. loadRecent and updateRecent cap it at eight entries, and
        /// updateRecent rewrites recentRoms.xml after each change it makes.
        /// </summary>
        private List<GameDesc> RecentDescSource = new List<GameDesc>();
        private List<GameDesc> LocalDescSource = new List<GameDesc>();
        /// <summary>
        /// Holds StorageFile objects, not GameDesc entries. GetSaveFiles and GetMemFiles both clear
        /// and refill it, so it reflects whichever ran last; each upload method calls one of them
        /// immediately before iterating it.
        /// </summary>
        private List<StorageFile> SaveDescSource = new List<StorageFile>();
        /// <summary>
        /// OneDrive entries for the folder listed last, rebuilt in full by GetOneDriveList.
        /// </summary>
        private List<GameDesc> SkyDescSource = new List<GameDesc>();
        private List<AlphaKeyGroup<GameDesc>> SkyFileList = null;
        /// <summary>
        /// Instance whose FirstRunSetting decides whether a full install runs the licence check in
        /// MainPage_Loaded.
        /// </summary>
        private AppSettings settings = new AppSettings();
        /// <summary>
        /// Null until btnSignin_SessionChanged sees a connected session; each OneDrive method
        /// checks it first and returns early when it is missing.
        /// </summary>
        private LiveConnectClient client;
        /// <summary>
        /// Token source for the single game download started from the OneDrive list;
        /// btnCancelDownload_Click cancels it.
        /// </summary>
        private CancellationTokenSource ctsDownload;
        /// <summary>
        /// Created anew for each uploaded file and reset to null in the upload methods' finally
        /// blocks. While it is non-null, the four transfer click handlers show a cancel prompt
        /// instead of starting work.
        /// </summary>
        private CancellationTokenSource ctsUpload;
        /// <summary>
        /// Download counterpart of ctsUpload, created per downloaded file and reset to null in the
        /// download methods' finally blocks.
        /// </summary>
        private CancellationTokenSource ctsDownloadS;
        
        /// <summary>
        /// Filled by TryGetValue in MainPage_Loaded, so it is null when the page was opened without
        /// a reload parameter. Check_Licence only considers redirecting to help in that null case.
        /// </summary>
        private string reload;

        private Microsoft.Phone.Marketplace.LicenseInformation licence;
        private AppSettings appSettings;
        /// <summary>
        /// Name of the local file picked in ContextRenameTapped, held until the rename popup's
        /// confirm button uses it.
        /// </summary>
        private string oldFilename;

        private RadRateApplicationReminder radRateApplicationReminder;

        /// <summary>
        /// Builds the minimized, half-transparent application bar in code with a settings and a
        /// help button, and hooks Loaded and BackKeyPress. The Loaded handler does the real
        /// start-up work, because it needs the navigation query string.
        /// </summary>
        public MainPage()
        {
            appSettings = new AppSettings();
            InitializeComponent();
            RomList.ItemsSource = FileList;
            btnCancelDownload.IsEnabled = false;
            radRateApplicationReminder = new RadRateApplicationReminder();
            // MainPage_Loaded replaces this count with 5 before Notify is called.
            radRateApplicationReminder.RecurrencePerUsageCount = 2;

            this.Loaded += MainPage_Loaded;
            this.BackKeyPress += MainPage_BackKeyPress;

            // Lets the Telerik interaction effect apply to ListBox controls as well.
            InteractionEffectManager.AllowedTypes.Add(typeof(ListBox));

            ApplicationBar = new ApplicationBar();
            ApplicationBar.IsMenuEnabled = false;
            ApplicationBar.IsVisible = true;
            ApplicationBar.Opacity = 0.5;
            ApplicationBar.Mode = ApplicationBarMode.Minimized;
            ApplicationBarIconButton settingsButton = new ApplicationBarIconButton(new Uri("/Assets/feature.settings.png", UriKind.Relative));
            settingsButton.Text = AppResources.SettingsButtonText;
            settingsButton.Click += new EventHandler(Settings_Click);
            ApplicationBarIconButton helpButton = new ApplicationBarIconButton(new Uri("/Assets/questionmark.png", UriKind.Relative));
            helpButton.Text = AppResources.HelpText;
            helpButton.Click += new EventHandler(HelpButton_Click);

            ApplicationBar.Buttons.Add(settingsButton);
            ApplicationBar.Buttons.Add(helpButton);
        }

        private void MainPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        /// <summary>
        /// Treats the app as licensed if any in-app product in the store listing has an active
        /// licence. When none is active and the page was not opened as a reload, it sends the user
        /// to the help page on roughly half of the calls, since NextDouble returns a value in [0,
        /// 1). Any exception from the store calls is swallowed, so on failure the page simply stays
        /// where it is.
        /// </summary>
        private async Task Check_Licence()
        {
            try
            {
                bool licenced = false;
                ListingInformation listingInformation = await CurrentApp.LoadListingInformationAsync();

                foreach (var item in listingInformation.ProductListings)
                {

                    // Every listing is visited; one active product is enough, and later inactive
                    // ones do not clear the flag.
                    if (CurrentApp.LicenseInformation.ProductLicenses[item.Value.ProductId].IsActive == true)
                    {
                        licenced = true;
                    }
                }

                if (!licenced && reload == null)
                {
                    if (new Random().NextDouble() < 0.5)
                        NavigationService.Navigate(new Uri("/Help.xaml", UriKind.Relative));
                }
            }
            catch (Exception e)
            {

            }
        }

        #region RomManagementFile

        /// <summary>
        /// Runs on each Loaded event. It refreshes the recent list from disk, shows the rating
        /// reminder, and reads the swap, reload and fileToken query parameters in that order. It
        /// then runs the licence check, either on every load for a trial install or once on the
        /// first run of a full install.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            radRateApplicationReminder.AllowUsersToSkipFurtherReminders = true;
            radRateApplicationReminder.RecurrencePerUsageCount = 5;
            loadRecent();
            progressBar.Visibility = Visibility.Collapsed;

            radRateApplicationReminder.Notify();

            string fileToken;
            
            string swap;
            // This is the only place DiskSwap is assigned. Once it is true, every launch from the
            // local/SD and recent lists adds &swap=true to the GameView query.
            if (NavigationContext.QueryString.TryGetValue("swap", out swap) && swap == "true")
            {
                DiskSwap = true;
            }
            // reload=true clears the whole back stack, so Back from this page leaves the app
            // instead of returning to an earlier page. An UnauthorizedAccessException while
            // removing entries is ignored, and the remaining entries stay.
            if (NavigationContext.QueryString.TryGetValue("reload", out reload) && reload == "true")
            {
                try
                {
                    while (NavigationService.CanGoBack)
                        NavigationService.RemoveBackEntry();
                }
                catch (UnauthorizedAccessException eUnauth)
                {}
            }
            
            // A fileToken parameter means the page was opened for a shared file. The file's name
            // is added to the recent list and the token is forwarded to GameView. The key is
            // removed first so that a later Loaded on this page does not navigate again with the
            // same token.
            if (NavigationContext.QueryString.TryGetValue("fileToken", out fileToken))
            {
                NavigationContext.QueryString.Remove("fileToken");
                string shareName = SharedStorageAccessManager.GetSharedFileName(fileToken);
                // The shared name fills both string slots and the size text is empty, so a later
                // share of the same file matches this entry on Name, Size and FilePath and
                // replaces it instead of duplicating it.
                GameDesc shareItem = new GameDesc(shareName, "", shareName, false, false);
                updateRecent(shareItem, true);
                string update = "/GameView.xaml?fileToken=" + fileToken;
                NavigationService.Navigate(new Uri(update, UriKind.Relative));
            }
            


            licence = new Microsoft.Phone.Marketplace.LicenseInformation();
            
            // A trial install checks the store licence on every load. A full install checks only
            // when FirstRunSetting is still set, and clears the setting so later loads skip the
            // check.
            if (licence.IsTrial())
            {
                Check_Licence();
                return;
            }
            if (settings.FirstRunSetting)
            {
                settings.FirstRunSetting = false;
                Check_Licence();
                return;
            }
        }
        

        /// <summary>
        /// Merges the entries saved in recentRoms.xml into RecentDescSource, skipping any whose
        /// Name, Size and FilePath all match an entry already present, then rebinds RecentRomList.
        /// Argument, isolated-storage, invalid-operation and serialization exceptions are
        /// swallowed, which leaves the in-memory list unchanged.
        /// </summary>
        private void loadRecent()
        {
            try
            {
                XmlSerializer RecentSerializer1 = new XmlSerializer(RecentDescSource.GetType());
                IsolatedStorageFile RecentIsoStore1 = IsolatedStorageFile.GetUserStoreForApplication();

                using IsolatedStorageFileStream RecentIsoReadStream1 = new IsolatedStorageFileStream("recentRoms.xml", FileMode.Open, RecentIsoStore1);
                if (RecentIsoReadStream1 == null)
                    return;
                XmlReader RecentXReader1 = XmlReader.Create(RecentIsoReadStream1);

                List<GameDesc> newList = (List<GameDesc>)RecentSerializer1.Deserialize(RecentXReader1);

                if (SDDescSource == null)
                    return;

                
                bool contain;
                // Entries are appended in file order, so the saved newest-first order is kept
                // behind anything already in memory.
                foreach (GameDesc game in newList)
                {
                    contain = false;
                    foreach (GameDesc cur in RecentDescSource)
                    {
                        if(game.Name == cur.Name && game.Size == cur.Size && game.FilePath == cur.FilePath)
                        {
                            contain = true;
                        }
                    }
                    if (!contain)
                    {
                        RecentDescSource.Add(game);
                    }
                    // The list grows by at most one per iteration, so removing index 8 caps it at
                    // eight. Example: loading a file of ten distinct entries into an empty list
                    // adds the ninth and removes it again at once, then does the same with the
                    // tenth, keeping the first eight.
                    if (RecentDescSource.Count > 8)
                    {
                        RecentDescSource.RemoveAt(8);
                    }
                }
                // Setting ItemsSource to null first makes the control re-read the same List
                // instance. A plain List raises no change notifications, so re-assigning the same
                // reference alone would not refresh the display.
                RecentRomList.ItemsSource = null;
                RecentRomList.ItemsSource = RecentDescSource;
               
                
                RecentIsoReadStream1.Dispose();
            }
            catch (ArgumentException e)
            {}
            catch (IsolatedStorageException e)
            {}
            catch (InvalidOperationException e)
            {}
            catch (System.Runtime.Serialization.SerializationException e)
            {}
        }

        /// <summary>
        /// Set only from the swap query parameter. When true, the list and recent handlers append
        /// &amp;swap=true to their GameView queries; tile pins do not.
        /// </summary>
        private bool DiskSwap;

        /// <summary>
        /// Disables both storage buttons and the list while the local folder is scanned, so a
        /// second scan cannot start and no half-built list can be tapped. All of them are
        /// re-enabled once GetFiles completes.
        /// </summary>
        private async void Button_Internal_Click(object sender, RoutedEventArgs e)
        {
            btn_Internal.IsEnabled = false;
            btn_SDCard.IsEnabled = false;
            RomBusyIndicator.IsRunning = true;
            RomList.IsEnabled = false;
            
            await GetFiles("");
            
            RomBusyIndicator.IsRunning = false;
            btn_Internal.IsEnabled = true;
            btn_SDCard.IsEnabled = true;
            RomList.IsEnabled = true;

        }

        
        /// <summary>
        /// Same guard as Button_Internal_Click, around the SD-card listing.
        /// </summary>
        private async void Button_SDCard_Click(object sender, RoutedEventArgs e)
        {
            btn_Internal.IsEnabled = false;
            btn_SDCard.IsEnabled = false;
            RomBusyIndicator.IsRunning = true;
            RomList.IsEnabled = false;
            
            await GetFilesSD("");
            
            RomBusyIndicator.IsRunning = false;
            btn_Internal.IsEnabled = true;
            btn_SDCard.IsEnabled = true;
            RomList.IsEnabled = true;

        }

        /// <summary>
        /// Handles a tap in the local/SD list; a null argument falls back to the list's selected
        /// item. A folder re-lists its contents from the storage it came from. A file is moved to
        /// the top of the recent list and opened in GameView, passed as sdfilename for SD files and
        /// as infilename for local ones.
        /// </summary>
        private void RomList_Item_Selected(GameDesc currentItem)
        {
            if (currentItem == null)
            {
                currentItem = (GameDesc)RomList.SelectedItem;
            }
            
            if (currentItem == null)
                return;
            if (currentItem.isFolder)
            {
                if(currentItem.originSD)
                {
                    // Not awaited, so this returns while the listing is still loading; RomList is
                    // rebound when GetFilesSD finishes.
                    GetFilesSD(currentItem.FilePath);
                }
                else
                {
                    // Also not awaited; the list is rebound when GetFiles completes.
                    GetFiles(currentItem.FilePath);
                }
                return;
            }
            
            // The entry is recorded before navigation, so the recent list and recentRoms.xml
            // already hold it when the user comes back to this page.
            updateRecent(currentItem, true);
            string querry;

            if (currentItem.originSD)
            {
                if (DiskSwap)
                    querry = "/GameView.xaml?sdfilename=" + currentItem.FilePath + "&swap=true";
                else
                    querry = "/GameView.xaml?sdfilename=" + currentItem.FilePath;
                NavigationService.Navigate(new Uri(querry, UriKind.Relative));
                return;
            }
            
            if (DiskSwap)
                querry = "/GameView.xaml?infilename=" + currentItem.FilePath + "&swap=true";
            else
                querry = "/GameView.xaml?infilename=" + currentItem.FilePath;
            NavigationService.Navigate(new Uri(querry, UriKind.Relative));

        }

        #endregion

        #region SkyDrive

        /// <summary>
        /// Handles a tap in the OneDrive list. A folder is listed in place. For a file, the size is
        /// fetched first, and an oversized file has its source link opened with the system launcher
        /// instead of being downloaded. Otherwise the content is downloaded into isolated storage
        /// under the item's name, progressBar shows progress, btnCancelDownload can cancel, and the
        /// user is asked whether to run the file.
        /// </summary>
        private async void SkyRomList_Item_Selected(GameDesc currentItem)
        {
            if (client == null)
                return;

            if (currentItem == null)
            {
                currentItem = (GameDesc)SkyRomList.SelectedItem;
            }

            if (currentItem == null)
                return;

            if (currentItem.isFolder)
            {
                await GetOneDriveList(currentItem.FilePath);
                return;
            }
            progressBar.Value = 0;
            progressBar.Visibility = Visibility.Visible;
            var progressHandler = new Progress<LiveOperationProgress>(DownloadProgressChanged);
            ctsDownload = new CancellationTokenSource();
            BusyIndicator.IsRunning = true;
            btnCancelDownload.IsEnabled = true;
            SkyRomList.IsEnabled = false;
            try
            {
                LiveOperationResult result = await client.GetAsync(currentItem.FilePath);
                dynamic fileInfo = result.Result;
                // The threshold is the app memory limit plus 20 × 1024 × 1024 bytes. Example: a 30
                // MB file with 100 MB already in use gives 130 MB, which takes the launcher path
                // only when the limit is below 110 MB.
                long size = (int)fileInfo.size + Microsoft.Phone.Info.DeviceStatus.ApplicationCurrentMemoryUsage;
                if(size > Microsoft.Phone.Info.DeviceStatus.ApplicationMemoryUsageLimit+1024*1024*20)
                {
                    btnCancelDownload.IsEnabled = false;
                    BusyIndicator.IsRunning = false;
                    SkyRomList.IsEnabled = true;
                    var launcher = await Windows.System.Launcher.LaunchUriAsync(new Uri((string)fileInfo.source, UriKind.RelativeOrAbsolute));
                    
                    return;
                }
                // The /content suffix asks the Live API for the file body rather than its
                // metadata. Cancelling ctsDownload surfaces as the TaskCanceledException handled
                // below.
                var downloadResult = await client.DownloadAsync(currentItem.FilePath + "/content", ctsDownload.Token, progressHandler);
                // FileMode.Create overwrites any local file with the same name.
                var isoFileStream = new IsolatedStorageFileStream(currentItem.Name, FileMode.Create, IsolatedStorageFile.GetUserStoreForApplication());
                await downloadResult.Stream.CopyToAsync(isoFileStream);

                progressBar.Visibility = Visibility.Collapsed;

                isoFileStream.Flush();
                isoFileStream.Dispose();
                // From here the item refers to the local copy, so the recent entry and GameView
                // use the isolated-storage name instead of the OneDrive id.
                currentItem.FilePath = currentItem.Name;
                progressBar.Value = 0;
                btnCancelDownload.IsEnabled = false;
                BusyIndicator.IsRunning = false;
                SkyRomList.IsEnabled = true;
                // The downloaded copy stays on the device even when the user chooses Cancel.
                if (MessageBox.Show(AppResources.RunQuerryText + " " + currentItem.Name, AppResources.DownloadFinishedText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    updateRecent(currentItem, true);
                    string update = "/GameView.xaml?infilename=" + currentItem.Name;
                    NavigationService.Navigate(new Uri(update, UriKind.Relative));
                }
            }
            catch (ArgumentNullException ex)
            {
                // Every handler restores the same UI state. Only null-reference and Live Connect
                // errors also show a message; argument, not-supported and cancellation errors end
                // quietly.
                progressBar.Value = 0;
                btnCancelDownload.IsEnabled = false;
                BusyIndicator.IsRunning = false;
                SkyRomList.IsEnabled = true;
            }
            catch (NotSupportedException ex)
            {
                progressBar.Value = 0;
                btnCancelDownload.IsEnabled = false;
                BusyIndicator.IsRunning = false;
                SkyRomList.IsEnabled = true;
            }
            catch (TaskCanceledException ex)
            {
                progressBar.Value = 0;
                btnCancelDownload.IsEnabled = false;
                BusyIndicator.IsRunning = false;
                SkyRomList.IsEnabled = true;
            }
            catch (NullReferenceException ex)
            {
                RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, ex.Message);
                progressBar.Value = 0;
                btnCancelDownload.IsEnabled = false;
                BusyIndicator.IsRunning = false;
                SkyRomList.IsEnabled = true;
            }
            catch (LiveConnectException ex)
            {
                RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, ex.Message);
                progressBar.Value = 0;
                btnCancelDownload.IsEnabled = false;
                BusyIndicator.IsRunning = false;
                SkyRomList.IsEnabled = true;
            }
            

        }
        /// <summary>
        /// The Progress instance is created on the UI thread in SkyRomList_Item_Selected, so
        /// reports arrive there and the bar can be set directly.
        /// </summary>
        private void DownloadProgressChanged(LiveOperationProgress progress)
        {
            progressBar.Value = progress.ProgressPercentage;
        }
        /// <summary>
        /// On a connected session, creates the Live client that every OneDrive method depends on
        /// and loads the root listing. Other session statuses are not handled here. Only
        /// cancellation is caught, so any other error from the listing leaves the busy indicator
        /// running.
        /// </summary>
        private async void btnSignin_SessionChanged(object sender, LiveConnectSessionChangedEventArgs e)
        {
            if (e.Status == LiveConnectSessionStatus.Connected)
            {
                
                client = new LiveConnectClient(e.Session);
                BusyIndicator.IsRunning = true;
                SkyRomList.IsEnabled = false;
                try
                {
                    await GetOneDriveList("");
                    
                    BusyIndicator.IsRunning = false;
                    SkyRomList.IsEnabled = true;
                }
                catch (TaskCanceledException ex)
                {
                    BusyIndicator.IsRunning = false;
                    SkyRomList.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Affects only the single game download. Save and memory-card transfers are cancelled
        /// through ctsUpload and ctsDownloadS from their own buttons.
        /// </summary>
        private void btnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            if (ctsDownload != null)
            {
                ctsDownload.Cancel();
            }
        }

        #endregion

        private void HelpButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Help.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Launches a recent entry the same way RomList_Item_Selected launches a file, moving it
        /// back to the top first. Folders are not special-cased, because only file entries are ever
        /// inserted into the recent list.
        /// </summary>
        private void Recent_Item_Selected(GameDesc currentItem)
        {
            if (currentItem == null)
            {
                currentItem = (GameDesc)RecentRomList.SelectedItem;
            }

            if (currentItem == null)
                return;
            
            updateRecent(currentItem, true);
            string querry;

            if (currentItem.originSD)
            {
                if (DiskSwap)
                    querry = "/GameView.xaml?sdfilename=" + currentItem.FilePath + "&swap=true";
                else
                    querry = "/GameView.xaml?sdfilename=" + currentItem.FilePath;
                NavigationService.Navigate(new Uri(querry, UriKind.Relative));
                return;
            }
            if (DiskSwap)
                querry = "/GameView.xaml?infilename=" + currentItem.FilePath + "&swap=true";
            else
                querry = "/GameView.xaml?infilename=" + currentItem.FilePath;
            NavigationService.Navigate(new Uri(querry, UriKind.Relative));
        }

        private void Settings_Click(object sender, System.EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Options.xaml", UriKind.Relative));
        }
        
        /// <summary>
        /// Asks for confirmation, then deletes the selected RomList item's file from the local
        /// folder by name. The local folder is re-listed in the finally block whether or not the
        /// delete succeeded, and an access-denied error is ignored. Unlike ContextDeleteTapped, the
        /// recent list is left as it is.
        /// </summary>
        private async void Delete_Click(object sender, System.EventArgs e)
        {
            GameDesc currentItem = (GameDesc)RomList.SelectedItem;
            string filename = currentItem.Name;
            string filenameWarning = AppResources.DeleteWarningText + filename + " ?";
            if (MessageBox.Show(filenameWarning, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                try
                {
                    StorageFile fileS = await ApplicationData.Current.LocalFolder.GetFileAsync(filename);

                    if (fileS != null)
                        await fileS.DeleteAsync();
                }
                catch (UnauthorizedAccessException eUnauth)
                {
                    
                }
                finally
                {
                    GetFiles("");
                }
            }
        }
        /// <summary>
        /// All item buttons share this click handler, and the panorama's selected index decides
        /// which list the item belongs to: 0 is recent, 1 is local/SD and 2 is OneDrive. Any other
        /// index does nothing.
        /// </summary>
        private void CurrentItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            GameDesc currentItem = (GameDesc)((Button)sender).DataContext;

            switch (PanoramaPage.SelectedIndex)
            {
                case 0:
                    Recent_Item_Selected(currentItem);
                    break;
                case 1:
                    RomList_Item_Selected(currentItem);
                    break;
                case 2:
                    // SkyRomList_Item_Selected is async void, so the download continues after this
                    // handler returns.
                    SkyRomList_Item_Selected(currentItem);
                    break;
            }
        }

        private void CurrentItem_Hold(object sender, System.Windows.Input.GestureEventArgs e)
        {
        }
        
        /// <summary>
        /// Drops the entry from the recent list and its saved file only; the game file itself is
        /// untouched.
        /// </summary>
        private async void ContextRemoveTapped(object sender, Telerik.Windows.Controls.ContextMenuItemSelectedEventArgs e)
        {
            GameDesc currentItem = (GameDesc) ((Telerik.Windows.Controls.RadContextMenuItem)sender).DataContext;
            updateRecent(currentItem, false);
        }
        /// <summary>
        /// Removes any entry that matches currDesc on Name, Size and FilePath. When insert is true
        /// it puts the entry back at the front, then trims the list to eight, rebinds RecentRomList
        /// and rewrites recentRoms.xml in full. With insert false it is a plain removal, which the
        /// remove and delete context actions use.
        /// </summary>
        private void updateRecent(GameDesc currDesc, bool insert)
        {
            

            try
            {
                if (currDesc == null)
                    return;
                // Find returns null when nothing matches, and Remove(null) then simply returns
                // false, so a new entry is inserted without error.
                RecentDescSource.Remove(RecentDescSource.Find(delegate(GameDesc arg)
                {
                    if (currDesc.Name == arg.Name && currDesc.Size == arg.Size && currDesc.FilePath == arg.FilePath)
                        return true;
                    return false;
                }));
                if(insert)
                    RecentDescSource.Insert(0, currDesc);
                // Example: with eight entries, inserting a new game at index 0 gives nine, and the
                // former eighth entry, now at index 8, is dropped.
                if (RecentDescSource.Count > 8)
                {
                    RecentDescSource.RemoveAt(8);
                }
                // Re-assigning through null forces the control to re-read the list, as in
                // loadRecent.
                RecentRomList.ItemsSource = null;
                RecentRomList.ItemsSource = RecentDescSource;
                
                    


                XmlSerializer RecentSerializer = new XmlSerializer(RecentDescSource.GetType());
                IsolatedStorageFile RecentIsoStore = IsolatedStorageFile.GetUserStoreForApplication();

                // FileMode.Create truncates the old file, so a successful write leaves
                // recentRoms.xml matching RecentDescSource exactly.
                IsolatedStorageFileStream RecentIsoWriteStream = new IsolatedStorageFileStream("recentRoms.xml", FileMode.Create, RecentIsoStore);
                if (RecentIsoWriteStream == null)
                    return;
                XmlWriter RecentXWriter = XmlWriter.Create(RecentIsoWriteStream);
                RecentSerializer.Serialize(RecentXWriter, RecentDescSource);
                RecentIsoWriteStream.Flush();
                RecentIsoWriteStream.Dispose();
            }
            catch (Exception e)
            {
                // The catch above takes every exception. Each type test returns, and other types
                // fall through to the end, so any failure is swallowed and the in-memory list
                // keeps the change even when the file was not written.
                if (e is IsolatedStorageException)
                {
                    return;
                }
                else if (e is ArgumentException)
                {
                    return;
                }
                else if (e is InvalidOperationException)
                {
                    return;
                }
            }

        }
        /// <summary>
        /// Only local files that are not folders can be deleted; SD entries and folders are
        /// ignored. After confirmation the file is deleted. The finally block then removes the
        /// entry from the recent list and re-lists the local folder, so both refreshes happen even
        /// when deletion throws one of the ignored exceptions.
        /// </summary>
        private async void ContextDeleteTapped(object sender, Telerik.Windows.Controls.ContextMenuItemSelectedEventArgs e)
        {
            GameDesc currentItem = (GameDesc) ((Telerik.Windows.Controls.RadContextMenuItem)sender).DataContext;
            if (currentItem != null && !currentItem.originSD && !currentItem.isFolder)
            {
                string filename = currentItem.Name;
                string filenameWarning = AppResources.DeleteWarningText + " " + filename + " ?";
                if (MessageBox.Show(filenameWarning, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    try
                    {
                        StorageFile fileS = await ApplicationData.Current.LocalFolder.GetFileAsync(filename);
                            
                        if (fileS != null)
                        {
                            await fileS.DeleteAsync();
                           
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    finally
                    {
                        updateRecent(currentItem, false);
                        GetFiles("");
                    }
                }
            }
        }
        /// <summary>
        /// Pins a Start tile for the item. The title is the name up to its last dot. The background
        /// is the isolated-storage image named after the item plus "1.jpg", copied into
        /// Shared/ShellContent, the folder tiles can read isostore images from. The tile opens
        /// GameView with sdfilename set to the SD path, or with infilename set to the local name,
        /// and never with the swap flag.
        /// </summary>
        private void ContextPinTapped(object sender, Telerik.Windows.Controls.ContextMenuItemSelectedEventArgs e)
        {
            try
            {
                GameDesc currentItem = (GameDesc)((Telerik.Windows.Controls.RadContextMenuItem)sender).DataContext;

                Telerik.Windows.Controls.RadExtendedTileData data = new Telerik.Windows.Controls.RadExtendedTileData();
                data.BackBackgroundImage = new Uri("/assets/tiles/FlipCycleTileMedium.png", UriKind.Relative);
                // A name without a dot makes LastIndexOf return -1, and Substring then throws
                // ArgumentOutOfRangeException. That exception is an ArgumentException, so the
                // catch below absorbs it and no tile is created.
                data.Title = currentItem.Name.Substring(0, currentItem.Name.LastIndexOf("."));
                data.BackTitle = "ObneRen";
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                if (!isoStore.DirectoryExists("Shared/ShellContent"))
                {
                    isoStore.CreateDirectory("Shared/ShellContent");
                }
                string fileNameString = currentItem.Name + "1.jpg";
                // The copy overwrites an older image of the same name. Without a source file the
                // copy is skipped, but the URI below is still set to that path.
                if (isoStore.FileExists(fileNameString))
                {
                    isoStore.CopyFile(fileNameString, "Shared/ShellContent/" + fileNameString, true);
                }
                data.BackgroundImage = new Uri("isostore:/Shared/ShellContent/" + fileNameString, UriKind.RelativeOrAbsolute);
                
                if(currentItem.originSD)
                    Telerik.Windows.Controls.LiveTileHelper.CreateOrUpdateTile(data,  new Uri("/GameView.xaml?sdfilename="+currentItem.FilePath, UriKind.RelativeOrAbsolute));
                else
                    Telerik.Windows.Controls.LiveTileHelper.CreateOrUpdateTile(data, new Uri("/GameView.xaml?infilename=" + currentItem.Name, UriKind.RelativeOrAbsolute));
            }
            catch (IsolatedStorageException)
            { }
            catch (InvalidOperationException)
            { }
            catch (ArgumentException)
            { }
            catch (NotSupportedException)
            { }
        }

        /// <summary>
        /// Only local files that are not folders can be renamed. After confirmation it stores the
        /// current name in oldFilename, prefills the text box and opens renameWindow; the rename
        /// itself happens in ApplicationBarInfo_ButtonClick.
        /// </summary>
        private void ContextRenameTapped(object sender, Telerik.Windows.Controls.ContextMenuItemSelectedEventArgs e)
        {
            GameDesc currentItem = (GameDesc) ((Telerik.Windows.Controls.RadContextMenuItem)sender).DataContext;
            if (currentItem == null || currentItem.originSD == true || currentItem.isFolder == true)
                return;
            string filename = currentItem.Name;
            string filenameWarning = AppResources.RenameWarningText + filename + " ?" + AppResources.RenameMessageText;
            if (MessageBox.Show(filenameWarning, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                oldFilename = filename;
                newName.Text = oldFilename;
                renameWindow.IsOpen = true;
            }
        }

        /// <summary>
        /// Handles the rename popup's buttons, telling them apart by their localized text. Confirm
        /// with a non-empty name renames the file found by oldFilename and re-lists the local
        /// folder in the finally block. Any other button only closes the popup. Access and I/O
        /// errors from the rename are ignored.
        /// </summary>
        private async void ApplicationBarInfo_ButtonClick(object sender, ApplicationBarButtonClickEventArgs e)
        {
            
            if (e.Button.Text == AppResources.ConfirmText)
            {
                if (newName.Text != "")
                {
                    try
                    {
                        StorageFile fileS = await ApplicationData.Current.LocalFolder.GetFileAsync(oldFilename);

                        if (fileS != null)
                            await fileS.RenameAsync(newName.Text);
                    }
                    catch (UnauthorizedAccessException eUnauth)
                    {
                    }
                    catch (IOException eIO)
                    {
                    }
                    finally
                    {
                        GetFiles("");
                    }
                }
                renameWindow.IsOpen = false;
            }
            else
            {
                renameWindow.IsOpen = false;
            }
        }

        /// <summary>
        /// After confirmation, deletes every top-level file in the local folder whose extension is
        /// exactly mcr. Example: for "slot1.mcr", LastIndexOf gives 5, nameStart is 6 and the
        /// three-character substring is "mcr", so the file is deleted; "slot1.mcr.bak" yields "bak"
        /// and is kept.
        /// </summary>
        private async void ClearMemorycardsClick(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(AppResources.DeleteMemWarnText, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                try
                {
                    var folder = ApplicationData.Current.LocalFolder;

                    var files = await folder.GetItemsAsync();
                    foreach (var file in files)
                    {
                        if (file.IsOfType(StorageItemTypes.File))
                        {
                            try
                            {
                                int nameStart = file.Name.LastIndexOf(".") + 1;
                                string type = file.Name.Substring(nameStart, file.Name.Count() - nameStart);

                                // A name without a dot gives nameStart 0, so the whole name is
                                // compared and only a file named exactly mcr would match.
                                if (type != "mcr" || type.Count() > 3)
                                {
                                    continue;
                                }
                            }
                            catch (ArgumentException aex)
                            {
                                continue;
                            }
                            await file.DeleteAsync();
                        }
                    }
                }
                catch (ArgumentException)
                { }
                catch (NullReferenceException)
                { }
            }
        }

        /// <summary>
        /// Starts a save-state upload only when neither transfer token is set and no upload is
        /// running. Otherwise the tap becomes a prompt that cancels ctsUpload. The uploading flag
        /// is shared with UploadMemClick, so only one upload of either kind runs at a time.
        /// </summary>
        private async void UploadSavesClick(object sender, RoutedEventArgs e)
        {
            if (ctsUpload == null && ctsDownloadS == null)
            {
                if (!uploading)
                {
                    uploading = true;
                    btnUploadSaves.IsEnabled = false;
                    await SkyUploadSaves();
                    uploading = false;
                }
            }
            else
            {
                if (MessageBox.Show(AppResources.CancelUploadText, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    if (ctsUpload != null)
                        ctsUpload.Cancel();
                    // Clearing the flag lets a new upload start once the cancelled one has reset
                    // ctsUpload to null in its finally block.
                    uploading = false;
                }
            }
        }

        /// <summary>
        /// Same start-or-cancel logic as UploadSavesClick, for memory-card files and btnUploadMem.
        /// </summary>
        private async void UploadMemClick(object sender, RoutedEventArgs e)
        {
            if (ctsUpload == null && ctsDownloadS == null)
            {
                if (!uploading)
                {
                    uploading = true;
                    btnUploadMem.IsEnabled = false;
                    await SkyUploadMem();
                    uploading = false;
                }
            }
            else
            {
                if (MessageBox.Show(AppResources.CancelUploadText, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    if (ctsUpload != null)
                        ctsUpload.Cancel();
                    uploading = false;
                }
            }
        }

        /// <summary>
        /// After confirmation, deletes every top-level local file with extension sav or jpg, using
        /// the same last-dot extension test as ClearMemorycardsClick.
        /// </summary>
        private async void ClearStatesClick(object sender, RoutedEventArgs e)
        {

            if (MessageBox.Show(AppResources.CancelDeleteStatesText, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                try
                {
                    var folder = ApplicationData.Current.LocalFolder;

                    var files = await folder.GetItemsAsync();
                    foreach (var file in files)
                    {
                        if (file.IsOfType(StorageItemTypes.File))
                        {
                            try
                            {
                                int nameStart = file.Name.LastIndexOf(".") + 1;
                                string type = file.Name.Substring(nameStart, file.Name.Count() - nameStart);

                                if (type == "sav" || type == "jpg")
                                {
                                    await file.DeleteAsync();
                                }
                            }
                            catch (ArgumentException )
                            {
                                continue;
                            }
                            catch (OverflowException)
                            {
                                continue;
                            }
                        }
                    }
                }
                catch (ArgumentException)
                { }
                catch (NullReferenceException)
                { }
            }
        }

        /// <summary>
        /// Download counterpart of UploadSavesClick. It starts SkyDownloadSaves unless a transfer
        /// token is set or a download is running; in those cases the tap offers to cancel
        /// ctsDownloadS. The downloading flag is shared with DownloadMemClick.
        /// </summary>
        private async void DownloadSavesClick(object sender, RoutedEventArgs e)
        {
            if (ctsUpload == null && ctsDownloadS == null)
            {
                if (!downloading)
                {
                    downloading = true;
                    btnDownloadSaves.IsEnabled = false;
                    await SkyDownloadSaves();
                    downloading = false;
                }
            }
            else
            {
               
                if (MessageBox.Show(AppResources.CancelDownloadText, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    if (ctsDownloadS != null)
                        ctsDownloadS.Cancel();
                    downloading = false;
                }
            }
        }

        /// <summary>
        /// Same start-or-cancel logic as DownloadSavesClick, for memory cards and btnDownloadMem.
        /// </summary>
        private async void DownloadMemClick(object sender, RoutedEventArgs e)
        {
            if (ctsUpload == null && ctsDownloadS == null)
            {
                if (!downloading)
                {
                    downloading = true;
                    btnDownloadMem.IsEnabled = false;
                    await SkyDownloadMem();
                    downloading = false;
                }
            }
            else
            {
               
                if (MessageBox.Show(AppResources.CancelDownloadText, AppResources.WarningText, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    if (ctsDownloadS != null)
                        ctsDownloadS.Cancel();
                    downloading = false;
                }
            }
        }

        /// <summary>
        /// Lists the app's local folder and keeps only files whose extension is exactly z. Each
        /// kept file gets an entry with its size in whole megabytes. The entries are then grouped
        /// alphabetically by Name with the current culture into FileList, and RomList is bound to
        /// the result.
        /// </summary>
        private async Task GetFiles(string folderPath)
        {

            if (FileList == null)
                FileList = AlphaKeyGroup<GameDesc>.CreateGroups(InternalDescSource, System.Threading.Thread.CurrentThread.CurrentCulture, (GameDesc s) => { return s.Name; }, true);

            StorageFolder local = Windows.Storage.ApplicationData.Current.LocalFolder;

            IReadOnlyList<StorageFile> sampleFiles = await local.GetFilesAsync();
            // Cleared on each call, so entries from an earlier scan never pile up.
            InternalDescSource.Clear();

            foreach (StorageFile file in sampleFiles)
            {
                try
                {
                    int nameIndex = file.Name.LastIndexOf(".") + 1;
                    
                    string type = file.Name.Substring(nameIndex, file.Name.Count() - nameIndex);
                    // Example: "game.z" gives type "z" and is kept. "game.zip" gives "zip", and
                    // "readme" has no dot, so nameStart is 0 and the whole name is compared; both
                    // are skipped.
                    if (type != "z" || type.Count() > 3)
                    {
                        continue;
                    }
                }
                catch (ArgumentNullException)
                {
                    continue;
                }
                catch (OverflowException)
                {
                    continue;
                }
                catch (ArgumentOutOfRangeException)
                {
                    continue;
                }
                
                // The size is bytes divided by 1024 twice in integer arithmetic, so 5,767,168
                // bytes shows as 5MB and anything under 1 MB shows as 0MB. The properties call is
                // waited on synchronously, once per kept file.
                InternalDescSource.Add(new GameDesc(file.Path, AppResources.SizeText + " " + (file.GetBasicPropertiesAsync().GetAwaiter().GetResult()).Size / 1024 / 1024 + "MB", file.Name, false, false));
            }
            FileList = AlphaKeyGroup<GameDesc>.CreateGroups(InternalDescSource, System.Threading.Thread.CurrentThread.CurrentCulture, (GameDesc s) => { return s.Name; }, true);
            // Rebinding to the new group list is what makes RomList show the fresh scan.
            RomList.ItemsSource = FileList;
            
            
            
        }

        /// <summary>
        /// Collects top-level local files with extension sav or jpg into SaveDescSource for
        /// SkyUploadSaves. Names whose extension parse throws one of the caught exceptions are
        /// skipped.
        /// </summary>
        private async Task GetSaveFiles()
        {
            SaveDescSource.Clear();
            
            StorageFolder local = Windows.Storage.ApplicationData.Current.LocalFolder;

            IReadOnlyList<StorageFile> saveFiles = await local.GetFilesAsync();

            foreach (StorageFile file in saveFiles)
            {
                if (file.IsOfType(StorageItemTypes.File))
                {
                    try
                    {
                        int nameStart = file.Name.LastIndexOf(".") + 1;
                        string type = file.Name.Substring(nameStart, file.Name.Count() - nameStart);

                        if (type != "sav" && type != "jpg")
                            continue;
                    }
                    catch (ArgumentNullException)
                    {
                        continue;
                    }
                    catch (OverflowException)
                    {
                        continue;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        continue;
                    }
                    SaveDescSource.Add(file);
                }
            }
        }

        /// <summary>
        /// Like GetSaveFiles, but keeps only mcr files for SkyUploadMem. Exceptions other than the
        /// three listed are rethrown to the caller.
        /// </summary>
        private async Task GetMemFiles()
        {
            SaveDescSource.Clear();

            StorageFolder local = Windows.Storage.ApplicationData.Current.LocalFolder;

            IReadOnlyList<StorageFile> memFiles = await local.GetFilesAsync();

            foreach (StorageFile file in memFiles)
            {
                if (file.IsOfType(StorageItemTypes.File))
                {
                    try
                    {
                        int nameStart = file.Name.LastIndexOf(".") + 1;
                        string type = file.Name.Substring(nameStart, file.Name.Count() - nameStart);

                        if (type != "mcr")
                            continue;
                    }
                    catch (Exception e)
                    {
                        if (e.GetType() == typeof(ArgumentNullException) || e.GetType() == typeof(OverflowException) || e.GetType() == typeof(ArgumentOutOfRangeException))
                            continue;
                        else
                            throw e;
                    }
                    SaveDescSource.Add(file);
                }
            }
        }

        /// <summary>
        /// Lists the first external storage device: its root when folderPath is empty, or else the
        /// contents of folderPath preceded by a return entry. It adds one entry per file with a KB
        /// or MB size, then one per subfolder, and regroups them into FileList for RomList. With no
        /// card it shows a message and empties FileList. Argument and null-reference errors end the
        /// listing quietly.
        /// </summary>
        private async Task GetFilesSD(string folderPath)
        {
            bool sdCard = false;
            try
            {
                SDDescSource.Clear();
                var devices = await ExternalStorage.GetExternalStorageDevicesAsync();
                var device = devices.FirstOrDefault();
                if (device == null)
                {
                    RadMessageBox.Show(AppResources.AttentionText, MessageBoxButtons.OK, AppResources.SDCardErrorText);
                    FileList.Clear();
                    return;
                }
                sdCard = true;
                ExternalStorageFolder src;
                if (folderPath == "")
                {
                    src = device.RootFolder;
                }
                else
                {
                    src = await device.RootFolder.GetFolderAsync(folderPath);
                    // The return entry is flagged as an SD folder with an empty path. Selecting it
                    // therefore calls GetFilesSD with "" and goes back to the card root rather
                    // than one level up.
                    SDDescSource.Add(new GameDesc("", "..", " "+AppResources.ReturnText, true, true));
                }

                
                foreach (var file in await src.GetFilesAsync())
                {
                    try
                    {
                        // The file is opened only to read its length; the using block closes the
                        // stream.
                        using (Stream dst = await file.OpenForReadAsync())
                        {
                            // 0.0009765625 is 1/1024, so this gives the size in KB, and at 1024 KB
                            // or more it is divided again for MB. Example: 3,145,728 bytes gives
                            // 3072 KB, which becomes 3MB. Convert.ToInt32 rounds to the nearest
                            // whole number, with halves going to the even neighbour.
                            double fileSize = dst.Length * .0009765625;
                            string description = Convert.ToString(Convert.ToInt32(fileSize)) + "KB";
                            if (fileSize >= 1024)
                            {
                                fileSize = fileSize * .0009765625;
                                description = Convert.ToString(Convert.ToInt32(fileSize)) + "MB";
                            }

                            SDDescSource.Add(new GameDesc(file.Path, AppResources.SizeText + " " + description, file.Name, true, false));

                            file.Dispose();
                        }
                    }
                    catch (IOException)
                    { }
                    catch (OverflowException)
                    { }
                }
                foreach (var folder in await src.GetFoldersAsync())
                {
                    SDDescSource.Add(new GameDesc(folder.Path, AppResources.FolderText, folder.Name, true, true));
                }
                {
                    // Unlike the local and OneDrive listings, this one groups with the current UI
                    // culture rather than the current culture.
                    FileList = AlphaKeyGroup<GameDesc>.CreateGroups(SDDescSource, System.Threading.Thread.CurrentThread.CurrentUICulture, (GameDesc s) => { return s.Name; }, true);
                    RomList.ItemsSource = FileList;
                }

            }
            catch (ArgumentException)
            { }
            catch (NullReferenceException)
            { }

            return;
        }

        /// <summary>
        /// Requests the children of baseFolder, or of the OneDrive root when it is empty, through
        /// the Live API's /files path. Each item becomes an entry keyed by its id, with the size in
        /// KB and a folder flag set when its type is "folder", and SkyRomList is rebound. Without a
        /// signed-in client it shows a connect message and returns.
        /// </summary>
        private async Task GetOneDriveList(string baseFolder)
        {
            if (FileList == null)
                SkyFileList = AlphaKeyGroup<GameDesc>.CreateGroups(SkyDescSource, System.Threading.Thread.CurrentThread.CurrentCulture, (GameDesc s) => { return s.Name; }, true);
            

            if (client == null)
            {
                RadMessageBox.Show(AppResources.AttentionText, MessageBoxButtons.OK, AppResources.OneDriveConnectText);
                btnUploadSaves.IsEnabled = true;
                return;
            }

            LiveOperationResult result = await client.GetAsync((baseFolder == "" ? "me/skydrive" : baseFolder) + "/files");
            SkyDescSource.Clear();
            // The children arrive under the data key as a list of dynamic items read by key; an
            // item missing one of these keys would throw here.
            foreach (dynamic item in (List<dynamic>)result.Result["data"])
            {
                SkyDescSource.Add(new GameDesc(item["id"], AppResources.SizeText + " " + item["size"] / 1024 + "KB", item["name"], false, item["type"] == "folder"));
            }
            SkyFileList = AlphaKeyGroup<GameDesc>.CreateGroups(SkyDescSource, System.Threading.Thread.CurrentThread.CurrentCulture, (GameDesc s) => { return s.Name; }, true);
            SkyRomList.ItemsSource = SkyFileList;
        }

        /// <summary>
        /// Uploads the sav and jpg files found by GetSaveFiles to a OneDrive folder named PSXsaves,
        /// one at a time, with overwrite. The finally block restores the button text, the progress
        /// bar and ctsUpload. The success message reports the number of collected files.
        /// </summary>
        private async Task SkyUploadSaves()
        {
            await GetSaveFiles();
            if (SaveDescSource != null)
            {
                try
                {

                    string parentFolderId = "";

                    if (client == null)
                    {
                        RadMessageBox.Show(AppResources.AttentionText, MessageBoxButtons.OK, AppResources.OneDriveConnectText);
                        btnUploadSaves.IsEnabled = true;
                        return;
                    }

                    try
                    {
                        // Tries to create the folder under the root and takes its id from the
                        // result. If this throws a Live Connect error, parentFolderId stays empty
                        // and triggers the lookup below.
                        var operationResult = await client.PostAsync("me/skydrive", new Dictionary<string, object>
                            {
                                { "name", "PSXsaves" }
                            });

                        dynamic result = operationResult.Result;
                        parentFolderId = result.id;
                    }
                    catch (LiveConnectException ex)
                    {}
                    // Scans the root's children for a folder named PSXsaves; if several share that
                    // name, the last one listed is used.
                    if (parentFolderId == "")
                    {
                        LiveOperationResult filesResult;
                        filesResult = await client.GetAsync("me/skydrive/files");
                        List<dynamic> folders = (List<dynamic>)filesResult.Result["data"];
                        foreach (dynamic folder in folders)
                        {
                            if (folder["type"] == "folder" && folder["name"] == "PSXsaves")
                                parentFolderId = folder["id"];
                        }
                    }
                    // The button is re-enabled during the transfer, because a tap while ctsUpload
                    // is set goes to the cancel prompt in UploadSavesClick.
                    btnUploadSaves.IsEnabled = true;
                    int counter = 0;
                    foreach (StorageFile file in SaveDescSource)
                    {
                        counter++;
                        // Example: the third of seven files shows UploadFileText, then 3, then
                        // FromText, then 7.
                        btnUploadSaves.Content = AppResources.UploadFileText + " " + counter + " " + AppResources.FromText + " " + SaveDescSource.Count;
                        using IsolatedStorageFileStream fileStream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(file.Path, FileMode.Open);
                        if (fileStream == null)
                            continue;
                        saveprogressBar.Value = 0;
                        var progressHandler = new Progress<LiveOperationProgress>(UploadSavesProgressChanged);
                        // A fresh token per file: cancelling stops the file in flight, and the
                        // resulting TaskCanceledException ends the whole loop.
                        ctsUpload = new CancellationTokenSource();
                        var fileOperationResult = await client.UploadAsync(parentFolderId, file.Name, fileStream, OverwriteOption.Overwrite, ctsUpload.Token, progressHandler);
                        fileStream.Dispose();
                        fileStream.Close();
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancellation returns quietly, without the success message; the finally block
                    // still resets the UI and ctsUpload.
                    return;
                }
                catch (IOException ioe)
                {

                }
                catch (LiveAuthException le)
                {
                    // Authentication and Live Connect errors are shown and skip the success
                    // message. An IOException is swallowed, and execution continues to the success
                    // message after the finally block.
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, le.Message);
                    return;
                }
                catch (LiveConnectException le)
                {
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, le.Message);
                    return;
                }
                finally
                {
                    btnUploadSaves.Content = AppResources.UploadStatesText;
                    saveprogressBar.Value = 0;
                    btnUploadSaves.IsEnabled = true;
                    ctsUpload = null;
                }
                RadMessageBox.Show(AppResources.SuccessText, MessageBoxButtons.OK, AppResources.UploadedText + " " + SaveDescSource.Count + " " + AppResources.FilesText + "!");
            }
            else
            {
                RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, AppResources.NoFilesText);
            }
        }

        /// <summary>
        /// Same flow as SkyUploadSaves, for the mcr files collected by GetMemFiles. It uploads into
        /// the same PSXsaves folder, drives btnUploadMem, and restores that button's text in its
        /// finally block.
        /// </summary>
        private async Task SkyUploadMem()
        {
            await GetMemFiles();
            if (SaveDescSource != null)
            {
                try
                {
                    string parentFolderId = "";

                    if (client == null)
                    {
                        RadMessageBox.Show(AppResources.AttentionText, MessageBoxButtons.OK, AppResources.OneDriveConnectText);
                        btnUploadMem.IsEnabled = true;
                        return;
                    }

                    try
                    {
                        var operationResult = await client.PostAsync("me/skydrive", new Dictionary<string, object>
                        {
                            { "name", "PSXsaves" }
                        });

                        dynamic result = operationResult.Result;
                        parentFolderId = result.id;
                    }
                    catch (LiveConnectException ex)
                    {
                       
                    }
                    if (parentFolderId == "")
                    {
                        LiveOperationResult filesResult;
                        filesResult = await client.GetAsync("me/skydrive/files");
                        List<dynamic> folders = (List<dynamic>)filesResult.Result["data"];
                        foreach (dynamic folder in folders)
                        {
                            if (folder["type"] == "folder" && folder["name"] == "PSXsaves")
                                parentFolderId = folder["id"];
                        }
                    }
                    // Re-enabled so a tap during the transfer reaches the cancel prompt in
                    // UploadMemClick.
                    btnUploadMem.IsEnabled = true;
                    int counter = 0;
                    foreach (StorageFile file in SaveDescSource)
                    {
                        counter++;
                        btnUploadMem.Content = AppResources.UploadFileText + " " + counter + " " + AppResources.FromText + " " + SaveDescSource.Count;
                        using IsolatedStorageFileStream fileStream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(file.Path, FileMode.Open);
                        if (fileStream == null)
                            continue;
                        saveprogressBar.Value = 0;
                        var progressHandler = new Progress<LiveOperationProgress>(UploadMemProgressChanged);
                        // A fresh token per file; cancelling ends the loop through
                        // TaskCanceledException, and the success message is not shown.
                        ctsUpload = new CancellationTokenSource();
                        var fileOperationResult = await client.UploadAsync(parentFolderId, file.Name, fileStream, OverwriteOption.Overwrite, ctsUpload.Token, progressHandler);
                        fileStream.Dispose();
                        fileStream.Close();
                    }
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                catch (IOException ioe)
                {

                }
                catch (LiveConnectException le)
                {
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, le.Message);
                    return;
                }
                finally
                {
                    btnUploadMem.Content = AppResources.UploadMemText;
                    saveprogressBar.Value = 0;
                    btnUploadMem.IsEnabled = true;
                    ctsUpload = null;
                }
                RadMessageBox.Show(AppResources.SuccessText, MessageBoxButtons.OK, AppResources.UploadedText + " " + SaveDescSource.Count + " " + AppResources.FilesText + "!");
            }
            else
            {
                RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, AppResources.NoFilesText);
            }
        }

        /// <summary>
        /// Finds the PSXsaves folder among the OneDrive root's children, lists its contents and
        /// downloads each file with extension sav, mcr or jpg into isolated storage, overwriting
        /// local files of the same name. Cancellation returns quietly. Argument, Live Connect and
        /// cast errors are shown. Any other exception is rethrown once the finally block has reset
        /// the button, the progress bar and ctsDownloadS.
        /// </summary>
        private async Task SkyDownloadSaves()
        {
            if (client == null)
            {
                RadMessageBox.Show(AppResources.AttentionText, MessageBoxButtons.OK, AppResources.OneDriveConnectText);
                btnDownloadSaves.IsEnabled = true;
                return;
            }
            try
            {
                LiveOperationResult filesResult;
                filesResult = await client.GetAsync("me/skydrive/files");
                List<dynamic> folders = (List<dynamic>)filesResult.Result["data"];
                string folderId = "";
                foreach (dynamic folder in folders)
                {
                    if (folder["type"] == "folder" && folder["name"] == "PSXsaves")
                        folderId = folder["id"];
                }
                // An empty id means no PSXsaves folder exists at the root, so nothing is
                // downloaded.
                if (folderId == "")
                {
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, AppResources.FolderNotFoundText);
                    return;
                }
                filesResult = await client.GetAsync(folderId + "/files");
                folders = (List<dynamic>)filesResult.Result["data"];
                if (folders == null)
                {
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, AppResources.NoFilesDownText);
                    return;
                }
                // Re-enabled so a tap while ctsDownloadS is set reaches the cancel prompt in
                // DownloadSavesClick.
                btnDownloadSaves.IsEnabled = true;
                int counter = 0;
                foreach (dynamic folder in folders)
                {
                    if (folder["type"] != "folder")
                    {
                        // The counter advances for every item that is not a folder, including
                        // files the extension test then skips, and the total is the folder's full
                        // item count. Example: a folder of five files, two of them sav, shows 1 of
                        // 5 up to 5 of 5 while downloading only the two.
                        counter++;
                        btnDownloadSaves.Content = AppResources.DownloadFileText + " " + counter + " " + AppResources.FromText + " " + folders.Count;
                        string fileId = folder["id"];
                        string fileName = folder["name"];
                        try
                        {
                            int nameStart = fileName.LastIndexOf(".") + 1;
                            string type = fileName.Substring(nameStart, fileName.Count() - nameStart);

                            if (type != "sav" && type != "mcr" && type != "jpg")
                                continue;
                        }
                        catch (IOException ioex)
                        {
                            continue;
                        }
                        catch (ArgumentException ex)
                        {
                            continue;
                        }

                        saveprogressBar.Value = 0;
                        var progressHandler = new Progress<LiveOperationProgress>(DownloadSavesProgressChanged);
                        // A fresh token per file, so the cancel prompt stops the download in
                        // flight and TaskCanceledException ends the loop.
                        ctsDownloadS = new CancellationTokenSource();
                        var downloadOperationResult = await client.DownloadAsync(fileId + "/content", ctsDownloadS.Token, progressHandler);
                        // FileMode.Create replaces any local file with the same name.
                        var isoFileStream = new IsolatedStorageFileStream(fileName, FileMode.Create, IsolatedStorageFile.GetUserStoreForApplication());
                        await downloadOperationResult.Stream.CopyToAsync(isoFileStream);
                        isoFileStream.Flush();
                        isoFileStream.Dispose();
                    }
                }
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                if (e is ArgumentException || e is LiveConnectException || e is InvalidCastException)
                {
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, e.Message);
                    return;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                btnDownloadSaves.Content = AppResources.DownloadStatesText;
                ctsDownloadS = null;
                saveprogressBar.Value = 0;
                btnDownloadSaves.IsEnabled = true;
               
            }
            // Reached only when no branch above returned or rethrew.
            RadMessageBox.Show(AppResources.SuccessText, MessageBoxButtons.OK, AppResources.DownloadFinishedText);
        }

        /// <summary>
        /// Same flow as SkyDownloadSaves, but keeps only mcr files and shows the fixed DownloadText
        /// label instead of a counter. It resets btnDownloadMem in its finally block.
        /// </summary>
        private async Task SkyDownloadMem()
        {
            if (client == null)
            {
                RadMessageBox.Show(AppResources.AttentionText, MessageBoxButtons.OK, AppResources.OneDriveConnectText);
                btnDownloadMem.IsEnabled = true;
                return;
            }
            try
            {
                LiveOperationResult filesResult;
                filesResult = await client.GetAsync("me/skydrive/files");
                List<dynamic> folders = (List<dynamic>)filesResult.Result["data"];
                string folderId = "";
                foreach (dynamic folder in folders)
                {
                    if (folder["type"] == "folder" && folder["name"] == "PSXsaves")
                        folderId = folder["id"];
                }
                if (folderId == "")
                {
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, AppResources.FolderNotFoundText);
                    return;
                }
                filesResult = await client.GetAsync(folderId + "/files");
                
                folders = (List<dynamic>)filesResult.Result["data"];
                if (folders == null)
                {
                    
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, AppResources.NoFilesDownText);
                    return;
                }
                btnDownloadMem.IsEnabled = true;
                int counter = 0;
                foreach (dynamic folder in folders)
                {
                   
                    if (folder["type"] != "folder")
                    {
                        counter++;
                        btnDownloadMem.Content = AppResources.DownloadText;
                        string fileId = folder["id"];
                        string fileName = folder["name"];
                        try
                        {
                            int nameStart = fileName.LastIndexOf(".") + 1;
                            string type = fileName.Substring(nameStart, fileName.Count() - nameStart);

                            if (type != "mcr")
                                continue;
                        }
                        catch (Exception e)
                        {
                            // Only these three exception types skip the item; others are rethrown
                            // to the outer handler, which shows argument errors and rethrows the
                            // rest.
                            if (e.GetType() == typeof(OverflowException) || e.GetType() == typeof(ArgumentOutOfRangeException) || e.GetType() == typeof(ArgumentNullException))
                                continue;
                            else
                                throw;
                        }

                        saveprogressBar.Value = 0;
                        var progressHandler = new Progress<LiveOperationProgress>(DownloadMemProgressChanged);
                        // A fresh token per file, so DownloadMemClick's cancel prompt stops the
                        // file in flight.
                        ctsDownloadS = new CancellationTokenSource();
                        var downloadOperationResult = await client.DownloadAsync(fileId + "/content", ctsDownloadS.Token, progressHandler);
                        var isoFileStream = new IsolatedStorageFileStream(fileName, FileMode.Create, IsolatedStorageFile.GetUserStoreForApplication());
                        await downloadOperationResult.Stream.CopyToAsync(isoFileStream);
                        isoFileStream.Flush();
                        isoFileStream.Dispose();
                    }
                }
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                if (e is ArgumentException || e is LiveConnectException || e is InvalidCastException)
                {
                    RadMessageBox.Show(AppResources.ErrorText, MessageBoxButtons.OK, e.Message);
                    return;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                btnDownloadMem.Content = AppResources.DownloadMemText;
                ctsDownloadS = null;
                saveprogressBar.Value = 0;
                btnDownloadMem.IsEnabled = true;
                
            }
            RadMessageBox.Show(AppResources.SuccessText, MessageBoxButtons.OK, AppResources.DownloadFinishedText);
        }

        /// <summary>
        /// The four transfer progress handlers all drive the same saveprogressBar. Each Progress
        /// instance is created on the UI thread, so the reports arrive there.
        /// </summary>
        private void UploadSavesProgressChanged(LiveOperationProgress progress)
        {
            saveprogressBar.Value = progress.ProgressPercentage;
        }
        private void UploadMemProgressChanged(LiveOperationProgress progress)
        {
            saveprogressBar.Value = progress.ProgressPercentage;
        }
        private void DownloadSavesProgressChanged(LiveOperationProgress progress)
        {
            saveprogressBar.Value = progress.ProgressPercentage;
        }
        private void DownloadMemProgressChanged(LiveOperationProgress progress)
        {
            saveprogressBar.Value = progress.ProgressPercentage;
        }

        /// <summary>
        /// Blocks a second upload from starting before ctsUpload exists; UploadSavesClick and
        /// UploadMemClick both set and clear it.
        /// </summary>
        private bool uploading;
        /// <summary>
        /// Same guard for downloads, shared by DownloadSavesClick and DownloadMemClick.
        /// </summary>
        private bool downloading;
    }
}
