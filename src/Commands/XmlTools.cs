/*
 * Helpers that read attributes of a reply's root element and turn the register's error codes into
 * exceptions. CheckResultCode is what every command calls. It gets the protocol code through
 * GetResultCode and the device code from the optional KKTRC attribute, and it lets the call go on
 * only when both are zero.
 */
using System;
using System.Xml.Linq;

using BrataFen.Models.Types.Errors;

namespace BrataFen.Commands
{
    /// <summary>
    /// Утилиты для работы с XML
    /// </summary>
    public static class XmlTools
    {
        private static readonly Logger Logger = new Logger(typeof(XmlTools));

        /// <summary>
        /// Returns the named attribute of the root element. With strict set to false, a missing
        /// attribute gives null, but a document with no root always throws, whatever strict is.
        /// </summary>
        public static string GetRootAttribute(this XDocument xml, string name, bool strict = true)
        {
            var root = xml.Root;

            if (root == null)
                throw new Exception("Не удалось получить корневой элемент XML");

            var attribute = root.Attribute(name);

            if (attribute == null)
            {
                if (!strict)
                    return null;

                throw new Exception($"Не удалось получить корневой атрибут: {name}");
            }

            return attribute.Value;
        }

        /// <summary>
        /// Проверка кода результата
        /// </summary>
        /// <param name="xml">Ответ ККТ</param>
        public static void CheckResultCode(this XDocument xml)
        {
            var errors = GetResultCode(xml);
            // When KKTRC is absent it counts as 0. A value that is not a number, or is outside the
            // Int16 range, makes Convert throw instead of producing a coded error.
            var errorsDevice = Convert.ToInt16(GetRootAttribute(xml, "KKTRC", false) ?? "0");

            if (errors == 0 && errorsDevice == 0)
            {
                Logger.Debug("Операция успешно выполнена");
                return;
            }

            // The protocol code takes precedence: with RC 3 and KKTRC 5, only the protocol error
            // is reported. A code missing from the dictionary leaves the text null, which is shown
            // as an unknown error.
            if (errors != 0)
            {
                string protocolError;
                ProtocolErrors.ErrorDictionary.TryGetValue(errors, out protocolError);

                throw new Exception(string.Format("ККТ ответила ненулевым кодом ошибки протокола: {0} ({1})",
                    errors, protocolError ?? "неизвестная ошибка"));
            }

            string deviceError;
            // This is reached only with RC 0 and a nonzero KKTRC. For example, KKTRC 5 gives a
            // hardware error message with code 5 and its dictionary text.
            DeviceErrors.ErrorDictionary.TryGetValue(errorsDevice, out deviceError);

            throw new Exception(string.Format("ККТ ответила ненулевым кодом ошибки оборудования: {0} ({1})",
                errorsDevice, deviceError ?? "неизвестная ошибка"));
        }

        /// <summary>
        /// Получить код результата операции
        /// </summary>
        /// <param name="xml">Ответ ККТ</param>
        /// <returns>Результат</returns>
        public static int GetResultCode(this XDocument xml)
        {
            // потенциально не всегда есть RC, например при ошибках, дополнительные данные в атрибутах
            var error = xml.GetRootAttribute("error", false);
            // The attribute's text becomes the exception message unchanged, and RC is then never
            // read.
            if (error != null)
            {
                throw new Exception(error);
            }

            // RC is required here, since a strict lookup throws when it is missing. It is parsed
            // as Int16 and then widened to int.
            return Convert.ToInt16(xml.GetRootAttribute("RC", true));
        }
    }
}
