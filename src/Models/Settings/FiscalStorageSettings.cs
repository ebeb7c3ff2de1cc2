/*
 * Maps the GetFNSt response through XmlSerializer, using custom types for the alert byte and the
 * validity. It then derives the testing and active status from the result.
 */
using System.Xml.Serialization;

namespace BrataFen.Models.Settings
{
	[XmlRoot("GetFNSt")]
	public class FiscalStorageSettings
	{
		[XmlElement("p1041")]
		public string Id { get; set; }

		[XmlElement("LPhase")]
		public FiscalStorageState State { get; set; }

		[XmlElement("AFlag")]
		public FiscalStorageAlerts Alerts { get; set; }

		[XmlElement("ShState")]
		public bool IsShiftOpened { get; set; }

		[XmlElement("VALID")]
		public FiscalStorageValidity Validity { get; set; }

		/// <summary>
		/// Any Id beginning with 9999 counts as testing-only.
		/// </summary>
		public bool IsTestingOnly => Id.StartsWith("9999");

		/// <summary>
		/// The storage is active only in the Fiscal and PostFiscal states.
		/// </summary>
		public bool IsActive => State == FiscalStorageState.Fiscal || State == FiscalStorageState.PostFiscal;
	}
}
