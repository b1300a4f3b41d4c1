/*
 * Exercises the app's OneDrive screens against a per-test folder. Each test fills that folder or
 * the isolated store, then signs in by pointing ONEDRIVE_DIR at the folder and tapping sign-in. It
 * then taps buttons and waits with Run until a message, a navigation or a file appears. ROM tests
 * open the drive list, enter a folder and download a file. Save tests move .sav, .jpg and .mcr
 * files through the PSXsaves folder in both directions. All helpers share the drive field, checks
 * read the folder and the store directly, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.Windows.Controls;
using PhoneDirect3DXamlAppInterop.Resources;
using Xunit;

namespace PhoneDirect3DXamlAppInterop.Tests
{
    public class OneDriveTests : AppTest, IDisposable
    {
        /// <summary>
        /// Created per test class instance, and xUnit builds one instance per test, so each test
        /// gets its own new folder.
        /// </summary>
        private readonly string drive = NewFolder();

        public void Dispose()
        {
            // The recursive delete also removes the subfolders the tests create, such as games and
            // PSXsaves.
            Directory.Delete(drive, true);
        }

        [Fact]
        public void Download_ListsOneDriveOpensFolderDownloadsAndPlaysRom()
        {
            PutOnDrive("abe.bin", 10);
            PutOnDrive("games/crash.bin", 300 * 1024);
            MainPage page = SignIn();

            // Empty alphabet groups are dropped, so only the a and g groups remain, and the folder
            // games is listed as an entry under g beside the file abe.bin.
            var groups = page.SkyRomList.ItemsSource.Cast<AlphaKeyGroup<GameDesc>>().Where(g => g.Count > 0);
            Assert.Equal(new[] { "a:abe.bin", "g:games" }, groups.SelectMany(g => g.Select(r => g.Key + ":" + r.Name)));
            page.PanoramaPage.SelectedIndex = 2;
            // Tapping the only folder entry opens it, and the wait below ends once the folder's
            // file crash.bin is listed.
            ItemButton(page.SkyRomList, Listed(page.SkyRomList).Single(r => r.isFolder)).Tap();
            Run(() => Listed(page.SkyRomList).Any(r => r.Name == "crash.bin"));
            // Inside games the list holds just crash.bin, so Single picks it.
            ItemButton(page.SkyRomList, Listed(page.SkyRomList).Single()).Tap();
            double progress = 0;
            // progress keeps the largest bar value seen on any poll, so the check for 100 below
            // does not depend on the bar's value when the wait ends. The wait also needs GameView
            // shown and crash.bin.mcr present in the store.
            Run(() => (progress = Math.Max(progress, page.progressBar.Value)) > 0 && frame.Content is GameView && store.FileExists("crash.bin.mcr"));

            Assert.Equal(100, progress);
            // The whole 300 * 1024 = 307200 bytes must arrive.
            Assert.Equal(300 * 1024, LocalSize("crash.bin"));
            Assert.Contains(AppResources.DownloadFinishedText + ": " + AppResources.RunQuerryText + " crash.bin", MessageBox.Shown);
            Assert.Equal("/GameView.xaml?infilename=crash.bin", frame.Source.OriginalString);
            Assert.Equal("crash.bin", ((List<GameDesc>)page.RecentRomList.ItemsSource)[0].FilePath);
        }

        [Fact]
        public void Download_CancelledIsNotOfferedAndLeavesListUsable()
        {
            PutOnDrive("big.bin", 4 * 1024 * 1024);
            MainPage page = SignIn();
            page.PanoramaPage.SelectedIndex = 2;
            ItemButton(page.SkyRomList, Listed(page.SkyRomList).Single()).Tap();
            // Cancel is tapped only once the bar shows progress, so the download is under way when
            // it is cancelled.
            Run(() => page.progressBar.Value > 0);

            page.btnCancelDownload.Tap();
            Run(() => !page.BusyIndicator.IsRunning);
            // A further Run without a condition gives any late message or navigation a chance to
            // appear before the checks.
            Run();

            Assert.IsType<MainPage>(frame.Content);
            Assert.Empty(MessageBox.Shown);
            Assert.False(store.FileExists("big.bin"));
            Assert.True(page.SkyRomList.IsEnabled);
            Assert.False(page.btnCancelDownload.IsEnabled);
        }

        [Fact]
        public void Saves_UploadedThenDownloadedComeBack()
        {
            WriteLocal("game.bin", 50);
            WriteLocal("game.bin1.sav", 11);
            WriteLocal("game.bin1.jpg", 12);
            WriteLocal("game.bin.mcr", 13);
            MainPage page = SignIn();

            // Upload saves takes the .sav and .jpg files, 2 in all, and upload memory takes the
            // .mcr file. The local copies are then deleted, so the download must restore them.
            Press(page.btnUploadSaves, Uploaded(2));
            Press(page.btnUploadMem, Uploaded(1));
            foreach (string name in new[] { "game.bin1.sav", "game.bin1.jpg", "game.bin.mcr" })
                store.DeleteFile(name);
            Press(page.btnDownloadSaves, AppResources.SuccessText + ": " + AppResources.DownloadFinishedText);

            // Ordinal order puts game.bin.mcr first because '.' sorts before '1'.
            Assert.Equal(new[] { "game.bin.mcr", "game.bin1.jpg", "game.bin1.sav" }, OnDrive());
            // Sizes 11, 12 and 13 match what was written, so each file came back with its own
            // length.
            Assert.Equal(new long[] { 11, 12, 13 }, new[] { "game.bin1.sav", "game.bin1.jpg", "game.bin.mcr" }.Select(LocalSize));
        }

        [Theory]
        [InlineData("btnUploadSaves", "a.jpg a.sav")]
        [InlineData("btnUploadMem", "a.mcr")]
        public void Upload_TakesOnlyItsExtensions(string button, string taken)
        {
            foreach (string name in new[] { "a.sav", "a.jpg", "a.mcr", "a.bin", "a.txt" })
                WriteLocal(name, 5);
            MainPage page = SignIn();

            // The expected count is the number of names in taken, for example 2 for "a.jpg a.sav".
            // The .bin and .txt files are never taken.
            Press(SaveButton(page, button), Uploaded(taken.Split(' ').Length));

            // taken is written in ordinal order so it lines up with OnDrive.
            Assert.Equal(taken.Split(' '), OnDrive());
        }

        [Theory]
        [InlineData("btnDownloadSaves", "a.jpg a.mcr a.sav")]
        [InlineData("btnDownloadMem", "a.mcr")]
        public void Download_TakesOnlyItsExtensions(string button, string taken)
        {
            foreach (string name in new[] { "a.sav", "a.jpg", "a.mcr", "a.bin", "a.txt" })
                PutOnDrive("PSXsaves/" + name, 5);
            MainPage page = SignIn();

            Press(SaveButton(page, button), AppResources.SuccessText + ": " + AppResources.DownloadFinishedText);

            // Download saves also brings back .mcr, while download memory takes .mcr alone.
            Assert.Equal(taken.Split(' '), store.GetFileNames("a.*").OrderBy(n => n, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Upload_MakesPSXsavesOrFindsIt(bool exists)
        {
            if (exists)
                PutOnDrive("PSXsaves/old.sav", 5);
            WriteLocal("a.sav", 5);
            MainPage page = SignIn();

            Press(page.btnUploadSaves, Uploaded(1));

            // Only PSXsaves sits at the drive root, so an existing folder is reused rather than
            // duplicated, and old.sav survives the upload.
            Assert.Equal(new[] { "PSXsaves" }, Directory.GetFileSystemEntries(drive).Select(Path.GetFileName));
            Assert.Equal(exists ? new[] { "a.sav", "old.sav" } : new[] { "a.sav" }, OnDrive());
        }

        [Theory]
        [InlineData("btnDownloadSaves")]
        [InlineData("btnDownloadMem")]
        public void Download_WithoutPSXsavesSaysFolderNotFound(string button)
        {
            // The file sits at the drive root, not inside PSXsaves, so neither download finds the
            // folder and nothing is copied.
            PutOnDrive("a.sav", 5);
            MainPage page = SignIn();

            Press(SaveButton(page, button), AppResources.ErrorText + ": " + AppResources.FolderNotFoundText);

            Assert.False(store.FileExists("a.sav"));
        }

        [Theory]
        [InlineData("btnUploadSaves")]
        [InlineData("btnUploadMem")]
        [InlineData("btnDownloadSaves")]
        [InlineData("btnDownloadMem")]
        public void NotSignedIn_ButtonOnlyAsksToSignIn(string button)
        {
            PutOnDrive("PSXsaves/b.mcr", 5);
            WriteLocal("a.sav", 5);
            WriteLocal("a.mcr", 5);
            // ONEDRIVE_DIR is set before Launch and sign-in is never tapped, so the page stays
            // signed out.
            Environment.SetEnvironmentVariable("ONEDRIVE_DIR", drive);
            MainPage page = Launch();

            Press(SaveButton(page, button), AppResources.AttentionText + ": " + AppResources.OneDriveConnectText);
            Run();

            // Only one message appears, and neither side changes: a.sav and a.mcr are not
            // uploaded, and b.mcr is not downloaded.
            Assert.Single(MessageBox.Shown);
            Assert.Equal(new[] { "b.mcr" }, OnDrive());
            Assert.False(store.FileExists("b.mcr"));
        }

        private void PutOnDrive(string path, int size)
        {
            string full = Path.Combine(drive, path);
            // Creates any parent folders named in path, such as games or PSXsaves, and the file
            // holds size zero bytes.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, new byte[size]);
        }

        private long LocalSize(string name)
        {
            // FileMode.Open needs the file to exist in the store, and the result is its length in
            // bytes.
            using (var stream = store.OpenFile(name, FileMode.Open))
                return stream.Length;
        }

        private string[] OnDrive()
        {
            // Returns file names only, in ordinal order, and Directory.GetFiles throws if PSXsaves
            // is absent.
            return Directory.GetFiles(Path.Combine(drive, "PSXsaves")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        private MainPage SignIn()
        {
            MainPage page = Launch();
            // The folder is named after Launch and before the sign-in tap.
            Environment.SetEnvironmentVariable("ONEDRIVE_DIR", drive);
            page.btnSignin.Tap();
            // Sign-in counts as done once the drive list has a source and the busy indicator has
            // stopped.
            Run(() => page.SkyRomList.ItemsSource != null && !page.BusyIndicator.IsRunning);
            return page;
        }

        private void Press(Button button, string message)
        {
            button.Tap();
            // The message must match one entry exactly, in the caption, ": ", text form the tests
            // build.
            Run(() => MessageBox.Shown.Contains(message));
        }

        private static string Uploaded(int count)
        {
            return AppResources.SuccessText + ": " + AppResources.UploadedText + " " + count + " " + AppResources.FilesText + "!";
        }

        private static Button SaveButton(MainPage page, string name)
        {
            // Finds the button by field name so theory data can pass it as a string, and searches
            // both public and non-public instance fields.
            return (Button)typeof(MainPage).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(page);
        }
    }
}
