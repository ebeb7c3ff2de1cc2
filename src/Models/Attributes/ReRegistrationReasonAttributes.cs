/*
 * Models the full set of re-registration reasons as nullable flags, each mapped to a fixed number.
 * AsElements gathers the true flags in ascending code order into one comma-separated Reason
 * element. IsValid first rejects on/off pairs chosen together, then requires at least one flag,
 * and returns a Russian message through its out parameter. Null flags act as false everywhere,
 * because every check compares with true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace BrataFen.Models.Attributes
{
	public class ReRegistrationReasonAttributes : BaseAttributes
	{
		public bool? FiscalStorageReplaced { get; set; } = false;

		public bool? DataProviderChanged { get; set; } = false;

		public bool? OwnerRenamed { get; set; } = false;

		public bool? PaymentsAddressChanged { get; set; } = false;

		public bool? OfflineModeTurnedOff { get; set; } = false;

		public bool? OfflineModeTurnedOn { get; set; } = false;

		public bool? DeviceVersionChanged { get; set; } = false;

		public bool? TaxesChanged { get; set; } = false;

		public bool? VendingMachineIdChanged { get; set; } = false;

		public bool? VendingModeTurnedOff { get; set; } = false;

		public bool? VendingModeTurnedOn { get; set; } = false;

		public bool? StrictAccountabilityFormModeTurnedOn { get; set; } = false;

		public bool? StrictAccountabilityFormModeTurnedOff { get; set; } = false;

		public bool? InternetModeTurnedOff { get; set; } = false;

		public bool? InternetModeTurnedOn { get; set; } = false;

		public bool? AgentModeTurnedOff { get; set; } = false;

		public bool? AgentModeTurnedOn { get; set; } = false;

		public bool? GamblingModeTurnedOff { get; set; } = false;

		public bool? GamblingModeTurnedOn { get; set; } = false;

		public bool? LotteryModeTurnedOff { get; set; } = false;

		public bool? LotteryModeTurnedOn { get; set; } = false;

		public bool? FiscalDocumentFormatChanged { get; set; } = false;

		public bool? Other { get; set; } = false;

		public override IEnumerable<XElement> AsElements()
		{
			// Codes 1 to 22 follow declaration order, and each test uses == true, so null and
			// false are skipped alike.
			var reasons = new List<int>();
			if (FiscalStorageReplaced == true)
				reasons.Add(1);
			if (DataProviderChanged == true)
				reasons.Add(2);
			if (OwnerRenamed == true)
				reasons.Add(3);
			if (PaymentsAddressChanged == true)
				reasons.Add(4);
			if (OfflineModeTurnedOff == true)
				reasons.Add(5);
			if (OfflineModeTurnedOn == true)
				reasons.Add(6);
			if (DeviceVersionChanged == true)
				reasons.Add(7);
			if (TaxesChanged == true)
				reasons.Add(8);
			if (VendingMachineIdChanged == true)
				reasons.Add(9);
			if (VendingModeTurnedOff == true)
				reasons.Add(10);
			if (VendingModeTurnedOn == true)
				reasons.Add(11);
			if (StrictAccountabilityFormModeTurnedOn == true)
				reasons.Add(12);
			if (StrictAccountabilityFormModeTurnedOff == true)
				reasons.Add(13);
			if (InternetModeTurnedOff == true)
				reasons.Add(14);
			if (InternetModeTurnedOn == true)
				reasons.Add(15);
			if (AgentModeTurnedOff == true)
				reasons.Add(16);
			if (AgentModeTurnedOn == true)
				reasons.Add(17);
			if (GamblingModeTurnedOff == true)
				reasons.Add(18);
			if (GamblingModeTurnedOn == true)
				reasons.Add(19);
			if (LotteryModeTurnedOff == true)
				reasons.Add(20);
			if (LotteryModeTurnedOn == true)
				reasons.Add(21);
			if (FiscalDocumentFormatChanged == true)
				reasons.Add(22);
			// Other is written as 32, not 23, so its code does not continue the sequence of the
			// other flags.
			if (Other == true)
				reasons.Add(32);
			// For example, OwnerRenamed, TaxesChanged and Other give <Reason>3,8,32</Reason>; with
			// no flag true an empty sequence is returned, which IsValid reports as an error.
			return reasons.Any() ? new List<XElement> { new XElement("Reason", string.Join(",", reasons)) } : new List<XElement>();
		}

		public override bool IsValid(out string error)
		{
			// Each on/off pair contributes 1 only when both of its sides are true, and OR-ing them
			// gives nonzero if any pair conflicts, e.g. InternetModeTurnedOff together with
			// InternetModeTurnedOn; one side alone, or null, contributes 0.
			var mutuallyExclusive = 0
				| (OfflineModeTurnedOff == true && OfflineModeTurnedOn == true ? 1 : 0)
				| (VendingModeTurnedOff == true && VendingModeTurnedOn == true ? 1 : 0)
				| (StrictAccountabilityFormModeTurnedOn == true && StrictAccountabilityFormModeTurnedOff == true ? 1 : 0)
				| (InternetModeTurnedOff == true && InternetModeTurnedOn == true ? 1 : 0)
				| (AgentModeTurnedOff == true && AgentModeTurnedOn == true ? 1 : 0)
				| (GamblingModeTurnedOff == true && GamblingModeTurnedOn == true ? 1 : 0)
				| (LotteryModeTurnedOff == true && LotteryModeTurnedOn == true ? 1 : 0)
				;

			// The conflict check runs before the emptiness check, so when both could apply, the
			// caller gets the conflict message.
			if (mutuallyExclusive != 0)
			{
				error = "выбраны взаимоисключающие причины перерегистрации";
				return false;
			}

			// Reflection over every public bool? property, including Other, means a flag added
			// later is counted without editing this query.
			var reasons = from x in GetType().GetProperties() where x.PropertyType == typeof(bool?) select GetFlag(x);
			if (!reasons.Any(x => x))
			{
				error = "необходимо выбрать хотя бы одну причину перерегистрации";
				return false;
			}

			error = null;
			return true;
		}

		/// <summary>
		/// Converts a property's boxed value to bool, with null read as false.
		/// </summary>
		private bool GetFlag(PropertyInfo x)
		{
			return (x.GetValue(this) as bool?).GetValueOrDefault();
		}
	}
}
