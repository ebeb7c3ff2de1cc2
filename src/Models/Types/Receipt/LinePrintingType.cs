/*
 * How a line is printed on the receipt: not at all (0), as text (1) or as graphics (2).
 */
using System.ComponentModel;

namespace BrataFen.Models.Types.Receipt
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum LinePrintingType
    {
        [Description("Не печатать")]
        None,

        [Description("Печатать текстом")]
        Text,

        [Description("Печатать графикой")]
        Graphics,
    }
}
