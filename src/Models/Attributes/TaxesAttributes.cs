/*
 * Holds taxation-system choices as six flags that can be unpacked from a bit mask. The flags are
 * checked so that at least one is chosen, and they are written as one p1062 element listing their
 * indices.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BrataFen.Models.Attributes
{
	public class TaxesAttributes : BaseAttributes
	{
		/// <summary>
		/// Bit n of value sets the nth flag in declaration order, so value 5 (binary 101) sets
		/// General and SimplifiedIncomeExpense; the default 0 makes every flag false rather than
		/// null.
		/// </summary>
		public TaxesAttributes(int value = 0)
		{
			int i = 0;
			General = (value & 1 << i++) != 0;
			SimplifiedIncome = (value & 1 << i++) != 0;
			SimplifiedIncomeExpense = (value & 1 << i++) != 0;
			SingleOnImputedIncome = (value & 1 << i++) != 0;
			SingleAgricultural = (value & 1 << i++) != 0;
			Patent = (value & 1 << i) != 0;
		}

		public bool? General { get; set; }

		public bool? SimplifiedIncome { get; set; }

		public bool? SimplifiedIncomeExpense { get; set; }

		public bool? SingleOnImputedIncome { get; set; }

		public bool? SingleAgricultural { get; set; }

		public bool? Patent { get; set; }

		public override bool IsValid(out string error)
		{
			// The six flags are combined in the same bit order the constructor reads, and only a
			// combined result of zero fails the check.
			int i = 0, sum = 0;
			sum |= Shift(General, i++);
			sum |= Shift(SimplifiedIncome, i++);
			sum |= Shift(SimplifiedIncomeExpense, i++);
			sum |= Shift(SingleOnImputedIncome, i++);
			sum |= Shift(SingleAgricultural, i++);
			sum |= Shift(Patent, i);

			if (sum == 0)
			{
				error = "необходимо выбрать хотя бы одну систему налогообложения";
				return false;
			}

			error = null;
			return true;
		}

		public override IEnumerable<XElement> AsElements()
		{
			var taxes = new List<int>();
			if (General == true)
				taxes.Add(0);
			if (SimplifiedIncome == true)
				taxes.Add(1);
			if (SimplifiedIncomeExpense == true)
				taxes.Add(2);
			if (SingleOnImputedIncome == true)
				taxes.Add(3);
			if (SingleAgricultural == true)
				taxes.Add(4);
			if (Patent == true)
				taxes.Add(5);

			// Indices start at 0, so General with Patent gives <p1062>0,5</p1062>; unlike the
			// reason classes, this element is returned even when no flag is set, with empty text.
			return new List<XElement> { new XElement("p1062", string.Join(",",taxes)) };
		}
	}
}
