/*
 * Reads, sets and compares the register's clock through Device extension methods, each in a
 * blocking and an awaitable form. Times travel as text in the yyyy-MM-ddTHH:mm:ss pattern, with no
 * fractional seconds and no time zone. The sync check reads the device clock through GetDateTime
 * and compares it with the PC's local time against the 300-second limit.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace BrataFen.Commands
{
    /// <summary>
    ///     Предоставляет команды, связанные с дата и время
    /// </summary>
    // ReSharper disable once UnusedType.Global
    public static class DateTimeCommands
    {
        // Максимально допустимое расхождение во времени ПК и ККТ в секундах
        private const int MaxDateTimeDelta = 300;

        private static readonly Logger Logger = new Logger(typeof(DateTimeCommands));

        #region Get
        /// <summary>
        ///     Синхронно осуществляет запрос текущего времени с ККТ
        /// </summary>
        /// <returns>Текущее время ККТ</returns>
        public static DateTime GetDateTime(this Device device)
        {
            Logger.Debug("Выполняется запрос текущей даты и времени от ККТ");

            device.WriteMessage("<GetDT/>");
            var xml = device.ReadXml();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // The DT root attribute must match yyyy-MM-ddTHH:mm:ss exactly under the invariant
            // culture; any other shape, such as added fractions or an offset, makes ParseExact
            // throw FormatException. The result has DateTimeKind.Unspecified.
            return DateTime.ParseExact(XmlTools.GetRootAttribute(xml, "DT", true), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///     Асинхронно осуществляет запрос текущего времени с ККТ
        /// </summary>
        /// <returns>Текущее время ККТ</returns>
        public static async Task<DateTime> GetDateTimeAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос текущей даты и времени от ККТ");

            await device.WriteMessageAsync("<GetDT/>");
            var xml = await device.ReadXmlAsync();

            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // Same parsing as the blocking version, so the same DT pattern is required.
            return DateTime.ParseExact(XmlTools.GetRootAttribute(xml, "DT", true), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }
        #endregion

        #region Set
        /// <summary>
        ///     Синхронно осуществляет установку необходимого времени ККТ
        /// </summary>
        /// <remarks>
        ///     При указании не установленного DataTime результата - время ККТ устанавливается согласно локальному времени ПК
        /// </remarks>
        /// <param name="dt">Требуемое время ККТ</param>
        public static void SetDateTime(this Device device, DateTime? dt = null)
        {
            // A null argument is replaced by the PC's local time at the moment of the call; a
            // supplied value is sent as given, whatever its Kind.
            if (!dt.HasValue)
                dt = DateTime.Now;

            // Only whole seconds are sent, because the pattern drops milliseconds; the value is
            // wrapped in single quotes inside the DT attribute.
            device.WriteMessage($"<SetDT DT='{dt:yyyy-MM-ddTHH:mm:ss}'/>");

            var xml = device.ReadXml();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);
        }

        /// <summary>
        ///     Асинхронно осуществляет установку необходимого времени ККТ
        /// </summary>
        /// <remarks>
        ///     При указании не установленного DataTime результата - время ККТ устанавливается согласно локальному времени ПК
        /// </remarks>
        /// <param name="dt">Требуемое время ККТ</param>
        public static async Task SetDateTimeAsync(this Device device, DateTime? dt = null)
        {
            if (!dt.HasValue)
                dt = DateTime.Now;

            await device.WriteMessageAsync($"<SetDT DT='{dt:yyyy-MM-ddTHH:mm:ss}'/>");

            var xml = await device.ReadXmlAsync();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);
        }
        #endregion

        #region Check
        /// <summary>
        ///     Синхронно проверяет расхождение времени ККТ и ПК и возвращает флаг корректности разницы во времени
        /// </summary>
        /// <returns>
        ///     true - время ККТ и ПК синхронизированы в рамках <see cref="MaxDateTimeDelta"/> секунд
        ///     false - время ККТ и ПК отличаются больше, чем <see cref="MaxDateTimeDelta"/> секунд
        /// </returns>
        public static bool IsDateTimeSynced(this Device device)
        {
            Logger.Debug("Выполняется проверка расхождения времени ККТ и ПК");

            // Device time minus PC time, so a positive difference means the register is ahead. The
            // cast truncates TotalSeconds toward zero, turning -299.9 into -299. The PC time is
            // read after the reply arrives, so the round trip of the request is part of the
            // difference.
            var secondsDiff = (int)(device.GetDateTime() - DateTime.Now).TotalSeconds;

            // The limit is strict: a difference of 299 or -299 seconds counts as synced, while 300
            // or -300 does not.
            if (Math.Abs(secondsDiff) < MaxDateTimeDelta)
            {
                Logger.Debug($"Расхождение времени ККТ и ПК в рамках допустимого: {secondsDiff} с.");
                return true;
            }

            Logger.Warning($"Опасное расхождение времени ККТ и ПК: {secondsDiff} с.");
            return false;
        }

        /// <summary>
        ///     Асинхронно проверяет расхождение времени ККТ и ПК и возвращает флаг корректности разницы во времени
        /// </summary>
        /// <returns>
        ///     true - время ККТ и ПК синхронизированы в рамках <see cref="MaxDateTimeDelta"/> секунд
        ///     false - время ККТ и ПК отличаются больше, чем <see cref="MaxDateTimeDelta"/> секунд
        /// </returns>
        public static async Task<bool> IsDateTimeSyncedAsync(this Device device)
        {
            Logger.Debug("Выполняется проверка расхождения времени ККТ и ПК");

            // Same subtraction and truncation as the blocking check; the device time is awaited
            // before DateTime.Now is read.
            var secondsDiff = (int)((await device.GetDateTimeAsync()) - DateTime.Now).TotalSeconds;

            if (Math.Abs(secondsDiff) < MaxDateTimeDelta)
            {
                Logger.Debug($"Расхождение времени ККТ и ПК в рамках допустимого: {secondsDiff} с.");
                return true;
            }

            Logger.Warning($"Опасное расхождение времени ККТ и ПК: {secondsDiff} с.");
            return false;
        }
        #endregion
    }
}
