/*
 * Represents the device's operation modes as flags unpacked from a bit mask. They are written out
 * as one element per enabled mode, each with the value 1. The fiscal document format passed to the
 * constructor decides whether the three highest mode bits are read at all.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BrataFen.Models.Types;

namespace BrataFen.Models.Attributes
{
	public class OperationModeAttributes : BaseAttributes
	{
		public OperationModeAttributes(int value = 0, FiscalDocumentFormatType? fiscalDocumentFormat = null)
		{
			int i = 0;
			// Bit 0 maps to Encryption, and bits 1 to 5 follow the declaration order through
			// Internet.
			Encryption = (value & 1 << i++) != 0;
			Offline = (value & 1 << i++) != 0;
			Vending = (value & 1 << i++) != 0;
			Services = (value & 1 << i++) != 0;
			StrictAccountabilityForm = (value & 1 << i++) != 0;
			Internet = (value & 1 << i++) != 0;
			// Bits 6 and 7 are skipped, so ExciseSales comes from bit 8, Gambling from 9, Lottery
			// from 10 and HasPrinter from 11.
			i += 2;
			ExciseSales = (value & 1 << i++) != 0;
			Gambling = (value & 1 << i++) != 0;
			Lottery = (value & 1 << i++) != 0;
			HasPrinter = (value & 1 << i++) != 0;
			// Only for V1Point2 or later are bits 12 to 14 read into MarkedGoodsSales, Pawnshop
			// and Insurance; a null format makes the lifted comparison false, so these three stay
			// false even if their bits are set in value.
			if (fiscalDocumentFormat >= FiscalDocumentFormatType.V1Point2)
			{
				MarkedGoodsSales = (value & 1 << i++) != 0;
				Pawnshop = (value & 1 << i++) != 0;
				Insurance = (value & 1 << i) != 0;
			}
			else
			{
				MarkedGoodsSales = false;
				Pawnshop = false;
				Insurance = false;
			}
		}

		public bool? Encryption { get; set; }

		public bool? Offline { get; set; }

		public bool? Vending { get; set; }

		public bool? Services { get; set; }

		public bool? StrictAccountabilityForm { get; set; }

		public bool? Internet { get; set; }

		public bool? ExciseSales { get; set; }

		public bool? Gambling { get; set; }

		public bool? Lottery { get; set; }

		public bool? MarkedGoodsSales { get; set; }

		public bool? Pawnshop { get; set; }

		public bool? Insurance { get; set; }

		public bool? HasPrinter { get; set; }

		public override IEnumerable<XElement> AsElements()
		{
			var modes = new List<string>();
			if (Encryption == true)
				modes.Add("p1056");
			if (Offline == true)
				modes.Add("p1002");
			if (Vending == true)
				modes.Add("p1001");
			if (Services == true)
				modes.Add("p1109");
			if (StrictAccountabilityForm == true)
				modes.Add("p1110");
			if (Internet == true)
				modes.Add("p1108");
			if (ExciseSales == true)
				modes.Add("p1207");
			if (Gambling == true)
				modes.Add("p1193");
			if (Lottery == true)
				modes.Add("p1126");
			if (HasPrinter == true)
				modes.Add("p1221");
			if (MarkedGoodsSales == true)
				modes.Add("p1290_4");
			if (Pawnshop == true)
				modes.Add("p1290_5");
			if (Insurance == true)
				modes.Add("p1290_6");
			// For example, Offline and HasPrinter give <p1002>1</p1002> and <p1221>1</p1221>;
			// output follows this check order rather than bit order, and the Select is lazy, so it
			// is rebuilt on each enumeration.
			return !modes.Any() ? new List<XElement>() : modes.Select(x => new XElement(x, 1));
		}
	}
}
