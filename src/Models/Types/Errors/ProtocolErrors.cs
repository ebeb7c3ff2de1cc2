/*
 * Texts of the protocol result codes (the RC attribute of a reply): the fiscal storage's own error
 * codes and the register's code for a key update done only in part. XmlTools.CheckResultCode reads
 * this table; a code missing from it is shown as an unknown error.
 */
using System.Collections.Generic;

namespace BrataFen.Models.Types.Errors
{
    /// <summary>
    /// Коды ошибок протокола (атрибут RC)
    /// </summary>
    public static class ProtocolErrors
    {
        public static readonly Dictionary<int, string> ErrorDictionary = new Dictionary<int, string>
        {
            { 1, "Неизвестная команда, неверный формат посылки или неизвестные параметры" },
            { 2, "Другое состояние ФН" },
            { 3, "Отказ ФН" },
            { 4, "Отказ КС" },
            { 5, "Параметры команды не соответствуют сроку жизни ФН" },
            { 7, "Некорректная дата и/или время" },
            { 8, "Нет запрошенных данных" },
            { 9, "Некорректное значение параметров команды" },
            { 16, "Превышение размеров TLV данных" },
            { 17, "Нет транспортного соединения" },
            { 18, "Исчерпан ресурс КС" },
            { 20, "Исчерпан ресурс хранения" },
            { 21, "Исчерпан ресурс ожидания передачи сообщения" },
            { 22, "Продолжительность смены более 24 часов" },
            { 23, "Неверная разница во времени между двумя операциями" },
            { 32, "Сообщение от ОФД не может быть принято" },
            { 448, "Обновление ключей выполнено частично, требуется повторный запрос" },
        };
    }
}
