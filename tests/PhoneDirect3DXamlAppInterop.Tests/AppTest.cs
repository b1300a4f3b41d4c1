using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Phone.Controls;
using PhoneDirect3DXamlAppInterop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhoneDirect3DXamlAppInterop.Tests
{
    // Each test starts the app anew on an empty local folder, no SD card and no OneDrive.
    public abstract class AppTest
    {
        protected readonly App app;
        protected readonly PhoneApplicationFrame frame;
        protected readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

        protected AppTest()
        {
            foreach (string file in store.GetFileNames())
                store.DeleteFile(file);
            IsolatedStorageSettings.ApplicationSettings.Clear();
            MessageBox.Answers.Clear();
            MessageBox.Shown.Clear();
            Environment.SetEnvironmentVariable("SDCARD_DIR", null);
            Environment.SetEnvironmentVariable("ONEDRIVE_DIR", null);
            app = new App();
            frame = app.RootFrame;
        }

        // Launches the app as the phone does; the trial's help page, when it comes, is left with back.
        protected MainPage Launch(string query = "")
        {
            frame.Navigate(new Uri("/MainPage.xaml" + query, UriKind.Relative));
            Run();
            if (frame.Content is PivotPage1)
            {
                frame.PressBackKey();
                Run();
            }
            return frame.Content as MainPage;
        }

        protected void Run(Func<bool> until = null)
        {
            Assert.True(frame.Dispatcher.Run(until), "the UI thread did not get there");
        }

        protected void WriteLocal(string name, int size)
        {
            using (var stream = store.OpenFile(name, FileMode.Create))
                stream.Write(new byte[size], 0, size);
        }

        protected static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
