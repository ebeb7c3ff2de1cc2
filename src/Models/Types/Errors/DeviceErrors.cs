/*
 * Texts of the register's hardware codes (the KKTRC attribute of a reply): printer and cash drawer
 * faults. XmlTools.CheckResultCode reads this table; a code missing from it is shown as an unknown
 * error.
 */
using System.Collections.Generic;

namespace BrataFen.Models.Types.Errors
{
    /// <summary>
    /// Коды ошибок оборудования (атрибут KKTRC)
    /// </summary>
    public static class DeviceErrors
    {
        public static readonly Dictionary<int, string> ErrorDictionary = new Dictionary<int, string>
        {
            { 1, "Принтер не подключен" },
            { 2, "Нет бумаги" },
            { 3, "Открыта крышка принтера" },
            { 4, "Ошибка отрезчика" },
            { 5, "Перегрев печатающей головки" },
            { 6, "Ошибка денежного ящика" },
        };
    }
}
