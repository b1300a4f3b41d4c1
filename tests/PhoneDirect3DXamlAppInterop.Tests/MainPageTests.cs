/*
 * Drives the main page's ROM lists and menus from a licensed start and checks both what they show
 * and what ends up in isolated storage. Lists are read through Listed, and items are tapped
 * through buttons made from the list templates, so taps run the page's own handlers. Where the app
 * asks a question, a queued Cancel stops the action, and the next tap with no queued answer lets
 * it go ahead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using PhoneDirect3DXamlAppInterop;
using PhoneDirect3DXamlAppInterop.Resources;
using Telerik.Windows.Controls;
using Xunit;

namespace PhoneDirect3DXamlAppInterop.Tests
{
    public class MainPageTests : AppTest
    {
        public MainPageTests()
        {
            License();
        }

        [Fact]
        public void Internal_ListsThePhonesRomsGroupedAsPhoneFiles()
        {
            WriteLocal("crash.z", 10);
            WriteLocal("abe.z", 10);
            // .mcr files are not ROMs and must not be listed.
            WriteLocal("abe.z.mcr", 10);

            MainPage page = ShowInternal();

            // Groups are keyed by the lowercase first letter, and empty groups are dropped before
            // comparing.
            var groups = page.RomList.ItemsSource.Cast<AlphaKeyGroup<GameDesc>>().Where(g => g.Count > 0);
            Assert.Equal(new[] { "a:abe.z", "c:crash.z" }, groups.SelectMany(g => g.Select(r => g.Key + ":" + r.Name)));
            // Phone ROMs are marked as not coming from the SD card.
            Assert.All(Listed(page.RomList), rom => Assert.False(rom.originSD));
        }

        [Fact]
        public void SDCard_ListsFilesAndFolders_OpensAFolderWithAReturnEntry()
        {
            string card = NewFolder();
            Directory.CreateDirectory(Path.Combine(card, "roms"));
            File.WriteAllBytes(Path.Combine(card, "top.bin"), new byte[2048]);
            // 2048 bytes shows as 2KB and 3 * 1024 * 1024 bytes as 3MB, while a folder's size
            // reads Folder.
            File.WriteAllBytes(Path.Combine(card, "roms", "game.bin"), new byte[3 * 1024 * 1024]);
            MainPage page = ShowSDCard(card);

            Assert.Equal(new[] { "roms:Folder", "top.bin:Size: 2KB" }, Listed(page.RomList).Select(r => r.Name + ":" + r.Size));

            // Opening a folder reloads the list with its contents.
            ItemButton(page.RomList, Listed(page.RomList).First(r => r.isFolder)).Tap();
            Run(() => Listed(page.RomList).Any(r => r.Name == "game.bin"));
            var folder = Listed(page.RomList);
            // The return entry comes first, named with a leading space, and a file's FilePath is
            // relative to the card with a backslash.
            Assert.Equal(new[] { " " + AppResources.ReturnText, "game.bin" }, folder.Select(r => r.Name));
            Assert.Equal("roms\\game.bin", folder[1].FilePath);
            Assert.Equal("Size: 3MB", folder[1].Size);

            // The return entry lists the card's top level again.
            ItemButton(page.RomList, folder[0]).Tap();
            Run(() => Listed(page.RomList).Any(r => r.Name == "top.bin"));
        }

        [Fact]
        public void SDCard_WithoutACard_ShowsTheMessage()
        {
            // SDCARD_DIR was unset by the constructor, so there is no card.
            MainPage page = Launch();
            page.btn_SDCard.Tap();
            Run();

            Assert.Contains(AppResources.AttentionText + ": " + AppResources.SDCardErrorText, MessageBox.Shown);
            // The internal button stays usable after the error.
            Assert.True(page.btn_Internal.IsEnabled);
        }

        [Fact]
        public void TappingARom_PutsItFirstInTheRecentList_AndPlaysIt()
        {
            WriteLocal("abe.z", 10);
            MainPage page = ShowInternal();
            GameDesc rom = Listed(page.RomList).Single();

            ItemButton(page.RomList, rom).Tap();
            Run(() => frame.Content is GameView);

            Assert.Equal("/GameView.xaml?infilename=abe.z", frame.Source.OriginalString);
            // Playing a ROM records it first in recentRoms.xml.
            Assert.Equal("abe.z", SavedRecent().First().Name);
        }

        [Fact]
        public void TappingAnSDRom_OpensItThroughTheCard()
        {
            string card = NewFolder();
            File.WriteAllBytes(Path.Combine(card, "top.bin"), new byte[10]);
            MainPage page = ShowSDCard(card);

            ItemButton(page.RomList, Listed(page.RomList).Single()).Tap();
            Run(() => frame.Content is GameView);

            // SD ROMs open with sdfilename, phone ROMs with infilename.
            Assert.Equal("/GameView.xaml?sdfilename=top.bin", frame.Source.OriginalString);
        }

        [Fact]
        public void RecentList_KeepsEightWithoutRepeats_AndTheContextMenuRemovesOne()
        {
            // Eight saved entries, old1.z to old8.z, fill the recent list before the app starts.
            var recent = Enumerable.Range(1, 8).Select(i => new GameDesc("old" + i + ".z", "", "old" + i + ".z", false, false)).ToList();
            using (var stream = store.OpenFile("recentRoms.xml", FileMode.Create))
                new XmlSerializer(recent.GetType()).Serialize(stream, recent);
            // Only old5.z and new.z exist on the phone, so only they show in the ROM list.
            WriteLocal("old5.z", 10);
            WriteLocal("new.z", 10);
            MainPage page = ShowInternal();

            ItemButton(page.RomList, Listed(page.RomList).Single(r => r.Name == "new.z")).Tap();
            Run(() => frame.Content is GameView);
            // new.z goes first and old8.z falls off, keeping eight.
            Assert.Equal(new[] { "new.z", "old1.z", "old2.z", "old3.z", "old4.z", "old5.z", "old6.z", "old7.z" }, SavedRecent().Select(r => r.Name));

            frame.GoBack();
            Run(() => frame.Content == page);
            page.PanoramaPage.SelectedIndex = 0;
            ItemButton(page.RecentRomList, ((List<GameDesc>)page.RecentRomList.ItemsSource).First(r => r.Name == "old5.z")).Tap();
            Run(() => frame.Content is GameView);
            // Replaying old5.z moves it to the front without a second copy, and the count stays
            // eight.
            Assert.Equal(new[] { "old5.z", "new.z", "old1.z" }, SavedRecent().Take(3).Select(r => r.Name));
            Assert.Equal(8, SavedRecent().Count);

            frame.GoBack();
            Run(() => frame.Content == page);
            // After that move, index 1 is new.z, which the remove item takes out.
            TapContextItem(ItemButton(page.RecentRomList, SavedRecent()[1]), "remove");
            Assert.DoesNotContain("new.z", SavedRecent().Select(r => r.Name));
        }

        [Fact]
        public void DeletingAPhoneRom_AsksThenRemovesTheFileAndItsRecentEntry()
        {
            WriteLocal("abe.z", 10);
            WriteLocal("crash.z", 10);
            MainPage page = ShowInternal();
            // Groups run a before c, so this is abe.z; playing it puts it in the recent list.
            GameDesc rom = Listed(page.RomList).First();
            ItemButton(page.RomList, rom).Tap();
            Run(() => frame.Content is GameView);
            frame.GoBack();
            Run(() => frame.Content == page);

            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            TapContextItem(ItemButton(page.RomList, rom), "delete");
            Run();
            // Cancel keeps the file.
            Assert.True(store.FileExists("abe.z"));

            TapContextItem(ItemButton(page.RomList, rom), "delete");
            // The second delete goes ahead, and the ROM leaves the list, the storage and the
            // recent list.
            Run(() => Listed(page.RomList).Count == 1);
            Assert.False(store.FileExists("abe.z"));
            Assert.Empty(SavedRecent());
        }

        [Fact]
        public void RenamingAPhoneRom_OpensTheRenameWindow_ConfirmRenamesTheFile()
        {
            WriteLocal("abe.z", 10);
            MainPage page = ShowInternal();

            TapContextItem(ItemButton(page.RomList, Listed(page.RomList).Single()), "rename");
            Assert.True(page.renameWindow.IsOpen);
            // The rename box starts with the current name.
            Assert.Equal("abe.z", page.newName.Text);

            page.newName.Text = "zelda.z";
            // Window buttons are found by their text.
            page.renameWindow.ApplicationBarInfo.Buttons.Single(b => b.Text == AppResources.ConfirmText).Tap();
            Run(() => Listed(page.RomList).Any(r => r.Name == "zelda.z"));
            Assert.False(page.renameWindow.IsOpen);
            Assert.False(store.FileExists("abe.z"));
        }

        [Fact]
        public void Rename_WithAnEmptyNameOrCancel_RenamesNothing()
        {
            WriteLocal("abe.z", 10);
            MainPage page = ShowInternal();
            foreach (string button in new[] { AppResources.ConfirmText, AppResources.CancelText })
            {
                TapContextItem(ItemButton(page.RomList, Listed(page.RomList).Single()), "rename");
                // Confirm is tried with an empty name and Cancel with a new one; neither renames,
                // and the window closes both times.
                page.newName.Text = button == AppResources.ConfirmText ? "" : "zelda.z";
                page.renameWindow.ApplicationBarInfo.Buttons.Single(b => b.Text == button).Tap();
                Run();
                Assert.False(page.renameWindow.IsOpen);
            }
            Assert.Equal(new[] { "abe.z" }, store.GetFileNames("*.z"));
        }

        [Fact]
        public void PinningARom_MakesATileThatOpensIt()
        {
            WriteLocal("abe.z", 10);
            MainPage page = ShowInternal();
            // Cleared after the page loads so that only the new tile is counted.
            LiveTileHelper.Tiles.Clear();

            TapContextItem(ItemButton(page.RomList, Listed(page.RomList).Single()), "pin to start");

            var tile = LiveTileHelper.Tiles.Single();
            // The tile's title drops the extension, and the tile opens the game by infilename.
            Assert.Equal("abe", tile.Key.Title);
            Assert.Equal("/GameView.xaml?infilename=abe.z", tile.Value.OriginalString);
        }

        [Theory]
        [InlineData("btnClearMem", "a.sav b.z c.jpg")]
        [InlineData("btnClearStates", "a.mcr b.z")]
        public void Clearing_DeletesOnlyItsKindOfFiles_AfterTheQuestion(string button, string left)
        {
            // One file of each kind: .mcr, .sav, .z and .jpg.
            foreach (string name in new[] { "a.mcr", "a.sav", "b.z", "c.jpg" })
                WriteLocal(name, 10);
            MainPage page = Launch();
            // The button is looked up by its XAML name from the test data.
            var clear = (System.Windows.Controls.Button)page.FindName(button);

            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            clear.Tap();
            Run();
            // After Cancel all four remain; recentRoms.xml and names starting with __ are not
            // counted.
            Assert.Equal(4, store.GetFileNames("*.*").Count(n => n != "recentRoms.xml" && !n.StartsWith("__")));

            clear.Tap();
            Run();
            // btnClearMem removes only .mcr, and btnClearStates removes only .sav and .jpg; the
            // ROM stays in both cases.
            Assert.Equal(left.Split(' '), store.GetFileNames("*.*").Where(n => n != "recentRoms.xml" && !n.StartsWith("__")).OrderBy(n => n));
        }

        [Fact]
        public void Converters_GiveTheRomsPicture_ElseTheirDefault_AndFoldersTheFolderImage()
        {
            // abe.z1.jpg is the slot 1 picture of abe.z, and both converters return its 10 bytes.
            WriteLocal("abe.z1.jpg", 10);
            var icon = new IconConverter();
            var recent = new RecentIconConverter();

            Assert.Equal(10, ((BitmapSource)icon.Convert("abe.z", null, null, null)).Data.Length);
            Assert.Equal(10, ((BitmapSource)recent.Convert("abe.z", null, null, null)).Data.Length);
            // With no picture, crash.z gets each converter's default image, and the name roms gets
            // the folder image.
            Assert.EndsWith("FlipCycleTileSmall.png", ((BitmapImage)icon.Convert("crash.z", null, null, null)).UriSource.OriginalString);
            Assert.EndsWith("recent.png", ((BitmapImage)recent.Convert("crash.z", null, null, null)).UriSource.OriginalString);
            Assert.EndsWith("folder.png", ((BitmapImage)icon.Convert("roms", null, null, null)).UriSource.OriginalString);
        }
    }
}
