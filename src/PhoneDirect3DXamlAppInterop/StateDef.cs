/*
 * Bundles a BitmapSource with a path string and an integer id; the constructor sets all three, and
 * each stays publicly settable afterwards.
 */
using System.Windows.Media.Imaging;

namespace PhoneDirect3DXamlAppInterop
{
    public class StateDef
    {
        public BitmapSource image { get; set; }
        public string path { get; set; }
        public int id { get; set; }

        public StateDef(BitmapSource image, string path, int id)
        {
            this.image = image;
            this.path = path;
            this.id = id;
        }
    }
}
