/*
 * Plays ROMs through the real pages and checks what the game page hands to the emulator core and
 * writes to storage. Each test starts licensed through its constructor, and the trial tests clear
 * the licence again. A test reaches the game by tapping a ROM on the main page or by navigating
 * with a query, and Loaded waits until the state slots are filled. Back on the game shows its app
 * bar, whose icon buttons and menu items are then tapped by index through TapBar and TapMenu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using PhoneDirect3DXamlAppComponent;
using PhoneDirect3DXamlAppInterop;
using PhoneDirect3DXamlAppInterop.Resources;
using PhoneStandIn;
using Xunit;

namespace PhoneDirect3DXamlAppInterop.Tests
{
    public class GameViewTests : AppTest
    {
        /// <summary>
        /// Assertions read the core's state through this object: ROM, disc, keys, pause, resets,
        /// loaded slot, orientation and volume.
        /// </summary>
        private readonly Direct3DBackground core = new Direct3DBackground();

        public GameViewTests()
        {
            License();
        }

        private GameView Loaded()
        {
            // StatesList being filled shows that the game page finished loading, not only that it
            // was navigated to.
            Run(() => frame.Content is GameView && ((GameView)frame.Content).StatesList.ItemsSource != null);
            return (GameView)frame.Content;
        }

        private GameView Play(string name)
        {
            // 4096 zero bytes; only the name matters to these tests.
            WriteLocal(name, 4096);
            MainPage page = ShowInternal();
            ItemButton(page.RomList, Listed(page.RomList).Single(r => r.Name == name)).Tap();
            return Loaded();
        }

        private static void TapSlot(GameView game, int slot)
        {
            var button = (Button)game.StatesList.ItemTemplate.LoadContent();
            // Slots are numbered from 1, so slot 2 is index 1 of the six StateDef entries.
            button.DataContext = ((List<StateDef>)game.StatesList.ItemsSource)[slot - 1];
            button.Tap();
        }

        /// <summary>
        /// As the tests use them, buttons 0, 1 and 2 open saving, loading and the settings.
        /// </summary>
        private static void TapBar(GameView game, int button)
        {
            ((ApplicationBarIconButton)game.ApplicationBar.Buttons[button]).Tap();
        }

        /// <summary>
        /// As the tests use them, menu items 0, 1 and 2 are change disc, load ROM and reset.
        /// </summary>
        private static void TapMenu(GameView game, int item)
        {
            ((ApplicationBarMenuItem)game.ApplicationBar.MenuItems[item]).Tap();
        }

        [Fact]
        public void PlayingAPhoneRom_LoadsItAndFillsTheSixStateSlots()
        {
            GameView game = Play("game.z");

            Assert.Equal("game.z", core.Rom);
            // Starting a game creates its memory card file, named after the ROM with .mcr added.
            Assert.True(store.FileExists("game.z.mcr"));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, ((List<StateDef>)game.StatesList.ItemsSource).Select(s => s.id));
            // The first key passed to the core is the pad key position from the settings.
            Assert.Equal(new AppSettings().PadKeyPosSetting, core.Keys[0]);
        }

        [Fact]
        public void PlayingAnSDRom_CopiesItWithProgressFirst()
        {
            string card = NewFolder();
            // Byte values cycle from 0 to 255 over 70000 bytes, so a shifted or cut-short copy
            // would not compare equal.
            byte[] rom = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(card, "game.bin"), rom);
            MainPage page = ShowSDCard(card);

            ItemButton(page.RomList, Listed(page.RomList).Single()).Tap();
            // The copy window must be seen open with its bar at 100 before the game loads.
            Run(() => frame.Content is GameView && ((GameView)frame.Content).copyWindow.IsOpen && ((GameView)frame.Content).copyProgressBar.Value == 100);
            GameView game = Loaded();

            Assert.False(game.copyWindow.IsOpen);
            Assert.Equal("game.bin", core.Rom);
            // LocalStore.Root is the local folder on disk that the copy lands in.
            Assert.Equal(rom, File.ReadAllBytes(Path.Combine(LocalStore.Root, "game.bin")));
        }

        [Fact]
        public void AnSDRomOfTheSameSizeAlreadyThere_IsNotCopiedAgain()
        {
            string card = NewFolder();
            File.WriteAllBytes(Path.Combine(card, "game.bin"), new byte[] { 1, 1, 1 });
            // Same length but different bytes: the local file keeping 7,7,7 shows that nothing was
            // copied over it.
            File.WriteAllBytes(Path.Combine(LocalStore.Root, "game.bin"), new byte[] { 7, 7, 7 });
            MainPage page = ShowSDCard(card);

            ItemButton(page.RomList, Listed(page.RomList).Single()).Tap();
            Loaded();

            Assert.Equal(new byte[] { 7, 7, 7 }, File.ReadAllBytes(Path.Combine(LocalStore.Root, "game.bin")));
        }

        [Fact]
        public void CancellingTheCopy_LeavesNoPartOfTheRomAndGoesBack()
        {
            string card = NewFolder();
            // 11 << 20 is 11,534,336 zero bytes.
            File.WriteAllBytes(Path.Combine(card, "big.bin"), new byte[11 << 20]);
            MainPage page = ShowSDCard(card);

            ItemButton(page.RomList, Listed(page.RomList).Single()).Tap();
            Run(() => frame.Content is GameView && ((GameView)frame.Content).copyWindow.IsOpen);
            ((GameView)frame.Content).copyCancelButton.Tap();
            Run(() => frame.Content == page);

            Assert.False(store.FileExists("big.bin"));
            // The core holds no ROM after the cancel.
            Assert.Null(core.Rom);
        }

        // A phone ROM that is gone, and an SD ROM with no card in the phone.
        [Theory]
        [InlineData("infilename=gone.z")]
        [InlineData("sdfilename=gone.bin")]
        public void ARomThatDoesNotLoad_GoesBackToTheMainPage(string query)
        {
            MainPage page = Launch();
            frame.Navigate(new Uri("/GameView.xaml?" + query, UriKind.Relative));
            // The frame must first show the game view, then return to the very page first
            // launched.
            Run(() => frame.Content is GameView);
            Run(() => frame.Content == page);
        }

        [Fact]
        public void Back_ShowsTheMenuAndPausesWithAutoSave_TapResumes_BackAgainLeaves()
        {
            // With auto save on, pausing writes slot 0, hence game.z0.sav.
            new AppSettings().AutoSaveSetting = true;
            GameView game = Play("game.z");

            // The first Back pauses and shows the bar instead of leaving.
            frame.PressBackKey();
            Assert.True(game.ApplicationBar.IsVisible);
            Assert.True(core.IsPaused);
            Assert.True(store.FileExists("game.z0.sav"));

            // Tapping the page hides the bar and resumes play.
            game.Tap();
            Assert.False(game.ApplicationBar.IsVisible);
            Assert.False(core.IsPaused);

            // One Back brings up the bar again and the next one leaves, unloading the ROM.
            frame.PressBackKey();
            frame.PressBackKey();
            Run(() => frame.Content is MainPage);
            Assert.Null(core.Rom);
        }

        [Fact]
        public void SaveAndLoadState_InASlot_WithAPictureOfTheScreen()
        {
            GameView game = Play("game.z");
            frame.PressBackKey();
            TapBar(game, 0);
            Assert.True(game.StatesWindow.IsOpen);

            TapSlot(game, 2);
            // The picture is filled in after the save, so the test waits for slot 2's image data.
            Run(() => ((List<StateDef>)game.StatesList.ItemsSource).Count == 6 && ((List<StateDef>)game.StatesList.ItemsSource)[1].image.Data != null);
            Assert.True(store.FileExists("game.z2.sav"));
            // 0xFF 0xD8 is the start-of-image marker of every JPEG, so the picture is stored as a
            // JPEG.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, ((List<StateDef>)game.StatesList.ItemsSource)[1].image.Data.Take(2));
            // Choosing a slot closes the menu as well.
            Assert.False(game.ApplicationBar.IsVisible);

            frame.PressBackKey();
            // Button 1 reopens the window for loading, and the same slot then loads state 2.
            TapBar(game, 1);
            TapSlot(game, 2);
            Assert.Equal(2, core.LastLoadedState);
        }

        [Fact]
        public void LoadingAnEmptySlot_ResetsTheGame()
        {
            GameView game = Play("game.z");
            // Read after the game starts, so only the reset from the empty slot is counted.
            int resets = core.Resets;
            frame.PressBackKey();
            TapBar(game, 1);

            // Slot 4 has no saved file, and loading it resets instead.
            TapSlot(game, 4);

            Assert.Equal(resets + 1, core.Resets);
        }

        [Fact]
        public void InTrial_OnlySlotOneCanBeUsed()
        {
            LicenseInformation.Licensed = false;
            GameView game = Play("game.z");
            frame.PressBackKey();
            TapBar(game, 0);

            // Cancel answers the trial prompt for slot 3: the window closes and no file is saved.
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            TapSlot(game, 3);
            Assert.False(game.StatesWindow.IsOpen);
            Assert.False(store.FileExists("game.z3.sav"));

            TapBar(game, 0);
            TapSlot(game, 1);
            // The slot picture is written after the tap returns, so the test waits for it.
            Run(() => store.FileExists("game.z1.jpg"));
            Assert.True(store.FileExists("game.z1.sav"));
        }

        [Fact]
        public void InTrial_TheAdWindowCountsDown_AndAsksToBuyBeforeItEnds()
        {
            LicenseInformation.Licensed = false;
            GameView game = Play("game.z");
            // In trial the ad window opens with the game.
            Assert.True(game.AdWindow.IsOpen);

            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            game.skipButton.Tap();
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            frame.PressBackKey();
            // Skip and Back each asked the buy question once, both were answered Cancel, and the
            // ad stays open.
            Assert.Equal(2, MessageBox.Shown.Count(m => m == AppResources.BuyQuestionText + ": " + AppResources.FullVersionText));
            Assert.True(game.AdWindow.IsOpen);

            // The countdown is seen when the skip icon reaches assets/3.png.
            Run(() => game.skipButton.IconUri != null && game.skipButton.IconUri.OriginalString == "assets/3.png");
        }

        [Fact]
        public void Reset_AndTurningThePhone_TellTheCore()
        {
            GameView game = Play("game.z");
            int resets = core.Resets;
            frame.PressBackKey();

            // Menu item 2 resets; the turn reaches the core as the orientation's int value.
            TapMenu(game, 2);
            frame.Turn(PageOrientation.LandscapeRight);

            Assert.Equal(resets + 1, core.Resets);
            // Resetting also hides the bar.
            Assert.False(game.ApplicationBar.IsVisible);
            Assert.Equal((int)PageOrientation.LandscapeRight, core.Orientation);
        }

        [Fact]
        public void Settings_FromTheGame_LockTheBios_AndApplyWhenTheGameResumes()
        {
            GameView game = Play("game.z");
            frame.PressBackKey();
            TapBar(game, 2);
            Run(() => frame.Content is Options);
            var options = (Options)frame.Content;
            // The BIOS choice is disabled while a game is open.
            Assert.False(options.Bios.IsEnabled);
            // Covering and uncovering the frame while on Options must not resume the core.
            frame.Obscure(true);
            frame.Obscure(false);
            Assert.True(core.IsPaused);

            options.Volume.Value = 51;
            ((ApplicationBarIconButton)options.ApplicationBar.Buttons[0]).Tap();
            Run(() => frame.Content == game);

            Assert.Equal(0.2f, core.Volume);
            Assert.Equal("game.z", core.Rom);
        }

        [Fact]
        public void LoadRom_ReturnsToTheMainPage_AndClosesTheGame()
        {
            GameView game = Play("game.z");
            frame.PressBackKey();

            TapMenu(game, 1);
            Run(() => frame.Content is MainPage);

            // reload=true in the query is how the main page is reached from this menu item.
            Assert.Equal("/MainPage.xaml?reload=true", frame.Source.OriginalString);
            Assert.Null(core.Rom);
        }

        [Fact]
        public void ChangeDisc_GoesThroughTheMainPage_AndComesBackWithTheNewDisc()
        {
            // Written before Play so that disc2.z is in the list when the main page shows again.
            WriteLocal("disc2.z", 10);
            GameView game = Play("disc1.z");
            frame.PressBackKey();

            TapMenu(game, 0);
            Run(() => frame.Content is MainPage);
            var page = (MainPage)frame.Content;
            page.btn_Internal.Tap();
            Run(() => page.RomList.ItemsSource != null && page.btn_Internal.IsEnabled);
            page.PanoramaPage.SelectedIndex = 1;
            ItemButton(page.RomList, Listed(page.RomList).Single(r => r.Name == "disc2.z")).Tap();
            Loaded();

            // swap=true keeps disc1.z as the core's ROM and hands disc2.z over as its disc.
            Assert.Equal("/GameView.xaml?infilename=disc2.z&swap=true", frame.Source.OriginalString);
            Assert.Equal("disc1.z", core.Rom);
            Assert.Equal("disc2.z", core.Disk);
        }

        [Fact]
        public void ASharedRom_IsCopiedIntoTheLocalFolderAndPlayed()
        {
            string shared = Path.Combine(NewFolder(), "shared.bin");
            File.WriteAllBytes(shared, new byte[] { 5, 6, 7 });

            // The token here is the full path of the shared file.
            Launch("?fileToken=" + shared);
            Loaded();

            Assert.Equal("shared.bin", core.Rom);
            Assert.Equal(new byte[] { 5, 6, 7 }, File.ReadAllBytes(Path.Combine(LocalStore.Root, "shared.bin")));

            // Back shows the menu and Back again leaves; the shared ROM then heads the recent
            // list, both on screen and in storage.
            frame.PressBackKey();
            frame.PressBackKey();
            Run();
            MainPage page = Assert.IsType<MainPage>(frame.Content);
            Assert.Equal("shared.bin", ((List<GameDesc>)page.RecentRomList.ItemsSource).First().Name);
            Assert.Equal("shared.bin", SavedRecent().First().Name);
        }

        [Fact]
        public void ASharedFileThatIsGone_EndsOnTheMainPageWithoutReopeningTheGame()
        {
            // The file is never made: the launch ends on the main page, and after another Run that
            // same page is still shown.
            MainPage page = Launch("?fileToken=" + Path.Combine(NewFolder(), "gone.bin"));
            Run();

            Assert.NotNull(page);
            Assert.Same(page, frame.Content);
        }
    }
}
