// The phone's part of launching the app: it creates App and navigates its RootFrame to the start
// page, as the phone does at launch (an argument fileToken=PATH is passed on like a file that
// another app shares), then prints what is shown.
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Controls;
using PhoneDirect3DXamlAppInterop;

var app = new App();
PhoneApplicationFrame frame = app.RootFrame;
string token = args.FirstOrDefault(a => a.StartsWith("fileToken="));
frame.Navigate(new Uri("/MainPage.xaml" + (token == null ? "" : "?" + token), UriKind.Relative));
frame.Dispatcher.Run();
Console.WriteLine("page: " + frame.Source);
if (frame.Content is PivotPage1)
{
    // The trial's help page came first: the user presses back to reach the main page.
    frame.PressBackKey();
    frame.Dispatcher.Run();
    Console.WriteLine("back, page: " + frame.Source);
}
if (frame.Content is MainPage page)
{
    Console.WriteLine("recent ROMs:");
    foreach (GameDesc rom in (IEnumerable)((LongListSelector)page.FindName("RecentRomList")).ItemsSource ?? new GameDesc[0])
        Console.WriteLine("  " + rom.Name + (rom.originSD ? " (SD card)" : ""));
}
if (frame.Content is GameView)
    Console.WriteLine("playing: " + new PhoneDirect3DXamlAppComponent.Direct3DBackground().Rom);
foreach (string message in MessageBox.Shown)
    Console.WriteLine("message: " + message);
