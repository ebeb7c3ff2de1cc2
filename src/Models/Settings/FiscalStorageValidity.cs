/*
 * Carries the fiscal storage validity date from the THRU attribute and the remaining registrations
 * from the element text.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace BrataFen.Models.Settings
{
	public class FiscalStorageValidity
	{
		[XmlIgnore]
		public DateTime ValidUntil { get; set; }

		[XmlAttribute("THRU"), JsonIgnore]
		public string ValidUntilText
		{
			// The setter parses yyyy-MM-dd and falls back to DateTime.MinValue on any failure,
			// while the getter formats the date as dd.MM.yyyy / HH:mm:ss.
			get => ValidUntil.ToString("dd.MM.yyyy '/' HH:mm:ss");
			set
			{
				try { ValidUntil = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture); }
				catch { ValidUntil = DateTime.MinValue; }
			}
		}

		[XmlText]
		public int RegistrationsLeft { get; set; }
	}
}
