/*
 * Builds the registration or re-registration request for the cash register from
 * RegistrationSettings as a single XML element and sends it. Whether either re-registration reason
 * validates decides between RegKKT and ReRegKKT, and the same flag decides whether the owner INN
 * and registration number are included. Fixed fields come first, then optional scalar fields, then
 * the elements produced by the Taxes, Agent, OperationMode and reason settings in that order. The
 * document is sent unformatted, and the device reply is checked as for every other command.
 */
using System.Threading.Tasks;
using System.Xml.Linq;
using BrataFen.Models.Settings;

namespace BrataFen.Commands
{
    /// <summary>
    /// Выполняет регистрацию ККТ. Может выполнять перерегистрацию, если это необходимо
    /// </summary>
    public static class RegistrationCommands
    {
        private static readonly Logger Logger = new Logger(typeof(RegistrationCommands));

        /// <summary>
        /// Выполняет регистрацию ККТ. Может выполнять перерегистрацию, если это необходимо
        /// </summary>
        public static void Register(this Device device, RegistrationSettings settings)
        {
            var xml = new XDocument();

            // If either reason passes IsValid, the whole request becomes a re-registration. The
            // out values are discarded; only the yes-or-no result is used.
            var isPerereg = settings.ReRegistrationReason.IsValid(out _) || settings.ReRegistrationLegacyReason.IsValid(out _);

            Logger.Info(isPerereg ? "Выполняется перерегистрация ККТ" : "Выполняется регистрация ККТ");
            // The FNS website element p1060 is always sent with a fixed value, whatever the
            // settings contain.
            var xConfig = new XElement(isPerereg ? "ReRegKKT" : "RegKKT",
                // Пользователь ККТ (наименование организации или фамилия, имя, отчество (при наличии) индивидуального предпринимателя)
                new XElement("p1048", settings.Owner),
                // Оператор фискальных данных для проверки применяемой ККТ (наименование организации)
                new XElement("p1046", settings.DataOperator),
                // Оператор фискальных данных для проверки применяемой ККТ (ИНН)
                new XElement("p1017", settings.DataOperatorFiscalId),
                // Адрес сайта ФНС
                new XElement("p1060", "www.nalog.gov.ru")
            );

            // Эти параметры нужно задавать только при регистрации
            if (!isPerereg)
            {
                // ИНН пользователя
                xConfig.Add(new XElement("p1018", settings.OwnerFiscalId));
                // Регистрационный номер ККТ
                xConfig.Add(new XElement("p1037", settings.RegistrationId));
            }

            // Это параметр называется "Адрес расчетов" (p1009)
            xConfig.Add(!string.IsNullOrWhiteSpace(settings.PaymentsAddress)
                ? new XElement("p1009", settings.PaymentsAddress)
                : new XElement("p1009", ""));

            // Это параметр называется "Место расчетов" (p1187)
            xConfig.Add(!string.IsNullOrWhiteSpace(settings.PaymentsPlace)
                ? new XElement("p1187", settings.PaymentsPlace)
                : new XElement("p1187", ""));

            // The email and vending machine number are added only when non-blank. By contrast,
            // p1009 and p1187 are always present and are sent empty when blank.
            if (!string.IsNullOrWhiteSpace(settings.OwnerEmail))
            {
                xConfig.Add(new XElement("p1117", settings.OwnerEmail));
            }

            if (!string.IsNullOrWhiteSpace(settings.VendingMachineId))
            {
                xConfig.Add(new XElement("p1036", settings.VendingMachineId));
            }

            // Each settings group contributes its own child elements. They are appended after the
            // scalar fields in this fixed order: taxes, agent, operation mode, then both reasons.
            foreach (var element in settings.Taxes.AsElements())
            {
                xConfig.Add(element);
            }

            foreach (var element in settings.Agent.AsElements())
            {
                xConfig.Add(element);
            }

            foreach (var element in settings.OperationMode.AsElements())
            {
                xConfig.Add(element);
            }

            // Reason elements are appended whatever the value of isPerereg; what each one adds
            // depends only on its own AsElements.
            foreach (var element in settings.ReRegistrationReason.AsElements())
            {
                xConfig.Add(element);
            }

            foreach (var element in settings.ReRegistrationLegacyReason.AsElements())
            {
                xConfig.Add(element);
            }

            xml.Add(xConfig);

            // DisableFormatting writes the element on one line with no indentation whitespace.
            device.WriteMessage(xml.ToString(SaveOptions.DisableFormatting));
            device.ReadXml().CheckResultCode();
        }

        /// <summary>
        /// Выполняет регистрацию ККТ. Может выполнять перерегистрацию, если это необходимо
        /// </summary>
        public static async Task RegisterAsync(this Device device, RegistrationSettings settings)
        {
            // Builds the same element as Register, field for field and in the same order; only the
            // write and the read are awaited.
            var xml = new XDocument();

            var isPerereg = settings.ReRegistrationReason.IsValid(out _) || settings.ReRegistrationLegacyReason.IsValid(out _);

            Logger.Info(isPerereg ? "Выполняется перерегистрация ККТ" : "Выполняется регистрация ККТ");
            var xConfig = new XElement(isPerereg ? "ReRegKKT" : "RegKKT",
                new XElement("p1048", settings.Owner),
                new XElement("p1046", settings.DataOperator),
                new XElement("p1017", settings.DataOperatorFiscalId),
                new XElement("p1060", "www.nalog.gov.ru")
            );

            // Эти параметры нужно задавать только при регистрации
            if (!isPerereg)
            {
                // Owner INN and registration number are added only for a first registration, never
                // for ReRegKKT.
                xConfig.Add(new XElement("p1018", settings.OwnerFiscalId));
                xConfig.Add(new XElement("p1037", settings.RegistrationId));
            }

            xConfig.Add(!string.IsNullOrWhiteSpace(settings.PaymentsAddress)
                ? new XElement("p1009", settings.PaymentsAddress)
                : new XElement("p1009", ""));

            xConfig.Add(!string.IsNullOrWhiteSpace(settings.PaymentsPlace)
                ? new XElement("p1187", settings.PaymentsPlace)
                : new XElement("p1187", ""));

            if (!string.IsNullOrWhiteSpace(settings.OwnerEmail))
            {
                xConfig.Add(new XElement("p1117", settings.OwnerEmail));
            }

            if (!string.IsNullOrWhiteSpace(settings.VendingMachineId))
            {
                xConfig.Add(new XElement("p1036", settings.VendingMachineId));
            }

            foreach (var element in settings.Taxes.AsElements())
            {
                xConfig.Add(element);
            }

            foreach (var element in settings.Agent.AsElements())
            {
                xConfig.Add(element);
            }

            foreach (var element in settings.OperationMode.AsElements())
            {
                xConfig.Add(element);
            }

            foreach (var element in settings.ReRegistrationReason.AsElements())
            {
                xConfig.Add(element);
            }

            foreach (var element in settings.ReRegistrationLegacyReason.AsElements())
            {
                xConfig.Add(element);
            }

            xml.Add(xConfig);

            await device.WriteMessageAsync(xml.ToString(SaveOptions.DisableFormatting));
            (await device.ReadXmlAsync()).CheckResultCode();
        }
    }
}
