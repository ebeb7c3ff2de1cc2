/*
 * Sends the two parameterless storage commands, ResetFN and CloseFN, through blocking and
 * awaitable Device extension methods. Each one writes the command, reads one reply and passes it
 * to XmlTools.CheckResultCode, returning nothing. A rejected command shows up only as the
 * exception raised there.
 */
using System.Threading.Tasks;

namespace BrataFen.Commands
{
    /// <summary>
    ///     Предоставляет команды, связанные с Фискальным Накопителем
    /// </summary>
    // ReSharper disable once UnusedType.Global
    public static class FiscalStorageCommands
    {
        private static readonly Logger Logger = new Logger(typeof(FiscalStorageCommands));

        /// <summary>
        ///     Синхронно выполняет сброс состояния МГМ
        /// </summary>
        public static void ResetStorage(this Device device)
        {
            Logger.Info("Выполняется сброс состояния МГМ");

            // No arguments are sent, and nothing is read from the reply beyond its result code.
            device.WriteMessage("<ResetFN/>");
            var xml = device.ReadXml();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);
        }

        /// <summary>
        ///     Асинхронно выполняет сброс состояния МГМ
        /// </summary>
        public static async Task ResetStorageAsync(this Device device)
        {
            Logger.Info("Выполняется сброс состояния МГМ");

            await device.WriteMessageAsync("<ResetFN/>");
            var xml = await device.ReadXmlAsync();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);
        }

        /// <summary>
        ///     Синхронно выполняет закрытие архива ФН (команда интерпретируется как приказ к закрытию ФН)
        /// </summary>
        public static void FinalizeStorage(this Device device)
        {
            Logger.Info("Выполняется закрытие архива ФН");
            // Whether the close is allowed is left to the device; the caller learns the outcome
            // only through the result code check on the reply.
            device.WriteMessage("<CloseFN/>");
            var xml = device.ReadXml();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);
        }

        /// <summary>
        ///     Асинхронно выполняет закрытие архива ФН (команда интерпретируется как приказ к закрытию ФН)
        /// </summary>
        public static async Task FinalizeStorageAsync(this Device device)
        {
            Logger.Info("Выполняется закрытие архива ФН");
            await device.WriteMessageAsync("<CloseFN/>");
            var xml = await device.ReadXmlAsync();
            // Проверка отсутствии ошибок в ответе
            XmlTools.CheckResultCode(xml);
        }
    }
}
