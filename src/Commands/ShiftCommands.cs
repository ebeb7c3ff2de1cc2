/*
 * Extension methods on Device for shift control: opening a shift, closing it, and printing an
 * interim report of the current shift totals, each in blocking and awaitable form. Every call
 * sends one fixed XML command and checks the device reply before returning.
 */
namespace BrataFen.Commands
{
    public static class ShiftCommands
    {
        private static readonly Logger Logger = new Logger(typeof(ShiftCommands));

        /// <summary>
        /// Открывает смену
        /// </summary>
        public static void OpenShift(this Device device)
        {
            Logger.Info("Выполняется открытие смены");

            // No shift state is tracked here; whether a shift may be opened or closed is left to
            // the device, whose reply is checked.
            device.WriteMessage("<OpenShift/>");
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Открывает смену
        /// </summary>
        public static async System.Threading.Tasks.Task OpenShiftAsync(this Device device)
        {
            Logger.Info("Выполняется открытие смены");

            await device.WriteMessageAsync("<OpenShift/>");
            (await device.ReadXmlAsync()).CheckResultCode();
        }

        /// <summary>
        /// Закрывает смену
        /// </summary>
        public static void CloseShift(this Device device)
        {
            Logger.Info("Выполняется закрытие смены");

            device.WriteMessage("<CloseShift/>");
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Закрывает смену
        /// </summary>
        public static async System.Threading.Tasks.Task CloseShiftAsync(this Device device)
        {
            Logger.Info("Выполняется закрытие смены");

            await device.WriteMessageAsync("<CloseShift/>");
            (await device.ReadXmlAsync()).CheckResultCode();
        }

        /// <summary>
        /// Печатает промежуточный отчет о текущих итогах смены
        /// </summary>
        public static void PrintCurrentShiftTotals(this Device device)
        {
            Logger.Debug("Выполняется запрос на печать текущих итогов смены");

            // Mod="1" and Print="1" are sent as given. The reply is only checked; no totals are
            // parsed or returned to the caller.
            device.WriteMessage("<GetShStat Mod=\"1\" Print=\"1\"/>");
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Печатает промежуточный отчет о текущих итогах смены
        /// </summary>
        public static async System.Threading.Tasks.Task PrintCurrentShiftTotalsAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос на печать текущих итогов смены");

            await device.WriteMessageAsync("<GetShStat Mod=\"1\" Print=\"1\"/>");
            (await device.ReadXmlAsync()).CheckResultCode();
        }
    }
}
