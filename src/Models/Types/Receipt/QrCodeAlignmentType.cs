/*
 * Horizontal position of the QR code on the receipt: left 0, center 1, right 2.
 */
using System.ComponentModel;

namespace BrataFen.Models.Types.Receipt
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum QrCodeAlignmentType
    {
        [Description("Слева")]
        Left,

        [Description("По центру")]
        Center,

        [Description("Справа")]
        Right
    }
}
