/*
 * Printer models, numbered 0 to 6 in declaration order, where 0 (Disabled) means no printer.
 * Description holds the model name.
 */
using System.ComponentModel;

namespace BrataFen.Models.Types.Printer
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ModelType
    {
        [Description("Отсутствует")]
        Disabled,

        [Description("Epson TM-T70")]
        Epson,

        [Description("Rongta RP328")]
        Rongta,

        [Description("SNBC")]
        Snbc,

        [Description("Custom VKP-80 II")]
        CustomVkp80,

        [Description("HS-K33")]
        HsK33,

        [Description("Rexod RX831")]
        RexodRx831,
    }
}
