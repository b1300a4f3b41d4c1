/*
 * Holds one game or folder entry as XML attributes for XmlSerializer, which needs the empty
 * constructor; the other constructor fills every property.
 */
using System.Xml.Serialization;
namespace PhoneDirect3DXamlAppInterop
{
	public class GameDesc
	{
		[XmlAttribute]
		public string FilePath { get; set; }
		[XmlAttribute]
		public bool isFolder { get; set; }
		[XmlAttribute]
		public bool originSD { get; set; }
		[XmlAttribute]
		public string Size { get; set; }
		[XmlAttribute]
		public string Image { get; set; }
		[XmlAttribute]
		public string Name { get; set; }

		public GameDesc()
		{
		}

		public GameDesc(string path, string size, string name, bool sd, bool folder)
		{
			FilePath = path;
			Size = size;
			// Example: path "a.gba" gives image "a.gba.png".
			Image = path + ".png";
			Name = name;
			isFolder = folder;
			originSD = sd;
		}
	}
}
