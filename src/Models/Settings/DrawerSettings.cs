/*
 * Reads the cash drawer pin and pulse timings from device Setup XML and writes the same three
 * values back, with the pin as its numeric value.
 */
using System.Linq;
using System.Xml.Linq;
using BrataFen.Models.Types.Drawer;

namespace BrataFen.Models.Settings
{
	public class DrawerSettings
	{
		public DrawerSettings(XContainer xml)
		{
			PulseFrontDuration = int.Parse(xml.Descendants("PulseOn").FirstOrDefault()?.Value ?? "0");
			PulseFallDuration = int.Parse(xml.Descendants("PulseOff").FirstOrDefault()?.Value ?? "0");
			// A missing Pin falls back to "1", while text that TryParse rejects leaves p at the
			// enum's zero value; missing pulse elements give 0, and non-numeric pulse text throws
			// from int.Parse.
			System.Enum.TryParse(xml.Descendants("Pin").FirstOrDefault()?.Value ?? "1", out PinType p);
			Pin = p;
		}

		public PinType Pin { get; set; }

		public int PulseFrontDuration { get; set; }

		public int PulseFallDuration { get; set; }

		public XDocument ToXDocument()
		{
			var doc = new XDocument();
			var root = new XElement("Setup",
				new XElement("Pin", (int)Pin),
				new XElement("PulseOn", PulseFrontDuration),
				new XElement("PulseOff", PulseFallDuration));
			doc.Add(root);
			return doc;
		}
	}
}
