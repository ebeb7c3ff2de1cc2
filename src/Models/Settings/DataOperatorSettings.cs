/*
 * Reads the data operator connection, the marking operator and key-update endpoints, and the
 * transport flag from device XML. It writes them back as a SetLan document, where the marking
 * endpoints are optional.
 */
using System.Linq;
using System.Xml.Linq;
using BrataFen.Configuration;

namespace BrataFen.Models.Settings
{
	public class DataOperatorSettings
	{
		public DataOperatorSettings(XContainer xml)
		{
			Connection = new DataOperatorConnection(xml);
			// A missing AddrOISM or PortOISM falls back to an empty host and port 0, but port text
			// that is not numeric makes int.Parse throw and stops construction; the OKP pair below
			// behaves the same way.
			MarkingOperatorEndPoint = new SimpleEndPoint
			{
				Host = xml.Descendants("AddrOISM").FirstOrDefault()?.Value ?? "",
				Port = int.Parse(xml.Descendants("PortOISM").FirstOrDefault()?.Value ?? "0")
			};
			MarkingKeysUpdateEndPoint = new SimpleEndPoint
			{
				Host = xml.Descendants("AddrOKP").FirstOrDefault()?.Value ?? "",
				Port = int.Parse(xml.Descendants("PortOKP").FirstOrDefault()?.Value ?? "0")
			};
			// Any ExtOFDCl text other than "0" counts as true, and a missing element counts as
			// false.
			TransportOverPos = (xml.Descendants("ExtOFDCl").FirstOrDefault()?.Value ?? "0") != "0";
		}

		public DataOperatorConnection Connection { get; set; }

		public SimpleEndPoint MarkingOperatorEndPoint { get; set; }

		public SimpleEndPoint MarkingKeysUpdateEndPoint { get; set; }

		public bool TransportOverPos { get; set; }

		public XDocument ToXDocument(bool isMarkingSupported)
		{
			var doc = new XDocument();
			var root = new XElement("SetLan",
				new XElement("AddrOFD", Connection.EndPoint.Host),
				new XElement("PortOFD", Connection.EndPoint.Port),
				new XElement("ExtOFDCl", TransportOverPos ? 1 : 0),
				new XElement("TimeoutFN", Connection.MessageRequestDelay),
				new XElement("TimeoutOFD", Connection.MessageSendDelay));
			// The four marking elements are added only when isMarkingSupported is true; otherwise
			// the root holds just the five connection elements, which require Connection and its
			// EndPoint to be non-null.
			if (isMarkingSupported)
				root.Add(new XElement("AddrOISM", MarkingOperatorEndPoint.Host),
					new XElement("PortOISM", MarkingOperatorEndPoint.Port),
					new XElement("AddrOKP", MarkingKeysUpdateEndPoint.Host),
					new XElement("PortOKP", MarkingKeysUpdateEndPoint.Port));
			doc.Add(root);
			return doc;
		}
	}
}
