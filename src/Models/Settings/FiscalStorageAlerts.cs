/*
 * Decodes the fiscal storage alert byte, read from XML as hex text, into individual flags and a
 * Russian summary string.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BrataFen.Models.Settings
{
	public class FiscalStorageAlerts : IXmlSerializable
	{
		private int Value { get; set; }

		public bool Ok => Value == 0;

		public bool ReplacementCriticallyNeeded => (Value & 1) != 0;

		public bool ReplacementNeeded => (Value & 2) != 0;

		public bool StorageAlmostFull => (Value & 4) != 0;

		public bool DataOperatorExchangeTimedOut => (Value & 8) != 0;

		/// <summary>
		/// Bits 4 to 6 have no property, so a value such as 16 makes Ok false while ToString
		/// returns an empty string.
		/// </summary>
		public bool CriticalFault => (Value & 128) != 0;

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			var text = reader.ReadElementContentAsString();
			// Convert.ToInt16 with base 16 accepts an optional 0x prefix, so "0x05" and "05" both
			// give 5, which sets ReplacementCriticallyNeeded and StorageAlmostFull.
			Value = Convert.ToInt16(text, 16);
		}

		public void WriteXml(XmlWriter writer)
		{
			// Writes a 0x prefix and two uppercase hex digits, e.g. 5 becomes 0x05, which ReadXml
			// reads back.
			writer.WriteString($"0x{Value:X2}");
		}

		public override string ToString()
		{
			var alerts = new List<string>();
			// Ok holds only when the whole value is zero, so "ОК" never appears alongside another
			// alert.
			if (Ok) alerts.Add("ОК");
			if (ReplacementCriticallyNeeded) alerts.Add("срочная замена ФН");
			if (ReplacementNeeded) alerts.Add("замена ФН");
			if (StorageAlmostFull) alerts.Add("хранилище почти заполнено");
			if (DataOperatorExchangeTimedOut) alerts.Add("требуется отправка в ОФД");
			if (CriticalFault) alerts.Add("критическая ошибка");
			return string.Join(", ", alerts);
		}
	}
}
