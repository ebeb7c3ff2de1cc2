/*
 * Reads the printer model, font and paper from Setup XML and writes them back as numbers in a
 * Setup document.
 */
using System.Linq;
using System.Xml.Linq;
using BrataFen.Models.Types.Printer;

namespace BrataFen.Models.Settings
{
	public class PrinterSettings
	{
		public PrinterSettings(XContainer xml)
		{
			// Missing elements fall back to "1", "0" and "80" respectively, but text that TryParse
			// rejects leaves the enum at its zero value rather than at that fallback.
			System.Enum.TryParse(xml.Descendants("Model").FirstOrDefault()?.Value ?? "1", out ModelType m);
			Model = m;
			System.Enum.TryParse(xml.Descendants("Font").FirstOrDefault()?.Value ?? "0", out FontType f);
			Font = f;
			System.Enum.TryParse(xml.Descendants("Paper").FirstOrDefault()?.Value ?? "80", out PaperType p);
			Paper = p;
		}

		public ModelType Model { get; set; }

		public FontType Font { get; set; }

		public PaperType Paper { get; set; }

		public XDocument ToXDocument()
		{
			var doc = new XDocument();
			var root = new XElement("Setup",
				new XElement("Model", (int)Model),
				new XElement("Font", (int)Font),
				new XElement("Paper", (int)Paper));
			doc.Add(root);
			return doc;
		}
	}
}
