/*
 * Opens the cash drawer and reports whether it is open, each through a blocking and an awaitable
 * Device extension method. Both send one command and check the result code of its reply. The state
 * query then reads the DRAWER attribute of the reply's root.
 */
using System.Threading.Tasks;

namespace BrataFen.Commands
{
    /// <summary>
    ///     Предоставляет команды, связанные с кассовым ящиком
    /// </summary>
    // ReSharper disable once UnusedType.Global
    public static class DrawerCommands
    {
        private static readonly Logger Logger = new Logger(typeof(DrawerCommands));

        /// <summary>
        ///     Синхронно открывает кассовый ящик
        /// </summary>
        public static void OpenDrawer(this Device device)
        {
            Logger.Info("Выполняется открытие денежного ящика");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<OpenCdrw/>");
            // The open command's reply carries nothing used here; only its result code is checked,
            // so a rejected command surfaces as an exception.
            var xml = device.ReadXml();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);
        }

        /// <summary>
        ///     Асинхронно открывает кассовый ящик
        /// </summary>
        public static async Task OpenDrawerAsync(this Device device)
        {
            Logger.Info("Выполняется открытие денежного ящика");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<OpenCdrw/>");
            // Awaitable twin of the open command; its reply is likewise used only for the result
            // code.
            var xml = await device.ReadXmlAsync();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);
        }

        /// <summary>
        ///     Синхронно запрашивает состояние денежного ящика
        /// </summary>
        /// <returns>true - денежный ящик открыт, false - денежный ящик закрыт</returns>
        public static bool IsDrawerOpened(this Device device)
        {
            Logger.Debug("Запрос состояния денежного ящика");

            // ReSharper disable once StringLiteralTypo
            device.WriteMessage("<CntrlCdrw/>");
            // DRAWER is parsed as an integer and only 1 means open: 0 or any other number returns
            // false, and non-numeric text makes int.Parse throw FormatException.
            var xml = device.ReadXml();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // ReSharper disable once StringLiteralTypo
            return int.Parse(XmlTools.GetRootAttribute(xml, "DRAWER", true)) == 1;
        }

        /// <summary>
        ///     Асинхронно запрашивает состояние денежного ящика
        /// </summary>
        /// <returns>true - денежный ящик открыт, false - денежный ящик закрыт</returns>
        public static async Task<bool> IsDrawerOpenedAsync(this Device device)
        {
            Logger.Debug("Запрос состояния денежного ящика");

            // ReSharper disable once StringLiteralTypo
            await device.WriteMessageAsync("<CntrlCdrw/>");
            // Awaitable twin, with the same rule that only DRAWER=1 counts as open.
            var xml = await device.ReadXmlAsync();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);

            // ReSharper disable once StringLiteralTypo
            return int.Parse(XmlTools.GetRootAttribute(xml, "DRAWER", true)) == 1;
        }
    }
}
