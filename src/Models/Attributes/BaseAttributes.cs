/*
 * The base of the registration attribute groups: each writes its own elements of the registration
 * request and may check itself before it is sent.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BrataFen.Models.Attributes
{
	public abstract class BaseAttributes
	{
		/// <summary>
		/// Elements that this group adds to the RegKKT or ReRegKKT request.
		/// </summary>
		public abstract IEnumerable<XElement> AsElements();

		/// <summary>
		/// Passes unless a group has rules of its own.
		/// </summary>
		public virtual bool IsValid(out string error)
		{
			error = null;
			return true;
		}

		/// <summary>
		/// The bit of a flag at its index in a mask: 1 &lt;&lt; index when the flag is true, else 0.
		/// </summary>
		protected static int Shift(bool? flag, int index)
		{
			return flag == true ? 1 << index : 0;
		}
	}
}
