/*
 * Holds four re-registration reasons as nullable flags. It writes the flags that are set into one
 * comma-separated Reason element, and it checks that at least one is chosen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace BrataFen.Models.Attributes
{
	public class ReRegistrationLegacyReasonAttributes : BaseAttributes
	{
		public bool? FiscalStorageReplaced { get; set; } = false;

	    public bool? DataProviderChanged { get; set; } = false;

	    public bool? RequisitesChanged { get; set; } = false;

	    public bool? SettingsChanged { get; set; } = false;

		public override IEnumerable<XElement> AsElements()
		{
			var reasons = new List<int>();
			if (FiscalStorageReplaced == true)
				reasons.Add(1);
			if (DataProviderChanged == true)
				reasons.Add(2);
			if (RequisitesChanged == true)
				reasons.Add(3);
			if (SettingsChanged == true)
				reasons.Add(4);

			// Reasons are written in the fixed order 1 to 4, so FiscalStorageReplaced and
			// SettingsChanged give <Reason>1,4</Reason>; when no flag is true, an empty sequence
			// is returned.
			return reasons.Any() ? new List<XElement> { new XElement("Reason", string.Join(",", reasons)) } : new List<XElement>();
		}

        public override bool IsValid(out string error)
        {
            // Reflection reads every public bool? property, so a flag added to the class is
            // counted here without changes, and null counts as false.
            var reasons = from x in GetType().GetProperties() where x.PropertyType == typeof(bool?) select (x.GetValue(this) as bool?).GetValueOrDefault();
            if (!reasons.Any(x => x))
            {
                error = "необходимо выбрать хотя бы одну причину перерегистрации";
                return false;
            }

            error = null;
            return true;
        }

    }
}
