/*
 * Fiscal document format versions. Values 1 to 4 follow the versions in ascending order, and 0,
 * also the default of an unset field, means no data.
 */
using System.ComponentModel;

namespace BrataFen.Models.Types
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum FiscalDocumentFormatType
    {
        [Description("нет данных")]
        Unknown = 0, // прошивка не поддерживает, запрашивать не нужно

        [Description("1.0")]
        V1Point0 = 1,

        [Description("1.05")]
        V1Point05 = 2,

        [Description("1.1")]
        V1Point1 = 3,

        [Description("1.2")]
        V1Point2 = 4,
    }
}
