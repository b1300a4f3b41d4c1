/*
 * Writes a two-entry GameDesc recent list to recentRoms.xml in the store with XmlSerializer, then
 * launches the app. The test checks that the main page's recent list shows both names in order,
 * with originSD read back true on the second.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace PhoneDirect3DXamlAppInterop.Tests
{
    public class StartTests : AppTest
    {
        [Fact]
        public void Start_OpensMainPageWithRecentRomsReadBack()
        {
            var recent = new List<GameDesc>
            {
                new GameDesc("game.bin", "Size: 1MB", "game.bin", false, false),
                new GameDesc("roms\\other.img", "Size: 2MB", "other.img", true, false),
            };
            // FileMode.Create replaces any earlier file.
            using (var stream = store.OpenFile("recentRoms.xml", FileMode.Create))
                new XmlSerializer(recent.GetType()).Serialize(stream, recent);

            MainPage page = Launch();

            Assert.NotNull(page);
            var shown = (List<GameDesc>)page.RecentRomList.ItemsSource;
            Assert.Equal(new[] { "game.bin", "other.img" }, shown.Select(g => g.Name));
            Assert.True(shown[1].originSD);
        }
    }
}
