/*
 * Rounding step for the receipt: none (0), to 10 kopecks (1), to 50 kopecks (2) or to one ruble
 * (3).
 */
using System.ComponentModel;

namespace BrataFen.Models.Types.Receipt
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum RoundingType
    {
        /// <summary>
        /// Округлять вручную
        /// </summary>
        [Description("Не округлять")]
        NoRounding,

        [Description("До 10 копеек")]
        To10Pennies,

        [Description("До 50 копеек")]
        To50Pennies,

        [Description("До рубля")]
        To1Ruble,
    }
}
