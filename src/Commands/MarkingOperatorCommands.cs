/*
 * Exchanges data between the register and the goods-marking monitoring operator through Device
 * extension methods. Each command comes in a blocking and an awaitable form, and the two send the
 * same XML. Every call writes one XML element, reads one reply and passes it to
 * XmlTools.CheckResultCode before using any of its content. Outgoing messages are pulled from the
 * storage in four steps that must run in order: cancel, start (which yields the length in bytes),
 * block reads at increasing offsets, then finish. Receipts and key-update answers travel the other
 * way as uppercase hex text with their byte count. Key renewal is split into separate calls for
 * status, endpoint, request and answer.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrataFen.Models;
using BrataFen.Models.Types;
using BrataFen.Extensions;

namespace BrataFen.Commands
{
    /// <summary>
    ///     Предоставляет команды, связанные с взаимодействием с Оператором ИС мониторинга (Торговый Оператор)
    /// </summary>
    // ReSharper disable once UnusedType.Global
    public static class MarkingOperatorCommands
    {
        /// <summary>
        /// A single static logger shared by every command in the class; it only records progress
        /// and warnings and does not affect what is sent to the device.
        /// </summary>
        private static readonly Logger Logger = new Logger(typeof(MarkingOperatorCommands));

        #region State
        /// <summary>
        ///     Асинхронно запрашивает состояние обмена с Оператором ИС мониторинга
        /// </summary>
        /// <returns>Состояние обмена с Оператором ИС мониторинга</returns>
        // ReSharper disable once UnusedMethodReturnValue.Global
        public static async Task<MarkingOperatorState> GetMarkingOperatorStateAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос состояния обмена с ОИСМ");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<GetMarkSt/>");

            // The reply is read right after the write, so each command is one request paired with
            // one reply; the result code is checked before the content is used, so an error reply
            // never reaches the serializer.
            var xml = await device.ReadXmlAsync();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // Прочитать ответ и преобразовать в объект
            var xmlSerializer = new XmlSerializer(typeof(MarkingOperatorState));
            // XmlSerializer maps the entire reply document onto MarkingOperatorState, so the
            // reply's root element and attributes must match that type's serialization mapping,
            // otherwise Deserialize throws InvalidOperationException; the reader is disposed once
            // the object is built.
            using (var xmlReader = xml.CreateReader())
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                return xmlSerializer.Deserialize(xmlReader) as MarkingOperatorState;
            }
        }

        /// <summary>
        ///     Синхронно запрашивает состояние обмена с Оператором ИС мониторинга
        /// </summary>
        /// <returns>Состояние обмена с Оператором ИС мониторинга</returns>
        public static MarkingOperatorState GetMarkingOperatorState(this Device device)
        {
            Logger.Debug("Выполняется запрос состояния обмена с ОИСМ");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<GetMarkSt/>");

            // Same exchange as the awaitable version, blocking on each write and read; change both
            // together so the command and parsing stay identical.
            var xml = device.ReadXml();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // Прочитать ответ и преобразовать в объект
            var xmlSerializer = new XmlSerializer(typeof(MarkingOperatorState));
            using (var xmlReader = xml.CreateReader())
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                return xmlSerializer.Deserialize(xmlReader) as MarkingOperatorState;
            }
        }
        #endregion

        #region Document
        /// <summary>
        ///     Асинхронно читает документ из ФН в виде массива байт для отправки в Оператор ИС мониторинга
        /// </summary>
        /// <returns>Массив байт документа, получаемого из ФН для последующей отправки в Оператор ИС мониторинга в зашифрованном виде</returns>
        public static async Task<byte[]> ReadMarkingOperatorMessageAsync(this Device device)
        {
            Logger.Debug("Выполняется полное чтение сообщения для отправки в ОИСМ");

            // A cancel is sent before start, and again on failure, so the read begins with no
            // session left open by an earlier call; it sits outside the try, so if this cancel
            // fails the exception propagates without a second cancel.
            await CancelMarkingOperatorMessageReadingAsync(device);

            // Start, every block read and finish are inside the try: any failure sends one cancel
            // and the bare throw then rethrows the original exception with its stack trace, though
            // an exception raised by that cancel replaces it.
            try
            {
                // Инициализация чтения блоков сообщения
                var messageLength = await StartMarkingOperatorMessageReadingAsync(device);

                // The list grows by each block, so its Count is both the loop's progress test and
                // the OFFSET of the next request; a reported length of zero skips the loop, goes
                // straight to finish and returns an empty array.
                var document = new List<byte>();
                // Чтение блоков сообщения по 200 байт пока количество байт в сообщении не будет прочитано полностью
                while (document.Count != messageLength)
                {
                    // Расчет размера блока - по 200 байт, если осталось дочитать меньше - то только остаток
                    var blockLength = messageLength - document.Count;
                    // Requests are capped at 200 bytes: for a reported length of 450 the requests
                    // are LENGTH 200 at OFFSET 0, 200 at OFFSET 200 and 50 at OFFSET 400, after
                    // which Count equals 450 and the loop ends.
                    if (blockLength > 200)
                        blockLength = 200;

                    // Добавление нового блока к уже прочитанному с учетом смещения
                    document.AddRange(await ReadMarkingOperatorMessageBlockAsync(device, blockLength, document.Count));
                }

                // Finish is sent only after the byte count matches the reported length; ToArray
                // copies the collected bytes into the returned array.
                await FinishMarkingOperatorMessageReadingAsync(device);
                Logger.Debug("Полное чтение сообщения завершено");

                return document.ToArray();
            }
            catch
            {
                // В случае исключения выполняется отмена чтения сообщения
                await CancelMarkingOperatorMessageReadingAsync(device);
                // И выбрасывается исходное исключение
                throw;
            }
        }

        /// <summary>
        ///     Синхронно читает документ из ФН в виде массива байт для отправки в Оператор ИС мониторинга
        /// </summary>
        /// <returns>Массив байт документа, получаемого из ФН для последующей отправки в Оператор ИС мониторинга в зашифрованном виде</returns>
        public static byte[] ReadMarkingOperatorMessage(this Device device)
        {
            Logger.Debug("Выполняется полное чтение сообщения для отправки в ОИСМ");

            // Blocking twin of the awaitable read, with the same cancel, start, block loop and
            // finish order and the same cancel-and-rethrow on failure.
            CancelMarkingOperatorMessageReading(device);

            try
            {
                // Инициализация чтения блоков сообщения
                var messageLength = StartMarkingOperatorMessageReading(device);

                List<byte> document = new List<byte>();
                // Чтение блоков сообщения по 200 байт пока количество байт в сообщении не будет прочитано полностью
                while (document.Count != messageLength)
                {
                    // Расчет размера блока - по 200 байт, если осталось дочитать меньше - то только остаток
                    var blockLength = messageLength - document.Count;
                    if (blockLength > 200)
                        blockLength = 200;

                    // Добавление нового блока к уже прочитанному с учетом смещения
                    document.AddRange(ReadMarkingOperatorMessageBlock(device, blockLength, document.Count));
                }

                FinishMarkingOperatorMessageReading(device);
                Logger.Debug("Полное чтение сообщения завершено");

                return document.ToArray();
            }
            catch
            {
                // В случае исключения выполняется отмена чтения сообщения
                CancelMarkingOperatorMessageReading(device);
                // И выбрасывается исходное исключение
                throw;
            }
        }
        #endregion

        #region Confirmation
        /// <summary>
        ///     Асинхронно отправляет квитанцию (от Оператор ИС мониторинга) в ФН
        /// </summary>
        /// <param name="confirmation">Массив байт квитанции, получаемой в зашифрованном виде от Оператора ИС мониторинга</param>
        public static async Task SendMarkingOperatorConfirmationAsync(this Device device, byte[] confirmation)
        {
            // Защита от случая, когда в confirmation передается пустой массив
            if (confirmation.Length == 0)
                throw new Exception("Квитанция от ОИСМ не была получена (нулевая длина)");

            Logger.Debug("Выполняется отправка квитанции от ОИСМ в ККТ");

            // Преобразуем массив байт в строку из hex-кодов каждого байта по порядку
            var confirmationHex = string.Join("", confirmation.Select(x => x.ToString("X2")));
            // X2 gives two uppercase hex digits per byte in order, so {0x0A, 0xFF} becomes "0AFF";
            // the LENGTH attribute sent below carries the byte count (2 here), not the character
            // count (4).
            Logger.Debug("Данные квитанции: " + confirmationHex);

            // Bytes 24 and 25 are read as a little-endian 16-bit value, and that value plus 30
            // must equal the array length: byte 24 = 0x10 and byte 25 = 0x01 give 16 + 256 = 272,
            // so the array must be 302 bytes long. The argument must be non-null, since its Length
            // is read first, and must hold at least 26 bytes, as a shorter array raises
            // IndexOutOfRangeException here.
            if (confirmation[24] + (confirmation[25] << 8) + 30 != confirmation.Length)
                throw new Exception("Несовпадение длины квитанции от ОИСМ");

            // Составление и формирование на ККТ пакета данных
            await device.WriteMessageAsync($"<WrNotice LENGTH={confirmation.Length}>{confirmationHex}</WrNotice>");
            // Проверка результата
            XmlTools.CheckResultCode(await device.ReadXmlAsync());

            Logger.Debug("Квитанция ОИСМ успешна получена");
        }

        /// <summary>
        ///     Синхронно отправляет квитанцию (от Оператор ИС мониторинга) в ФН
        /// </summary>
        /// <param name="confirmation">Массив байт квитанции, получаемой в зашифрованном виде от Оператора ИС мониторинга</param>
        public static void SendMarkingOperatorConfirmation(this Device device, byte[] confirmation)
        {
            // Защита от случая, когда в confirmation передается пустой массив
            if (confirmation.Length == 0)
                throw new Exception("Квитанция от ОИСМ не была получена (нулевая длина)");

            Logger.Debug("Выполняется отправка квитанции от ОИСМ в ККТ");

            // Преобразуем массив байт в строку из hex-кодов каждого байта по порядку
            var confirmationHex = string.Join("", confirmation.Select(x => x.ToString("X2")));
            Logger.Debug("Данные квитанции: " + confirmationHex);

            // Same length rule as the awaitable version: the little-endian value in bytes 24 and
            // 25 plus 30 must equal the array length before anything is written.
            if (confirmation[24] + (confirmation[25] << 8) + 30 != confirmation.Length)
                throw new Exception("Несовпадение длины квитанции от ОИСМ");

            // Составление и формирование на ККТ пакета данных
            device.WriteMessage($"<WrNotice LENGTH={confirmation.Length}>{confirmationHex}</WrNotice>");
            // Проверка результата
            XmlTools.CheckResultCode(device.ReadXml());

            Logger.Debug("Квитанция ОИСМ успешна получена");
        }
        #endregion

        #region Keys
        /// <summary>
        ///     Асинхронно запрашивает статус обновления КПКМ
        /// </summary>
        /// <returns>Статус обновления КПКМ</returns>
        // ReSharper disable once UnusedMethodReturnValue.Global
        public static async Task<MarkingKeysRenewalStatus> GetMarkingKeysRenewalStatusAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос статуса КПКМ");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<GetInfoKeys Mod=\"0\"/>");
            // Mode 0 of GetInfoKeys is answered with a NeedUpdate attribute on the root, while
            // mode 1 in the endpoint request below is answered with root text.
            var xml = await device.ReadXmlAsync();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // ReSharper disable once StringLiteralTypo
            var value = XmlTools.GetRootAttribute(xml, "NeedUpdate", true);
            // Only a missing attribute is rejected here; an empty or unrecognised value still
            // reaches the parse below.
            if (value == null)
                throw new Exception("Не удалось получить статус КПКМ");

            // The Boolean result of TryParse is ignored. A value that is neither a member name nor
            // a number leaves result at the enum's default, and that default is returned as the
            // status. Numeric text is accepted even when no member has that value.
            Enum.TryParse(value, out MarkingKeysRenewalStatus result);
            return result;
        }

        /// <summary>
        ///     Синхронно запрашивает статус обновления КПКМ
        /// </summary>
        /// <returns>Статус обновления КПКМ</returns>
        public static MarkingKeysRenewalStatus GetMarkingKeysRenewalStatus(this Device device)
        {
            Logger.Debug("Выполняется запрос статуса КПКМ");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<GetInfoKeys Mod=\"0\"/>");
            var xml = device.ReadXml();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // ReSharper disable once StringLiteralTypo
            var value = XmlTools.GetRootAttribute(xml, "NeedUpdate", true);
            if (value == null)
                throw new Exception("Не удалось получить статус КПКМ");

            // Parsed the same way as the awaitable version, so an unreadable value also yields the
            // enum's default.
            Enum.TryParse(value, out MarkingKeysRenewalStatus result);
            return result;
        }

        /// <summary>
        ///     Асинхронно запрашивает конечную точку для обновления КПКМ
        /// </summary>
        /// <returns>Конечная точка для обновления КПКМ</returns>
        public static async Task<SimpleEndPoint> GetMarkingKeysRenewalEndPointAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос конечной точки для обновления КПКМ");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<GetInfoKeys Mod=\"1\"/>");
            var xml = await device.ReadXmlAsync();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // The endpoint arrives as the text of the root element; Root is null-checked, and
            // null, empty or whitespace-only text all lead to the exception below.
            var value = xml.Root?.Value;
            if (string.IsNullOrWhiteSpace(value))
                throw new Exception("Не удалось получить конечную точку для обновления КПКМ");

            return new SimpleEndPoint(new Uri(value.Contains("://") ? value : $"tcp://{value}"));
        }

        /// <summary>
        ///     Синхронно запрашивает конечную точку для обновления КПКМ
        /// </summary>
        /// <returns>Конечная точка для обновления КПКМ</returns>
        public static SimpleEndPoint GetMarkingKeysRenewalEndPoint(this Device device)
        {
            Logger.Debug("Выполняется запрос конечной точки для обновления КПКМ");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<GetInfoKeys Mod=\"1\"/>");
            var xml = device.ReadXml();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            var value = xml.Root?.Value;
            if (string.IsNullOrWhiteSpace(value))
                throw new Exception("Не удалось получить конечную точку для обновления КПКМ");

            return new SimpleEndPoint(new Uri(value.Contains("://") ? value : $"tcp://{value}"));
        }

        /// <summary>
        ///     Синхронно запрашивает запрос для обновления КПКМ, для последующей передачи на конечную точку
        /// </summary>
        /// <returns>Запрос для обновления КПКМ на конечную точку</returns>
        public static byte[] GetMarkingKeysRenewalRequest(this Device device)
        {
            // Unlike the other key commands in this class, this one exists only in blocking form;
            // the reply's root text is hex.
            Logger.Debug("Выполняется получение запроса для обновления КПКМ");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<GetReqOKP/>");
            var xml = device.ReadXml();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // Запрос для обновления КПКМ может быть пустым
            var value = xml.Root?.Value;
            // Only a reply without a root element fails here; empty root text passes this check
            // and is converted as it stands.
            if (value == null)
                throw new Exception("Не удалось получить запрос для обновления КПКМ");

            return value.GetBytesFromHex();
        }

        /// <summary>
        ///     Асинхронно отправляет ответ с конечной точки для обновления с КПКМ
        /// </summary>
        /// <returns>Статус окончательного обновления КПКМ (true - выполнено полностью, false - выполнено частично): при false - требуется повторить получение запроса для обновления КПКМ</returns>
        public static async Task<bool> SendMarkingKeysRenewalConfirmationAsync(this Device device, byte[] confirmation)
        {
            // Защита от случая, когда в confirmation передается пустой массив
            if (confirmation.Length == 0)
                throw new Exception("Данные обновления КПКМ от сервера не были получены (нулевая длина)");

            Logger.Debug("Выполняется отправка данных для обновления КПКМ в ККТ");

            // Преобразуем массив байт в строку из hex-кодов каждого байта по порядку
            var confirmationHex = string.Join("", confirmation.Select(x => x.ToString("X2")));
            Logger.Debug("Данные обновления: " + confirmationHex);

            // Sent with the same uppercase hex encoding and byte-count LENGTH as the receipts, but
            // without the bytes 24 and 25 length check, so any non-empty array is forwarded.
            await device.WriteMessageAsync($"<WrAnsOKP LENGTH={confirmation.Length}>{confirmationHex}</WrAnsOKP>");
            // The reply is not handed straight to CheckResultCode: result code 448 is tested first
            // so that it comes back as false, and every other code then goes through the general
            // check before true is returned.
            var xml = await device.ReadXmlAsync();

            // Обновление не выполнено полностью, связь с последним сервером не установлена - требуется повторная попытка получения запроса на сервере
            if (XmlTools.GetResultCode(xml) == 448)
            {
                Logger.Warning("Обновление КПКМ выполнено частично, требуется повторная попытка");
                return false;
            }

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            Logger.Info("Обновление КПКМ выполнено полностью");
            return true;
        }

        /// <summary>
        ///     Синхронно отправляет ответ с конечной точки для обновления с КПКМ
        /// </summary>
        /// <returns>Статус окончательного обновления КПКМ (true - выполнено полностью, false - выполнено частично): при false - требуется повторить получение запроса для обновления КПКМ</returns>
        public static bool SendMarkingKeysRenewalConfirmation(this Device device, byte[] confirmation)
        {
            // Защита от случая, когда в confirmation передается пустой массив
            if (confirmation.Length == 0)
                throw new Exception("Данные обновления КПКМ от сервера не были получены (нулевая длина)");

            Logger.Debug("Выполняется отправка данных для обновления КПКМ в ККТ");

            // Преобразуем массив байт в строку из hex-кодов каждого байта по порядку
            var confirmationHex = string.Join("", confirmation.Select(x => x.ToString("X2")));
            Logger.Debug("Данные обновления: " + confirmationHex);

            // Blocking twin with the same order, so result code 448 is tested before
            // CheckResultCode sees the reply.
            device.WriteMessage($"<WrAnsOKP LENGTH={confirmation.Length}>{confirmationHex}</WrAnsOKP>");
            var xml = device.ReadXml();

            // Обновление не выполнено полностью, связь с последним сервером не установлена - требуется повторная попытка получения запроса на сервере
            if (XmlTools.GetResultCode(xml) == 448)
            {
                Logger.Warning("Обновление КПКМ выполнено частично, требуется повторная попытка");
                return false;
            }

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            Logger.Info("Обновление КПКМ выполнено полностью");
            return true;
        }
        #endregion

        #region Private
        /// <summary>
        /// Requests LENGTH bytes starting at OFFSET of the message opened by the start command. The
        /// callers keep LENGTH at most 200 and OFFSET equal to the bytes already received. The
        /// reply's root text is hex, converted by GetBytesFromHex.
        /// </summary>
        private static async Task<byte[]> ReadMarkingOperatorMessageBlockAsync(this Device device, int length, int offset)
        {
            Logger.Debug("Выполняется чтение блока сообщения для отправки в ОИСМ");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync($"<RdBNotice  LENGTH={length} OFFSET={offset}/>");
            var xml = await device.ReadXmlAsync();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // Only a missing root element is rejected; empty text passes and is converted as it
            // stands.
            var value = xml.Root?.Value;
            if (value == null)
                throw new Exception("Не удалось получить блок сообщения для отправки в ОИСМ");

            return value.GetBytesFromHex();
        }

        /// <summary>
        /// Blocking twin of the block read, sending the same RdBNotice request.
        /// </summary>
        private static byte[] ReadMarkingOperatorMessageBlock(this Device device, int length, int offset)
        {
            Logger.Debug("Выполняется чтение блока сообщения для отправки в ОИСМ");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage($"<RdBNotice  LENGTH={length} OFFSET={offset}/>");
            var xml = device.ReadXml();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            var value = xml.Root?.Value;
            if (value == null)
                throw new Exception("Не удалось получить блок сообщения для отправки в ОИСМ");

            return value.GetBytesFromHex();
        }

        /// <summary>
        /// Opens a read and returns the message size in bytes from the reply's LENGTH attribute;
        /// the caller must follow with block reads and then finish, or cancel.
        /// </summary>
        private static async Task<int> StartMarkingOperatorMessageReadingAsync(this Device device)
        {
            Logger.Debug("Выполняется начало чтения сообщения для отправки в ОИСМ");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<SRdNotice/>");
            var xml = await device.ReadXmlAsync();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // A missing attribute becomes the exception below; int.Parse then throws
            // FormatException for non-numeric text and OverflowException for values beyond the
            // Int32 range.
            var value = XmlTools.GetRootAttribute(xml, "LENGTH", true);
            if (value == null)
                throw new Exception("Не удалось получить длину сообщения для отправки в ОИСМ");

            return int.Parse(value);
        }

        /// <summary>
        /// Blocking twin of the start command, parsing LENGTH the same way.
        /// </summary>
        private static int StartMarkingOperatorMessageReading(this Device device)
        {
            Logger.Debug("Выполняется начало чтения сообщения для отправки в ОИСМ");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<SRdNotice/>");
            var xml = device.ReadXml();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            var value = XmlTools.GetRootAttribute(xml, "LENGTH", true);
            if (value == null)
                throw new Exception("Не удалось получить длину сообщения для отправки в ОИСМ");

            return int.Parse(value);
        }

        /// <summary>
        /// Sent both before a read starts and after a failed one; its reply goes through
        /// CheckResultCode, so a cancel the device rejects raises an exception of its own.
        /// </summary>
        private static async Task CancelMarkingOperatorMessageReadingAsync(this Device device)
        {
            Logger.Debug("Выполняется отмена чтения сообщения для отправки в ОИСМ");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<CRdNotice/>");
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }

        private static void CancelMarkingOperatorMessageReading(this Device device)
        {
            Logger.Debug("Выполняется отмена чтения сообщения для отправки в ОИСМ");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<CRdNotice/>");
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(device.ReadXml());
        }

        /// <summary>
        /// Closes a read once every block has arrived; it is called only after the loop's count
        /// reached the reported length.
        /// </summary>
        private static async Task FinishMarkingOperatorMessageReadingAsync(this Device device)
        {
            Logger.Debug("Выполняется завершение чтения сообщения для отправки в ОИСМ");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<ERdNotice/>");
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }

        private static void FinishMarkingOperatorMessageReading(this Device device)
        {
            Logger.Debug("Выполняется завершение чтения сообщения для отправки в ОИСМ");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<ERdNotice/>");
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(device.ReadXml());
        }
        #endregion
    }
}
