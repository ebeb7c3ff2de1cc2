/*
 * Drawer pin; each numeric value is the pin number itself, 2 or 5.
 */
using System.ComponentModel;

namespace BrataFen.Models.Types.Drawer
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum PinType
    {
        [Description("2")]
        Pin2 = 2,

        [Description("5")]
        Pin5 = 5,
    }
}
