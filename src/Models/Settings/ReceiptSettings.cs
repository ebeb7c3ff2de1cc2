/*
 * Reads receipt rounding, line printing, QR alignment and auto-cutter settings from Setup XML and
 * writes them back in a Setup document.
 */
using System.Linq;
using System.Xml.Linq;
using BrataFen.Models.Types.Receipt;

namespace BrataFen.Models.Settings
{
	public class ReceiptSettings
	{
		public ReceiptSettings(XContainer xml)
		{
			// Only the value 1 enables the cutter, a missing CUT element disables it, and
			// non-numeric CUT text throws from int.Parse.
			UseAutoCutter = int.Parse(xml.Descendants("CUT").FirstOrDefault()?.Value ?? "0") == 1;
			System.Enum.TryParse(xml.Descendants("Round").FirstOrDefault()?.Value ?? "0", out RoundingType rt);
			Rounding = rt;
			System.Enum.TryParse(xml.Descendants("Line").FirstOrDefault()?.Value ?? "0", out LinePrintingType lp);
			LinePrinting = lp;
			System.Enum.TryParse(xml.Descendants("QR").FirstOrDefault()?.Value ?? "0", out QrCodeAlignmentType qr);
			QrCodeAlignment = qr;
		}

		public RoundingType Rounding { get; set; }

		public LinePrintingType LinePrinting { get; set; }

		public QrCodeAlignmentType QrCodeAlignment { get; set; }

		public bool UseAutoCutter { get; set; }

		public XDocument ToXDocument()
		{
			var doc = new XDocument();
			var root = new XElement("Setup",
				new XElement("Round", (int)Rounding),
				new XElement("Line", (int)LinePrinting),
				new XElement("QR", (int)QrCodeAlignment),
				new XElement("CUT", UseAutoCutter ? 1 : 0));
			doc.Add(root);
			return doc;
		}
	}
}
