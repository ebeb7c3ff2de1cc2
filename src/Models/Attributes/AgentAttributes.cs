/*
 * Holds the agent kinds as seven flags unpacked from the p1057 bit mask, and writes the set ones
 * as one p1057 element listing their indices. Being an agent is optional, so there is no check of
 * its own.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BrataFen.Models.Attributes
{
	public class AgentAttributes : BaseAttributes
	{
		/// <summary>
		/// Bit n of value sets the nth flag in declaration order, so value 65 (binary 1000001)
		/// sets BankPaymentAgent and Agent.
		/// </summary>
		public AgentAttributes(int value = 0)
		{
			int i = 0;
			BankPaymentAgent = (value & 1 << i++) != 0;
			BankPaymentSubagent = (value & 1 << i++) != 0;
			PaymentAgent = (value & 1 << i++) != 0;
			PaymentSubagent = (value & 1 << i++) != 0;
			Attorney = (value & 1 << i++) != 0;
			CommissionAgent = (value & 1 << i++) != 0;
			Agent = (value & 1 << i) != 0;
		}

		public bool? BankPaymentAgent { get; set; }

		public bool? BankPaymentSubagent { get; set; }

		public bool? PaymentAgent { get; set; }

		public bool? PaymentSubagent { get; set; }

		public bool? Attorney { get; set; }

		public bool? CommissionAgent { get; set; }

		public bool? Agent { get; set; }

		public override IEnumerable<XElement> AsElements()
		{
			var agents = new List<int>();
			if (BankPaymentAgent == true)
				agents.Add(0);
			if (BankPaymentSubagent == true)
				agents.Add(1);
			if (PaymentAgent == true)
				agents.Add(2);
			if (PaymentSubagent == true)
				agents.Add(3);
			if (Attorney == true)
				agents.Add(4);
			if (CommissionAgent == true)
				agents.Add(5);
			if (Agent == true)
				agents.Add(6);

			// BankPaymentAgent with Agent gives <p1057>0,6</p1057>; with no flag set nothing is
			// written.
			return agents.Count != 0 ? new List<XElement> { new XElement("p1057", string.Join(",", agents)) } : new List<XElement>();
		}
	}
}
