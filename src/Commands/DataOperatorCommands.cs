/*
 * Moves fiscal-data-operator traffic between the register and the caller through Device extension
 * methods. Each command comes in a blocking and an awaitable form that send the same XML. Every
 * command writes one element, reads one reply and checks its result code before using it. Outgoing
 * documents are taken from the storage in a fixed order: cancel, start (returning the length in
 * bytes), block reads of at most 200 bytes at growing offsets, then finish. Receipts go the other
 * way as uppercase hex with their byte count, after a length check on bytes 24 and 25.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrataFen.Models;
using BrataFen.Extensions;

namespace BrataFen.Commands
{
    /// <summary>
    ///     Предоставляет команды, связанные с взаимодействием с Оператором фискальных данных
    /// </summary>
    // ReSharper disable once UnusedType.Global
    public static class DataOperatorCommands
    {
        /// <summary>
        /// Static logger shared by every command in this class; it only writes messages and plays
        /// no part in the exchange.
        /// </summary>
        private static readonly Logger Logger = new Logger(typeof(DataOperatorCommands));

        #region Confirmation
        /// <summary>
        ///     Синхронно отправляет квитанцию (от Оператор фискальных данных) в ФН
        /// </summary>
        /// <param name="confirmation">Массив байт квитанции, получаемой в зашифрованном виде от Оператора фискальных данных</param>
        public static void SendDataOperatorConfirmation(this Device device, byte[] confirmation)
        {
            // Защита от случая, когда в confirmation передается пустой массив
            if (confirmation.Length == 0)
                throw new Exception("Квитанция от ОФД не была получена (нулевая длина)");

            Logger.Debug("Выполняется отправка квитанции от ОФД в ККТ");

            // Преобразуем массив байт в строку из hex-кодов каждого байта по порядку
            var confirmationHex = string.Join("", confirmation.Select(x => x.ToString("X2")));
            // Each byte becomes two uppercase hex digits, so a 74-byte receipt is sent as 148
            // characters with LENGTH=74.
            Logger.Debug("Данные квитанции: " + confirmationHex);

            // The receipt is accepted only if the little-endian value of bytes 24 and 25 plus 30
            // equals its length: bytes 0x2C and 0x00 give 44 + 30 = 74, so a 74-byte array passes
            // and a 75-byte one throws. Arrays under 26 bytes raise IndexOutOfRangeException here,
            // and a null array fails earlier on the Length read.
            if (confirmation[24] + (confirmation[25] << 8) + 30 != confirmation.Length)
                throw new Exception("Несовпадение длины квитанции от ОФД");

            // Составление и формирование на ККТ пакета данных
            device.WriteMessage($"<WrRectOFD LENGTH={confirmation.Length}>{confirmationHex}</WrRectOFD>");
            // Проверка результата
            XmlTools.CheckResultCode(device.ReadXml());

            Logger.Debug("Квитанция ОФД успешна получена");
        }

        /// <summary>
        ///     Асинхронно отправляет квитанцию (от Оператор фискальных данных) в ФН
        /// </summary>
        /// <param name="confirmation">Массив байт квитанции, получаемой в зашифрованном виде от Оператора фискальных данных</param>
        public static async Task SendDataOperatorConfirmationAsync(this Device device, byte[] confirmation)
        {
            // Защита от случая, когда в confirmation передается пустой массив
            if (confirmation.Length == 0)
                throw new Exception("Квитанция от ОФД не была получена (нулевая длина)");

            Logger.Debug("Выполняется отправка квитанции от ОФД в ККТ");

            // Преобразуем массив байт в строку из hex-кодов каждого байта по порядку
            var confirmationHex = string.Join("", confirmation.Select(x => x.ToString("X2")));
            Logger.Debug("Данные квитанции: " + confirmationHex);

            // Same length rule as the blocking version, checked before anything is written to the
            // device.
            if (confirmation[24] + (confirmation[25] << 8) + 30 != confirmation.Length)
                throw new Exception("Несовпадение длины квитанции от ОФД");

            // Составление и формирование на ККТ пакета данных
            await device.WriteMessageAsync($"<WrRectOFD LENGTH={confirmation.Length}>{confirmationHex}</WrRectOFD>");
            // Проверка результата
            XmlTools.CheckResultCode(await device.ReadXmlAsync());

            Logger.Debug("Квитанция ОФД успешна получена");
        }
        #endregion

        #region Document
        /// <summary>
        ///     Синхронно читает документ из ФН в виде массива байт для отправки в Оператор фискальных данных
        /// </summary>
        /// <returns>Массив байт документа, получаемого из ФН для последующей отправки в Оператор фискальных данных в зашифрованном виде</returns>
        public static byte[] ReadDataOperatorMessage(this Device device)
        {
            Logger.Debug("Выполняется полное чтение сообщения для отправки в ОФД");

            // The cancel before start ensures no read session from an earlier call is still open;
            // because it sits outside the try, a failure here is thrown without a second cancel.
            CancelDataOperatorMessageReading(device);

            // A failure in start, in any block or in finish leads to one cancel and a rethrow of
            // the original exception; if that cancel throws, its exception is what the caller
            // receives.
            try
            {
                // Инициализация чтения блоков сообщения
                var messageLength = StartDataOperatorMessageReading(device);

                // The list's Count doubles as the next OFFSET and as the loop's stop test against
                // the reported length.
                var document = new List<byte>();
                // Чтение блоков сообщения по 200 байт пока количество байт в сообщении не будет прочитано полностью
                while (document.Count != messageLength)
                {
                    // Расчет размера блока - по 200 байт, если осталось дочитать меньше - то только остаток
                    var blockLength = messageLength - document.Count;
                    // Each request is capped at 200 bytes: a 200-byte message takes one block,
                    // while a 201-byte message takes 200 bytes at OFFSET 0 and 1 byte at OFFSET
                    // 200.
                    if (blockLength > 200)
                        blockLength = 200;

                    // Добавление нового блока к уже прочитанному с учетом смещения
                    document.AddRange(ReadDataOperatorMessageBlock(device, blockLength, document.Count));
                }

                // Finish is reached only when the collected count equals the reported length.
                FinishDataOperatorMessageReading(device);
                Logger.Debug("Полное чтение сообщения завершено");

                return document.ToArray();
            }
            catch
            {
                // В случае исключения выполняется отмена чтения сообщения
                CancelDataOperatorMessageReading(device);
                // И выбрасывается исходное исключение
                throw;
            }
        }

        /// <summary>
        ///     Асинхронно читает документ из ФН в виде массива байт для отправки в Оператор фискальных данных
        /// </summary>
        /// <returns>Массив байт документа, получаемого из ФН для последующей отправки в Оператор фискальных данных в зашифрованном виде</returns>
        public static async Task<byte[]> ReadDataOperatorMessageAsync(this Device device)
        {
            Logger.Debug("Выполняется полное чтение сообщения для отправки в ОФД");

            // Awaitable twin of the read, with the same order of cancel, start, blocks and finish
            // and the same cancel-and-rethrow on failure.
            await CancelDataOperatorMessageReadingAsync(device);

            try
            {
                // Инициализация чтения блоков сообщения
                var messageLength = await StartDataOperatorMessageReadingAsync(device);

                var document = new List<byte>();
                // Чтение блоков сообщения по 200 байт пока количество байт в сообщении не будет прочитано полностью
                while (document.Count != messageLength)
                {
                    // Расчет размера блока - по 200 байт, если осталось дочитать меньше - то только остаток
                    var blockLength = messageLength - document.Count;
                    if (blockLength > 200)
                        blockLength = 200;

                    // Добавление нового блока к уже прочитанному с учетом смещения
                    document.AddRange(await ReadDataOperatorMessageBlockAsync(device, blockLength, document.Count));
                }

                await FinishDataOperatorMessageReadingAsync(device);
                Logger.Debug("Полное чтение сообщения завершено");

                return document.ToArray();
            }
            catch
            {
                // В случае исключения выполняется отмена чтения сообщения
                await CancelDataOperatorMessageReadingAsync(device);
                // И выбрасывается исходное исключение
                throw;
            }
        }
        #endregion

        #region State
        /// <summary>
        ///     Синхронно запрашивает состояние обмена с Оператором фискальных данных
        /// </summary>
        /// <returns>Состояние обмена с Оператором фискальных данных</returns>
        public static DataOperatorExchangeState GetDataOperatorExchangeState(this Device device)
        {
            Logger.Debug("Выполняется запрос состояния обмена с ОФД");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<GetOFDSt/>");

            var xml = device.ReadXml();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // Прочитать ответ и преобразовать в объект
            var xmlSerializer = new XmlSerializer(typeof(DataOperatorExchangeState));
            // XmlSerializer maps the whole reply document onto DataOperatorExchangeState, so its
            // root element must match that type's serialization mapping, otherwise
            // InvalidOperationException is thrown; the reader is disposed after use.
            using (var xmlReader = xml.CreateReader())
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                return xmlSerializer.Deserialize(xmlReader) as DataOperatorExchangeState;
            }
        }

        /// <summary>
        ///     Асинхронно запрашивает состояние обмена с Оператором фискальных данных
        /// </summary>
        /// <returns>Состояние обмена с Оператором фискальных данных</returns>
        public static async Task<DataOperatorExchangeState> GetDataOperatorExchangeStateAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос состояния обмена с ОФД");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<GetOFDSt/>");

            var xml = await device.ReadXmlAsync();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // Прочитать ответ и преобразовать в объект
            var xmlSerializer = new XmlSerializer(typeof(DataOperatorExchangeState));
            // Same deserialization as the blocking version, so both need the same reply shape.
            using (var xmlReader = xml.CreateReader())
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                return xmlSerializer.Deserialize(xmlReader) as DataOperatorExchangeState;
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Ends a read after all blocks have arrived; it is called only from the read methods, once
        /// Count equals the reported length.
        /// </summary>
        private static void FinishDataOperatorMessageReading(this Device device)
        {
            Logger.Debug("Выполняется завершение чтения сообщения для отправки в ОФД");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<ERdMsgOFD/>");
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(device.ReadXml());
        }

        /// <summary>
        /// Awaitable twin of the finish command.
        /// </summary>
        private static async Task FinishDataOperatorMessageReadingAsync(this Device device)
        {
            Logger.Debug("Выполняется завершение чтения сообщения для отправки в ОФД");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<ERdMsgOFD/>");
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }

        /// <summary>
        /// Requests LENGTH bytes from OFFSET within the message opened by SRdMsgOFD; the text of
        /// the reply's root is hex and becomes the returned bytes.
        /// </summary>
        private static byte[] ReadDataOperatorMessageBlock(this Device device, int length, int offset)
        {
            Logger.Debug("Выполняется чтение блока сообщения для отправки в ОФД");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage($"<RdBMsgOFD LENGTH={length} OFFSET={offset}/>");
            var xml = device.ReadXml();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // Only a reply with no root element is rejected; empty text is converted as it stands.
            var value = xml.Root?.Value;
            if (value == null)
                throw new Exception("Не удалось получить блок сообщения для отправки в ОФД");

            return value.GetBytesFromHex();
        }

        /// <summary>
        /// Awaitable twin of the block read, with the same request and the same root-text
        /// conversion.
        /// </summary>
        private static async Task<byte[]> ReadDataOperatorMessageBlockAsync(this Device device, int length, int offset)
        {
            Logger.Debug("Выполняется чтение блока сообщения для отправки в ОФД");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync($"<RdBMsgOFD LENGTH={length} OFFSET={offset}/>");
            var xml = await device.ReadXmlAsync();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            var value = xml.Root?.Value;
            if (value == null)
                throw new Exception("Не удалось получить блок сообщения для отправки в ОФД");

            return value.GetBytesFromHex();
        }

        /// <summary>
        /// Sent before each read and after a failed one; a rejected cancel surfaces as an exception
        /// from CheckResultCode.
        /// </summary>
        private static void CancelDataOperatorMessageReading(this Device device)
        {
            Logger.Debug("Выполняется отмена чтения сообщения для отправки в ОФД");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<CRdMsgOFD/>");
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(device.ReadXml());
        }

        private static async Task CancelDataOperatorMessageReadingAsync(this Device device)
        {
            Logger.Debug("Выполняется отмена чтения сообщения для отправки в ОФД");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<CRdMsgOFD/>");
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }

        /// <summary>
        /// Opens the read and returns the message size from the reply's LENGTH attribute; this
        /// value bounds the block loop.
        /// </summary>
        private static int StartDataOperatorMessageReading(this Device device)
        {
            Logger.Debug("Выполняется начало чтения сообщения для отправки в ОФД");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<SRdMsgOFD/>");
            var xml = device.ReadXml();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // A missing LENGTH raises the exception below; text that is not a whole number within
            // Int32 range makes int.Parse throw FormatException or OverflowException.
            var value = XmlTools.GetRootAttribute(xml, "LENGTH", true);
            if (value == null)
                throw new Exception("Не удалось получить длину сообщения для отправки в ОФД");

            return int.Parse(value);
        }

        /// <summary>
        /// Awaitable twin of the start command, parsing LENGTH the same way.
        /// </summary>
        private static async Task<int> StartDataOperatorMessageReadingAsync(this Device device)
        {
            Logger.Debug("Выполняется начало чтения сообщения для отправки в ОФД");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<SRdMsgOFD/>");
            var xml = await device.ReadXmlAsync();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            var value = XmlTools.GetRootAttribute(xml, "LENGTH", true);
            if (value == null)
                throw new Exception("Не удалось получить длину сообщения для отправки в ОФД");

            return int.Parse(value);
        }
        #endregion
    }
}
