/*
 * Printer font size: Default is 0 and Small is 1, with Russian display text in Description.
 */
using System.ComponentModel;

namespace BrataFen.Models.Types.Printer
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum FontType
    {
        [Description("стандартный")]
        Default,

        [Description("мелкий")]
        Small,
    }
}
