/*
 * Extension methods on Device that read and change the register's settings, each offered in a
 * blocking form and an awaitable form that behave the same way. Every call writes one XML request,
 * reads one XML reply and passes that reply to XmlTools.CheckResultCode, which throws on any error
 * code before anything is parsed. Reads ask for one settings section and hand the checked reply to
 * a model constructor. Writes serialize a model to XML and only check the reply. Each method takes
 * the next reply it reads as the answer to its own request, so calls on one Device must not
 * overlap.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BrataFen.Models.Settings;

namespace BrataFen.Commands
{
    public static class SettingsCommands
    {
        /// <summary>
        /// One logger shared by every method here, tagged with this class's type.
        /// </summary>
        private static readonly Logger Logger = new Logger(typeof(SettingsCommands));

        /// <summary>
        /// Requests the LAN section, checks the reply and builds NetworkSettings from the whole
        /// reply document. A protocol or device error comes out as an exception from
        /// CheckResultCode, never as a partly filled result.
        /// </summary>
        public static NetworkSettings GetNetworkSettings(this Device device)
        {
            Logger.Debug("Выполняется запрос сетевых настроек ККТ");

            device.WriteMessage("<RParam><SEC>LAN</SEC></RParam>");
            var res = device.ReadXml();

            // This check must run before the constructor, so that a reply carrying an error code
            // is never parsed as settings.
            XmlTools.CheckResultCode(res);

            return new NetworkSettings(res);
        }

        /// <summary>
        /// Same exchange as GetNetworkSettings, but the write and the read are awaited in turn, so
        /// the read only starts after the request has been written.
        /// </summary>
        public static async Task<NetworkSettings> GetNetworkSettingsAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос сетевых настроек ККТ");

            await device.WriteMessageAsync("<RParam><SEC>LAN</SEC></RParam>");
            var res = await device.ReadXmlAsync();

            XmlTools.CheckResultCode(res);

            return new NetworkSettings(res);
        }

        /// <summary>
        /// Sends the same LAN request as GetNetworkSettings and passes the checked reply to the
        /// DataOperatorSettings constructor.
        /// </summary>
        public static DataOperatorSettings GetDataOperatorSettings(this Device device)
        {
            Logger.Debug("Выполняется запрос настроек работы с ОФД");

            device.WriteMessage("<RParam><SEC>LAN</SEC></RParam>");
            var res = device.ReadXml();

            XmlTools.CheckResultCode(res);

            return new DataOperatorSettings(res);
        }

        public static async Task<DataOperatorSettings> GetDataOperatorSettingsAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос настроек работы с ОФД");

            await device.WriteMessageAsync("<RParam><SEC>LAN</SEC></RParam>");
            var res = await device.ReadXmlAsync();

            XmlTools.CheckResultCode(res);

            return new DataOperatorSettings(res);
        }

        /// <summary>
        /// Reads the REG section and returns the text of the first p1013 element found at any depth
        /// of the reply. An element that is present but empty yields an empty string, which is
        /// returned as is.
        /// </summary>
        public static string GetFactoryId(this Device device)
        {
            Logger.Debug("Выполняется запрос заводского номера ККТ");
            device.WriteMessage("<RParam><SEC>REG</SEC></RParam>");

            var xml = device.ReadXml();

            XmlTools.CheckResultCode(xml);

            // неожиданно - сервер вообще не считает кодом ошибки отсутствие тега
            var factoryId = xml.Descendants("p1013").FirstOrDefault()?.Value;

            // Null here can only mean that no p1013 element exists, since the Value of an existing
            // element is never null.
            if (factoryId == null)
            {
                throw new Exception("Не удалось получить заводской номер ККТ");
            }

            return factoryId;
        }

        /// <summary>
        /// Awaitable twin of GetFactoryId, with the same empty-versus-missing behaviour for p1013.
        /// </summary>
        public static async Task<string> GetFactoryIdAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос заводского номера ККТ");
            await device.WriteMessageAsync("<RParam><SEC>REG</SEC></RParam>");

            var xml = await device.ReadXmlAsync();

            XmlTools.CheckResultCode(xml);

            // неожиданно - сервер вообще не считает кодом ошибки отсутствие тега
            var factoryId = xml.Descendants("p1013").FirstOrDefault()?.Value;

            if (factoryId == null)
            {
                throw new Exception("Не удалось получить заводской номер ККТ");
            }

            return factoryId;
        }

        /// <summary>
        /// Reads the REG section but does not take the factory number from it. The caller supplies
        /// factoryId, such as the string GetFactoryId returns, and it is passed with the reply to
        /// the RegistrationSettings constructor. Getting both values therefore takes two round
        /// trips.
        /// </summary>
        public static RegistrationSettings GetRegistrationSettings(this Device device, string factoryId)
        {
            Logger.Debug("Выполняется запрос регистрационный данных ККТ");

            device.WriteMessage("<RParam><SEC>REG</SEC></RParam>");
            var res = device.ReadXml();

            XmlTools.CheckResultCode(res);

            return new RegistrationSettings(factoryId, res);
        }

        public static async Task<RegistrationSettings> GetRegistrationSettingsAsync(this Device device, string factoryId)
        {
            Logger.Debug("Выполняется запрос регистрационный данных ККТ");

            await device.WriteMessageAsync("<RParam><SEC>REG</SEC></RParam>");
            var xdoc = await device.ReadXmlAsync();

            XmlTools.CheckResultCode(xdoc);

            return new RegistrationSettings(factoryId, xdoc);
        }

        /// <summary>
        /// Sends GetFNSt and maps the whole reply onto FiscalStorageSettings with XmlSerializer
        /// instead of a constructor. The reply's root element must match the type's XML mapping,
        /// otherwise Deserialize throws InvalidOperationException.
        /// </summary>
        public static FiscalStorageSettings GetFiscalStorageSettings(this Device device)
        {
            Logger.Debug("Выполняется запрос данных ФН");

            device.WriteMessage("<GetFNSt/>");
            var res = device.ReadXml();

            XmlTools.CheckResultCode(res);

            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(FiscalStorageSettings));

            // The reader walks the already parsed reply in memory and is disposed as soon as
            // Deserialize returns.
            using (var reader = res.CreateReader())
                return serializer.Deserialize(reader) as FiscalStorageSettings;
        }

        /// <summary>
        /// Awaitable twin of GetFiscalStorageSettings; only the exchange is awaited, while
        /// deserialization runs synchronously after the reply arrives.
        /// </summary>
        public static async Task<FiscalStorageSettings> GetFiscalStorageSettingsAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос данных ФН");

            await device.WriteMessageAsync("<GetFNSt/>");
            var res = await device.ReadXmlAsync();

            XmlTools.CheckResultCode(res);

            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(FiscalStorageSettings));

            using (var reader = res.CreateReader())
                return serializer.Deserialize(reader) as FiscalStorageSettings;
        }

        /// <summary>
        /// Serializes the settings with ToXDocument and sends them. Returns once the reply passes
        /// CheckResultCode; nothing from the reply is kept, and a rejected change throws.
        /// </summary>
        public static void SetNetworkSettings(this Device device, NetworkSettings settings)
        {
            Logger.Debug("Выполняется изменение сетевых настроек ККТ");

            var xml = settings.ToXDocument();

            // DisableFormatting writes the request with no indentation or line breaks, the same
            // compact form as the literal read requests.
            device.WriteMessage(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(device.ReadXml());
        }

        /// <summary>
        /// Awaitable twin of SetNetworkSettings; the reply is read only after the write completes.
        /// </summary>
        public static async Task SetNetworkSettingsAsync(this Device device, NetworkSettings settings)
        {
            Logger.Debug("Выполняется изменение сетевых настроек ККТ");

            var xml = settings.ToXDocument();

            await device.WriteMessageAsync(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }

        /// <summary>
        /// isMarkingSupported is only handed to ToXDocument, which builds the request from it. The
        /// exchange is otherwise the same as in the other setters.
        /// </summary>
        public static void SetDataOperatorSettings(this Device device, DataOperatorSettings settings,
            bool isMarkingSupported)
        {
            Logger.Debug("Выполняется изменение настроек работы с ОФД");

            var xml = settings.ToXDocument(isMarkingSupported);

            device.WriteMessage(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(device.ReadXml());
        }

        public static async Task SetDataOperatorSettingsAsync(this Device device, DataOperatorSettings settings, bool isMarkingSupported)
        {
            Logger.Debug("Выполняется изменение настроек работы с ОФД");

            var xml = settings.ToXDocument(isMarkingSupported);

            await device.WriteMessageAsync(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }

        /// <summary>
        /// Requests the DRAWER section and builds DrawerSettings from the checked reply.
        /// </summary>
        public static DrawerSettings GetDrawerSettings(this Device device)
        {
            Logger.Debug("Выполняется запрос настроек работы с денежным ящиком");

            device.WriteMessage("<RParam><SEC>DRAWER</SEC></RParam>");
            var res = device.ReadXml();

            XmlTools.CheckResultCode(res);

            return new DrawerSettings(res);
        }

        public static async Task<DrawerSettings> GetDrawerSettingsAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос настроек работы с денежным ящиком");

            await device.WriteMessageAsync("<RParam><SEC>DRAWER</SEC></RParam>");
            var res = await device.ReadXmlAsync();

            XmlTools.CheckResultCode(res);

            return new DrawerSettings(res);
        }

        /// <summary>
        /// Sends the drawer settings as compact XML and throws if the reply carries an error code.
        /// </summary>
        public static void SetDrawerSettings(this Device device, DrawerSettings settings)
        {
            Logger.Debug("Выполняется изменение настроек принтера");

            var xml = settings.ToXDocument();

            device.WriteMessage(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(device.ReadXml());
        }

        public static async Task SetDrawerSettingsAsync(this Device device, DrawerSettings settings)
        {
            Logger.Debug("Выполняется изменение настроек принтера");

            var xml = settings.ToXDocument();

            await device.WriteMessageAsync(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }

        /// <summary>
        /// Requests the CHECK section and builds ReceiptSettings from the checked reply.
        /// </summary>
        public static ReceiptSettings GetReceiptSettings(this Device device)
        {
            Logger.Debug("Выполняется запрос настроек чека");

            device.WriteMessage("<RParam><SEC>CHECK</SEC></RParam>");
            var res = device.ReadXml();

            XmlTools.CheckResultCode(res);

            return new ReceiptSettings(res);
        }

        public static async Task<ReceiptSettings> GetReceiptSettingsAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос настроек чека");

            await device.WriteMessageAsync("<RParam><SEC>CHECK</SEC></RParam>");
            var res = await device.ReadXmlAsync();

            XmlTools.CheckResultCode(res);

            return new ReceiptSettings(res);
        }

        /// <summary>
        /// Sends the receipt settings as compact XML and throws if the reply carries an error code.
        /// </summary>
        public static void SetReceiptSettings(this Device device, ReceiptSettings settings)
        {
            Logger.Debug("Выполняется изменение настроек формирования чека");

            var xml = settings.ToXDocument();

            device.WriteMessage(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(device.ReadXml());
        }

        public static async Task SetReceiptSettingsAsync(this Device device, ReceiptSettings settings)
        {
            Logger.Debug("Выполняется изменение настроек формирования чека");

            var xml = settings.ToXDocument();

            await device.WriteMessageAsync(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }

        /// <summary>
        /// Requests the PRINT section and builds PrinterSettings from the checked reply.
        /// </summary>
        public static PrinterSettings GetPrinterSettings(this Device device)
        {
            Logger.Debug("Выполняется запрос настроек работы с принтером");

            device.WriteMessage("<RParam><SEC>PRINT</SEC></RParam>");
            var res = device.ReadXml();

            XmlTools.CheckResultCode(res);

            return new PrinterSettings(res);
        }

        public static async Task<PrinterSettings> GetPrinterSettingsAsync(this Device device)
        {
            Logger.Debug("Выполняется запрос настроек работы принтером");

            await device.WriteMessageAsync("<RParam><SEC>PRINT</SEC></RParam>");
            var res = await device.ReadXmlAsync();

            XmlTools.CheckResultCode(res);

            return new PrinterSettings(res);
        }

        /// <summary>
        /// Sends the printer settings as compact XML and throws if the reply carries an error code.
        /// </summary>
        public static void SetPrinterSettings(this Device device, PrinterSettings settings)
        {
            Logger.Debug("Выполняется изменение настроек принтера");

            var xml = settings.ToXDocument();

            device.WriteMessage(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(device.ReadXml());
        }

        public static async Task SetPrinterSettingsAsync(this Device device, PrinterSettings settings)
        {
            Logger.Debug("Выполняется изменение настроек принтера");

            var xml = settings.ToXDocument();

            await device.WriteMessageAsync(xml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            XmlTools.CheckResultCode(await device.ReadXmlAsync());
        }
    }
}
