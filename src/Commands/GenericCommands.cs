/*
 * Extension methods on Device that send single XML commands to the cash register and interpret its
 * replies. Each command comes in a blocking form and an awaitable form that behave alike. Every
 * command writes one message, then reads exactly one reply and passes it to CheckResultCode before
 * any field is read, so request and reply stay paired on the connection. Firmware transfer
 * differs: UploadFile sends one WriteFWBlock header and then streams raw chunks, each acknowledged
 * by a single byte, while DownloadFirmware repeats ReadFWBlock requests and decodes hex text from
 * each reply. The methods share only the static Logger and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using BrataFen.Extensions;
using BrataFen.Models;

namespace BrataFen.Commands
{
    public static class GenericCommands
    {
        /// <summary>
        /// One logger tagged with this class and used by every command below; it is the only shared
        /// state in the class.
        /// </summary>
        private static readonly Logger Logger = new Logger(typeof(GenericCommands));

        /// <summary>
        /// Выполняет запуск обновления прошивки ККТ
        /// </summary>
        public static void UpdateFirmware(this Device device)
        {
            Logger.Warning("Выполняется запуск обновления ККТ");

            // The reply carries no data, but it is still read and checked here so that it is
            // consumed before the next command and is not taken as that command's reply.
            device.WriteMessage("<UpdateFW/>");
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Выполняет запуск обновления прошивки ККТ
        /// </summary>
        public static async Task UpdateFirmwareAsync(this Device device)
        {
            Logger.Warning("Выполняется запуск обновления ККТ");

            await device.WriteMessageAsync("<UpdateFW/>");
            (await device.ReadXmlAsync()).CheckResultCode();
        }

        /// <summary>
        /// Выполняет задание имени кассира
        /// </summary>
        public static void SetCashier(this Device device, Cashier cashier)
        {
            Logger.Debug($"Задание имени / ИНН кассира: {cashier.Name} / {cashier.FiscalId}");

            // The keep attribute is sent as a digit, so IsPermanent true produces keep="1" and
            // false produces keep="0".
            var isPerm = cashier.IsPermanent ? 1 : 0;
            // Escaping replaces XML special characters, so a name such as A&B is sent as A&amp;B
            // and cannot end the attribute value early.
            var name = SecurityElement.Escape(cashier.Name);
            var fiscalId = SecurityElement.Escape(cashier.FiscalId);
            string message;
            // When there is no INN, the p1203 attribute is left out rather than sent empty. The
            // test reads the raw FiscalId, so an empty string still produces p1203="".
            if (cashier.FiscalId == null)
            {
                message = $"<SetCashier p1021=\"{name}\" keep=\"{isPerm}\"/>";
            }
            else
            {
                message = $"<SetCashier p1021=\"{name}\" p1203=\"{fiscalId}\" keep=\"{isPerm}\"/>";
            }

            device.WriteMessage(message);
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Выполняет задание имени кассира
        /// </summary>
        public static async Task SetCashierAsync(this Device device, Cashier cashier)
        {
            Logger.Debug($"Задание имени / ИНН кассира: {cashier.Name} / {cashier.FiscalId}");

            // Builds the same message as SetCashier, with the same handling of a missing INN and
            // the same escaping.
            var isPerm = cashier.IsPermanent ? 1 : 0;
            var name = SecurityElement.Escape(cashier.Name);
            var fiscalId = SecurityElement.Escape(cashier.FiscalId);
            string message;
            if (cashier.FiscalId == null)
            {
                message = $"<SetCashier p1021=\"{name}\" keep=\"{isPerm}\"/>";
            }
            else
            {
                message = $"<SetCashier p1021=\"{name}\" p1203=\"{fiscalId}\" keep=\"{isPerm}\"/>";
            }

            await device.WriteMessageAsync(message);
            (await device.ReadXmlAsync()).CheckResultCode();
        }

        /// <summary>
        /// Запрашивает из ККТ имя и ИНН текущего кассира
        /// </summary>
        public static Cashier GetCurrentCashier(this Device device)
        {
            Logger.Debug("Выполняется запрос текущего кассира");

            // Requests the CASHIER section of the parameters. The reply fields are then found by
            // element name anywhere in the document, taking the first match.
            device.WriteMessage("<RParam><SEC>CASHIER</SEC></RParam>");
            var doc = device.ReadXml();

            doc.CheckResultCode();

            // A missing name or INN element leaves the matching property null instead of failing.
            var nameXml = doc.Descendants("NAME").FirstOrDefault();
            var fiscalIdXml = doc.Descendants("INN").FirstOrDefault();
            var isPermXml = doc.Descendants("keep").FirstOrDefault();

            // A missing keep element counts as "0", so IsPermanent is false. Only the value 1
            // gives true, and non-numeric text makes int.Parse throw a FormatException.
            return new Cashier
            {
                Name = nameXml?.Value,
                FiscalId = fiscalIdXml?.Value,
                IsPermanent = int.Parse(isPermXml?.Value ?? "0") == 1,
            };
        }

        /// <summary>
        /// Awaitable counterpart of GetCurrentCashier, with the same defaults for missing fields
        /// and the same parsing of keep.
        /// </summary>
        public static async Task<Cashier> GetCurrentCashierAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос текущего кассира");

            await device.WriteMessageAsync("<RParam><SEC>CASHIER</SEC></RParam>");
            var doc = await device.ReadXmlAsync();

            doc.CheckResultCode();

            var nameXml = doc.Descendants("NAME").FirstOrDefault();
            var fiscalIdXml = doc.Descendants("INN").FirstOrDefault();
            var isPermXml = doc.Descendants("keep").FirstOrDefault();

            return new Cashier
            {
                Name = nameXml?.Value,
                FiscalId = fiscalIdXml?.Value,
                IsPermanent = int.Parse(isPermXml?.Value ?? "0") == 1,
            };
        }

        /// <summary>
        /// Выполняет печать последнего ФД
        /// </summary>
        public static void PrintLastDocument(this Device device)
        {
            Logger.Debug("Печать последнего документа");

            // The reply carries no data; only its result code is checked.
            device.WriteMessage("<Print/>");
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Выполняет печать последнего ФД
        /// </summary>
        public static async Task PrintLastDocumentAsync(this Device device)
        {
            Logger.Debug("Печать последнего документа");

            await device.WriteMessageAsync("<Print/>");
            (await device.ReadXmlAsync()).CheckResultCode();
        }

        /// <summary>
        /// Прошивка ККТ из файла
        /// </summary>
        public static void UploadFile(this Device device, string path, int index, Action<double> onPercentageChanged)
        {
            // The stream is disposed when the method ends, including when a bad acknowledgement
            // throws partway through the transfer.
            using (var file = File.OpenRead(path))
            {
                Logger.Info($"Файл для загрузки по индексу {index}: {path} ({file.Length} байт)");

                Logger.Debug("Отправка приглашения к переходу в режим загрузки бинарных данных");
                // LENGTH announces the whole file size up front and OFFSET carries index. The
                // device's reply to this header is checked before any raw bytes are sent.
                device.WriteMessage($"<WriteFWBlock LENGTH=\"{file.Length}\" OFFSET=\"{index}\"></WriteFWBlock>");
                device.ReadXml().CheckResultCode();

                var bytesTotal = file.Length;

                Logger.Debug("Процесс загрузки начат");
                // An empty file skips the loop: only the header is sent, and onPercentageChanged
                // is never called.
                while (bytesTotal != 0)
                {
                    // Chunks are at most 256 bytes, so a 600-byte file is sent as chunks of 256,
                    // 256 and 88.
                    var bytesToWrite = bytesTotal > 256 ? 256 : bytesTotal;

                    // The buffer is one byte longer than the chunk so that a check byte can follow
                    // the data.
                    var buffer = new byte[bytesToWrite + 1];

                    file.Read(buffer, 0, (int)bytesToWrite);

                    // XOR runs over the whole buffer, including the last slot, which is still
                    // zero, so the result equals the XOR of the data bytes alone. For example,
                    // data 0x01 0x03 gives a check byte of 0x02.
                    var xor = buffer.Aggregate(0, (current, b) => current ^ b);
                    buffer[bytesToWrite] = (byte)xor;

                    // Data and check byte go out together as raw bytes, not wrapped in an XML
                    // message.
                    device.WriteBytes(buffer, true);

                    bytesTotal -= bytesToWrite;

                    // Each chunk must be answered by the single byte 0x06 before the next chunk is
                    // sent; any other byte ends the upload with an exception.
                    var code = device.ReadByteRaw();
                    if (code != 0x6)
                    {
                        throw new Exception($"Неожиданный ответ ККТ: {code}");
                    }

                    // Progress is the share of the file already sent. For 600 bytes the callback
                    // receives about 42.7, then 85.3, then 100.
                    var progress = (double)(file.Length - bytesTotal) / file.Length * 100;
                    // The callback is optional; passing null just skips progress reporting.
                    onPercentageChanged?.Invoke(progress);
                }

                Logger.Debug("Процесс загрузки завершен");
            }
        }

        /// <summary>
        /// Прошивка ККТ из файла
        /// </summary>
        public static async Task UploadFileAsync(this Device device, string path, int index, Action<double> onPercentageChanged)
        {
            // Same protocol as UploadFile, with the header exchange, each chunk write and each
            // acknowledgement awaited in turn.
            using (var file = File.OpenRead(path))
            {
                Logger.Debug($"Файл для загрузки по индексу {index}: {path} ({file.Length} байт)");

                Logger.Debug("Отправка приглашения к переходу в режим загрузки бинарных данных");
                await device.WriteMessageAsync($"<WriteFWBlock LENGTH=\"{file.Length}\" OFFSET=\"{index}\"></WriteFWBlock>");
                (await device.ReadXmlAsync()).CheckResultCode();

                var bytesTotal = file.Length;

                Logger.Debug("Процесс загрузки начат");
                while (bytesTotal != 0)
                {
                    var bytesToWrite = bytesTotal > 256 ? 256 : bytesTotal;

                    var buffer = new byte[bytesToWrite + 1];

                    await file.ReadAsync(buffer, 0, (int)bytesToWrite);

                    var xor = buffer.Aggregate(0, (current, b) => current ^ b);
                    buffer[bytesToWrite] = (byte)xor;

                    await device.WriteBytesAsync(buffer, true);

                    bytesTotal -= bytesToWrite;

                    var code = await device.ReadByteRawAsync();
                    if (code != 0x6)
                    {
                        throw new Exception($"Неожиданный ответ ККТ: {code}");
                    }

                    var progress = (double)(file.Length - bytesTotal) / file.Length * 100;
                    onPercentageChanged?.Invoke(progress);
                }

                Logger.Debug("Процесс загрузки завершен");
            }
        }

        /// <summary>
        /// Считывает прошивку из ККТ
        /// </summary>
        public static List<byte> DownloadFirmware(this Device device, int length)
        {
            Logger.Debug("Начато загрузки прошивки из ККТ");

            // A length of zero or less never enters the loop and returns an empty list without
            // contacting the device.
            var buffer = new List<byte>();
            while (buffer.Count < length)
            {
                int count;
                // Each request asks for at most 200 bytes. A length of 450 produces requests for
                // 200 bytes at offset 0, 200 at offset 200 and 50 at offset 400.
                if (length - buffer.Count > 200)
                {
                    count = 200;
                }
                else
                {
                    count = length - buffer.Count;
                }

                // OFFSET is the number of bytes collected so far, so each request resumes exactly
                // where the previous decoded block ended.
                device.WriteMessage($"<ReadFWBlock LENGTH=\"{count}\" OFFSET=\"{buffer.Count}\"></ReadFWBlock>");
                var response = device.ReadXml();

                response.CheckResultCode();

                // The block arrives as hex text in the root element's value and is decoded to
                // bytes. A reply with no root leaves hexBlock null and stops the download with
                // an exception.
                var hexBlock = response.Root?.Value;
                var bytes = hexBlock?.GetBytesFromHex();

                if (hexBlock == null)
                {
                    throw new Exception("Не удалось получить блок данных прошивки");
                }

                Logger.Debug($"Прочитан блок прошивки: {buffer.Count}-{buffer.Count + count}");

                // The loop stops once the collected count reaches length. The number of bytes
                // actually decoded, not the requested count, sets the next offset.
                buffer.AddRange(bytes);
            }

            Logger.Debug($"Процесс загрузки завершен: {buffer.Count + 1} байт");

            return buffer;
        }

        /// <summary>
        /// Считывает прошивку из ККТ
        /// </summary>
        public static async Task<List<byte>> DownloadFirmwareAsync(this Device device, int length)
        {
            Logger.Debug("Начато загрузки прошивки из ККТ");

            // Same chunking and offset rules as DownloadFirmware, with each request and reply
            // awaited.
            var buffer = new List<byte>();
            while (buffer.Count < length)
            {
                int count;
                if (length - buffer.Count > 200)
                {
                    count = 200;
                }
                else
                {
                    count = length - buffer.Count;
                }

                await device.WriteMessageAsync($"<ReadFWBlock LENGTH=\"{count}\" OFFSET=\"{buffer.Count}\"></ReadFWBlock>");
                var response = await device.ReadXmlAsync();

                response.CheckResultCode();

                var hexBlock = response.Root?.Value;
                var bytes = hexBlock?.GetBytesFromHex();

                if (hexBlock == null)
                {
                    throw new Exception("Не удалось получить блок данных прошивки");
                }

                Logger.Debug($"Прочитан блок прошивки: {buffer.Count}-{buffer.Count + count}");

                buffer.AddRange(bytes);
            }

            Logger.Debug($"Процесс загрузки завершен: {buffer.Count + 1} байт");

            return buffer;
        }

        /// <summary>
        /// Запрашивает данные о версии ПО ККТ
        /// </summary>
        public static FirmwareInfo GetFirmwareInfo(this Device device)
        {
            Logger.Debug("Выполняется запрос данных о прошивке ККТ");

            device.WriteMessage("<GetVerKKT/>");
            var doc = device.ReadXml();

            doc.CheckResultCode();

            // The whole reply document is deserialized into FirmwareInfo. The as cast yields null
            // instead of throwing if the result is of another type.
            var serializer = new XmlSerializer(typeof(FirmwareInfo));
            using (var reader = doc.CreateReader())
            {
                return serializer.Deserialize(reader) as FirmwareInfo;
            }
        }

        /// <summary>
        /// Запрашивает данные о версии ПО ККТ
        /// </summary>
        public static async Task<FirmwareInfo> GetFirmwareInfoAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос данных о прошивке ККТ");

            await device.WriteMessageAsync("<GetVerKKT/>");
            var doc = await device.ReadXmlAsync();

            doc.CheckResultCode();

            // Deserializes the reply the same way as GetFirmwareInfo.
            var serializer = new XmlSerializer(typeof(FirmwareInfo));
            using (var reader = doc.CreateReader())
            {
                return serializer.Deserialize(reader) as FirmwareInfo;
            }
        }

        /// <summary>
        /// Выполняет запрос кода состояния принтера
        /// </summary>
        public static int GetPrinterStatusCode(this Device device)
        {
            Logger.Debug("Выполняется запрос состояния принтера");

            device.WriteMessage("<GetPrnSt/>");
            var doc = device.ReadXml();

            doc.CheckResultCode();

            // If the KKTRC attribute is absent, the status is 0. Any exception inside the try
            // block, such as non-numeric text, is logged and reported as -1, so the caller gets a
            // number instead of an exception.
            var result = 0;

            try
            {
                var resultXml = doc.GetRootAttribute("KKTRC", false);
                if (resultXml == null)
                {
                    Logger.Debug("KKTRC не найден, считаем код ответа нулевым");
                    return result;
                }

                result = int.Parse(resultXml);

                Logger.Warning($"Получен ненулевой код состояния принтера: {result}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error($"Ошибка получения кода состояния принтера: {ex}");
                return -1;
            }
        }

        /// <summary>
        /// Выполняет запрос кода состояния принтера
        /// </summary>
        public static async Task<int> GetPrinterStatusCodeAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос состояния принтера");

            await device.WriteMessageAsync("<GetPrnSt/>");
            var doc = await device.ReadXmlAsync();

            doc.CheckResultCode();

            // Unlike GetPrinterStatusCode there is no catch here, so non-numeric KKTRC text
            // surfaces as a FormatException from int.Parse instead of -1.
            var resultXml = doc.GetRootAttribute("KKTRC", false);
            if (resultXml == null)
            {
                Logger.Debug("KKTRC не найден, считаем код ответа нулевым");
                return 0;
            }

            var result = int.Parse(resultXml);

            Logger.Warning($"Получен ненулевой код состояния принтера: {result}");

            return result;
        }

        /// <summary>
        /// Устанавливает заводской номер ККТ
        /// </summary>
        public static void SetSerialId(this Device device, string serialId)
        {
            Logger.Warning("Выполняется смена ЗН: " + serialId);

            // The serial number is escaped before it is embedded as element text, so characters
            // such as < or & cannot change the structure of the Setup message.
            device.WriteMessage("<Setup><KKTSerial>" + SecurityElement.Escape(serialId) + "</KKTSerial></Setup>");
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Устанавливает заводской номер ККТ
        /// </summary>
        public static async Task SetSerialIdAsync(this Device device, string serialId)
        {
            Logger.Warning("Выполняется смена ЗН: " + serialId);

            await device.WriteMessageAsync("<Setup><KKTSerial>" + SecurityElement.Escape(serialId) + "</KKTSerial></Setup>");
            (await device.ReadXmlAsync()).CheckResultCode();
        }

        /// <summary>
        /// Выполняет перезагрузку ККТ
        /// </summary>
        public static void Restart(this Device device)
        {
            Logger.Warning("Выполняется перезагрузка ККТ");

            // Only the device's reply to the request is read and checked; the method does not wait
            // for the register to come back after the reset.
            device.WriteMessage("<PowerReset/>");
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Выполняет перезагрузку ККТ
        /// </summary>
        public static async Task RestartAsync(this Device device)
        {
            Logger.Warning("Выполняется перезагрузка ККТ");

            await device.WriteMessageAsync("<PowerReset/>");
            (await device.ReadXmlAsync()).CheckResultCode();
        }

        /// <summary>
        /// Запрашивает состояние регистра открытого документа
        /// </summary>
        public static bool IsDocumentOpened(this Device device)
        {
            Logger.Debug("Запрос текущего статуса ФД");

            // Reads the state of the currently open fiscal document.
            device.WriteMessage("<GetDocStat/>");
            var doc = device.ReadXml();

            doc.CheckResultCode();

            var state = doc
                .Descendants("DStat")
                .FirstOrDefault();

            // Only the exact text Открыт counts as open; a missing DStat element or any other
            // status yields false.
            return state?.Value == "Открыт";
        }
    }
}
