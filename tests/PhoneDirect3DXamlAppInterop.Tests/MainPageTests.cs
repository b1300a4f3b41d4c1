using System;
using System.IO;
using System.Linq;
using System.Windows;
using PhoneDirect3DXamlAppInterop;
using Xunit;

namespace PhoneDirect3DXamlAppInterop.Tests
{
    public class MainPageTests : AppTest
    {
        [Fact]
        public void Internal_ListsThePhonesRomsGroupedAsPhoneFiles()
        {
            WriteLocal("crash.z", 10);
            WriteLocal("abe.z", 10);
            WriteLocal("abe.z.mcr", 10);
            MainPage page = Launch();

            page.btn_Internal.Tap();
            Run(() => page.RomList.ItemsSource != null && page.btn_Internal.IsEnabled);

            var groups = page.RomList.ItemsSource.Cast<AlphaKeyGroup<GameDesc>>().Where(g => g.Count > 0);
            Assert.Equal(new[] { "a:abe.z", "c:crash.z" }, groups.SelectMany(g => g.Select(r => g.Key + ":" + r.Name)));
            Assert.All(Listed(page.RomList), rom => Assert.False(rom.originSD));
        }
    }
}
