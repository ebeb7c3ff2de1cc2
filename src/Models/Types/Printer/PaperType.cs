/*
 * Paper roll width; each value equals the width in millimetres, 57 or 80.
 */
using System.ComponentModel;

namespace BrataFen.Models.Types.Printer
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum PaperType
    {
        [Description("57 мм")]
        Paper57 = 57,

        [Description("80 мм")]
        Paper80 = 80
    }
}
