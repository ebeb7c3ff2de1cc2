/*
 * Keeps a device's registration data as bindable properties and checks it before it is written
 * back. It starts either with empty attribute objects or from device XML. The XML constructor
 * reads the tagged values and fills in a missing document format from the device and storage
 * formats. Only then does it build the operation mode, which takes that final format, so this
 * order must stay. IsValid is the single entry for validation: it checks one section and returns
 * false with the first broken rule's message, or null on success. The registration number check
 * uses the owner tax ID and the factory ID.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using BrataFen.Annotations;
using BrataFen.Models.Attributes;
using BrataFen.Models.Types;

namespace BrataFen.Models.Settings
{
    /// <summary>
    /// Все данные о регистрации ККТ на сайте ФНС.
    /// </summary>
    public class RegistrationSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// _factoryId is written directly by the constructors and feeds the registration number
        /// checksum.
        /// </summary>
        private string _factoryId;
        private string _registrationId;
        private FiscalDocumentFormatType? _fiscalDocumentFormat;
        private FiscalDocumentFormatType? _deviceFiscalDocumentFormat;
        private FiscalDocumentFormatType? _storageFiscalDocumentFormat;
        private string _owner;
        private string _ownerFiscalId;
        private string _ownerEmail;
        private string _paymentsAddress;
        private string _paymentsPlace;
        private string _dataOperator;
        private string _dataOperatorFiscalId;
        private string _vendingMachineId;
        private TaxesAttributes _taxes;
        private AgentAttributes _agent;
        private OperationModeAttributes _operationMode;
        private ReRegistrationReasonAttributes _reRegistrationReason;
        private ReRegistrationLegacyReasonAttributes _reRegistrationLegacyReason;


        public string FactoryId
        {
            get => _factoryId;
            set
            {
                // Only FactoryId and the three format properties skip notification for an
                // unchanged value; the other setters raise PropertyChanged on every assignment.
                if (Equals(value, _factoryId))
                    return;

                _factoryId = value;
                OnPropertyChanged();
            }
        }

        public string RegistrationId
        {
            get => _registrationId;
            set
            {
                _registrationId = value;
                OnPropertyChanged();
            }
        }

        public FiscalDocumentFormatType? FiscalDocumentFormat
        {
            get => _fiscalDocumentFormat;
            set
            {
                if (value == _fiscalDocumentFormat)
                    return;

                _fiscalDocumentFormat = value;
                OnPropertyChanged();
            }
        }

        public FiscalDocumentFormatType? DeviceFiscalDocumentFormat
        {
            get => _deviceFiscalDocumentFormat;
            set
            {
                if (value == _deviceFiscalDocumentFormat)
                    return;

                _deviceFiscalDocumentFormat = value;
                OnPropertyChanged();
            }
        }

        public FiscalDocumentFormatType? StorageFiscalDocumentFormat
        {
            get => _storageFiscalDocumentFormat;
            set
            {
                if (value == _storageFiscalDocumentFormat)
                    return;

                _storageFiscalDocumentFormat = value;
                OnPropertyChanged();
            }
        }

        public string Owner
        {
            get => _owner;
            set
            {
                _owner = value;
                OnPropertyChanged();
            }
        }

        public string OwnerFiscalId
        {
            get => _ownerFiscalId;
            set
            {
                _ownerFiscalId = value;
                OnPropertyChanged();
            }
        }

        public string OwnerEmail
        {
            get => _ownerEmail;
            set
            {
                _ownerEmail = value;
                OnPropertyChanged();
            }
        }

        public string PaymentsAddress
        {
            get => _paymentsAddress;
            set
            {
                _paymentsAddress = value;
                OnPropertyChanged();
            }
        }

        public string PaymentsPlace
        {
            get => _paymentsPlace;
            set
            {
                _paymentsPlace = value;
                OnPropertyChanged();
            }
        }

        public string DataOperator
        {
            get => _dataOperator;
            set
            {
                _dataOperator = value;
                OnPropertyChanged();
            }
        }

        public string DataOperatorFiscalId
        {
            get => _dataOperatorFiscalId;
            set
            {
                _dataOperatorFiscalId = value;
                OnPropertyChanged();
            }
        }

        public string VendingMachineId
        {
            get => _vendingMachineId;
            set
            {
                _vendingMachineId = value;
                OnPropertyChanged();
                // VendingModeFlagTitle is computed from VendingMachineId, so bindings must also be
                // told that it changed, or a bound title would go stale.
                OnPropertyChanged(nameof(VendingModeFlagTitle));
            }
        }

        /// <summary>
        /// A blank ID gives the plain title; ID 42 gives the same title with "(авт. №42)" appended.
        /// </summary>
        public string VendingModeFlagTitle =>
            string.IsNullOrWhiteSpace(VendingMachineId)
                ? "Автоматический режим"
                : $"Автоматический режим (авт. №{VendingMachineId})";

        /// <summary>
        /// These comparisons are lifted over a nullable enum. When FiscalDocumentFormat is null,
        /// all three are false, so no agent, extended-mode or marking support is reported.
        /// </summary>
        public bool AreAgentAttributesSupported => FiscalDocumentFormat < FiscalDocumentFormatType.V1Point2;

        public bool AreExtendedOperationModesSupported => FiscalDocumentFormat >= FiscalDocumentFormatType.V1Point2;

        public bool IsMarkingSupported => FiscalDocumentFormat >= FiscalDocumentFormatType.V1Point2;


        public TaxesAttributes Taxes
        {
            get => _taxes;
            set
            {
                _taxes = value;
                OnPropertyChanged();
            }
        }

        public AgentAttributes Agent
        {
            get => _agent;
            set
            {
                _agent = value;
                OnPropertyChanged();
            }
        }

        public OperationModeAttributes OperationMode
        {
            get => _operationMode;
            set {
                _operationMode = value;
                OnPropertyChanged();
            }
        }

        public ReRegistrationReasonAttributes ReRegistrationReason
        {
            get => _reRegistrationReason;
            set
            {
                _reRegistrationReason = value;
                OnPropertyChanged();
            }
        }

        public ReRegistrationLegacyReasonAttributes ReRegistrationLegacyReason
        {
            get => _reRegistrationLegacyReason;
            set
            {
                _reRegistrationLegacyReason = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Builds new registration data with empty attribute objects and null formats; the
        /// PropertyChanged events raised here reach nobody, since no handler can be attached yet.
        /// </summary>
        public RegistrationSettings(string factoryId)
        {
            _factoryId = factoryId;
            Taxes = new TaxesAttributes();
            Agent = new AgentAttributes();
            OperationMode = new OperationModeAttributes();
            ReRegistrationReason = new ReRegistrationReasonAttributes();
            ReRegistrationLegacyReason = new ReRegistrationLegacyReasonAttributes();
        }

        public RegistrationSettings(string factoryId, XContainer xml)
        {
            _factoryId = factoryId;

            // Each text field takes the first matching element anywhere in the XML, or null when
            // it is absent.
            RegistrationId = xml.Descendants("p1037").FirstOrDefault()?.Value;
            Owner = xml.Descendants("p1048").FirstOrDefault()?.Value;
            OwnerFiscalId = xml.Descendants("p1018").FirstOrDefault()?.Value;
            OwnerEmail = xml.Descendants("p1117").FirstOrDefault()?.Value;
            PaymentsAddress = xml.Descendants("p1009").FirstOrDefault()?.Value;
            PaymentsPlace = xml.Descendants("p1187").FirstOrDefault()?.Value;
            DataOperator = xml.Descendants("p1046").FirstOrDefault()?.Value;
            DataOperatorFiscalId = xml.Descendants("p1017").FirstOrDefault()?.Value;
            VendingMachineId = xml.Descendants("p1036").FirstOrDefault()?.Value;

            // A missing numeric element counts as 0; text that is not an integer throws
            // FormatException.
            Agent = new AgentAttributes(int.Parse(xml.Descendants("p1057").FirstOrDefault()?.Value ?? "0"));
            Taxes = new TaxesAttributes(int.Parse(xml.Descendants("p1062").FirstOrDefault()?.Value ?? "0"));
            // Re-registration reasons are never read from the XML and start empty.
            ReRegistrationReason = new ReRegistrationReasonAttributes();
            ReRegistrationLegacyReason = new ReRegistrationLegacyReasonAttributes();

            // Enum.Parse accepts a member name or an integer string and throws ArgumentException
            // for any other text; an absent element leaves the format null until it is filled in
            // below.
            var fiscalDocFormat = xml.Descendants("p1209").FirstOrDefault()?.Value;
            if (fiscalDocFormat != null)
                FiscalDocumentFormat = (FiscalDocumentFormatType)Enum.Parse(typeof(FiscalDocumentFormatType), fiscalDocFormat);

            var fiscalDocDeviceFormat = xml.Descendants("p1189").FirstOrDefault()?.Value;
            if (fiscalDocDeviceFormat != null)
                DeviceFiscalDocumentFormat = (FiscalDocumentFormatType)Enum.Parse(typeof(FiscalDocumentFormatType),
                    fiscalDocDeviceFormat);

            var fiscalDocStorageFormat = xml.Descendants("p1190").FirstOrDefault()?.Value;
            if (fiscalDocStorageFormat != null)
                StorageFiscalDocumentFormat = (FiscalDocumentFormatType)Enum.Parse(typeof(FiscalDocumentFormatType),
                    fiscalDocStorageFormat);

            // старые прошивки имеют неопределенное значение ФФД или "0.0", что эквивалентно
            if (FiscalDocumentFormat == null || FiscalDocumentFormat == FiscalDocumentFormatType.Unknown)
            {
                // Takes the lower of the device and storage formats. For example, a device at
                // V1Point2 with an older storage format gets the storage one. If either is null,
                // the >= test is false and the device value is used, which may itself be null.
                FiscalDocumentFormat = DeviceFiscalDocumentFormat >= StorageFiscalDocumentFormat
                    ? StorageFiscalDocumentFormat
                    : DeviceFiscalDocumentFormat;

                Logger.Warning($"Используется автоматически определенная версия ФФД: {FiscalDocumentFormat}");
            }

            var extOperationMode = int.Parse(xml.Descendants("ExtWorkMode").FirstOrDefault()?.Value ?? "0");
            var operationMode = int.Parse(xml.Descendants("WorkMode").FirstOrDefault()?.Value ?? "0");

            // The extended mode byte goes above the base one: ExtWorkMode 1 and WorkMode 2 give (1
            // << 8) | 2 = 258.
            OperationMode = new OperationModeAttributes((extOperationMode << 8) | operationMode, FiscalDocumentFormat);
        }

        // методы, которые проверяют корректность данных до записи их в устройство
        #region validation

        public bool IsValid(RegistrationValidationType part, out string error)
        {
            // Main and OperationMode are checked here because they span several properties; the
            // other sections are checked by their own attribute objects. An unlisted value throws
            // instead of returning false.
            switch (part)
            {
                case RegistrationValidationType.Main:
                    return IsMainDataValid(out error);
                case RegistrationValidationType.Taxes:
                    return Taxes.IsValid(out error);
                case RegistrationValidationType.Agent:
                    return Agent.IsValid(out error);
                case RegistrationValidationType.OperationMode:
                    return IsOperationModeValid(out error);
                case RegistrationValidationType.ReRegistrationReason:
                    return ReRegistrationReason.IsValid(out error);
                case RegistrationValidationType.ReRegistrationLegacyReason:
                    return ReRegistrationLegacyReason.IsValid(out error);
                default:
                    throw new ArgumentOutOfRangeException(nameof(part), part, null);
            }
        }

        private bool IsMainDataValid(out string error)
        {
            // Rules run in a fixed order and the first failure wins. The owner tax ID is checked
            // for presence and format before IsRegistrationIdValid, which relies on it being
            // non-null.
            if (string.IsNullOrWhiteSpace(Owner))
            {
                error = "поле <Наименование пользователя> не может быть пустым";
                return false;
            }

            if (string.IsNullOrWhiteSpace(OwnerFiscalId))
            {
                error = "поле <ИНН пользователя> не может быть пустым";
                return false;
            }

            if (IsFiscalIdFormatInvalid(OwnerFiscalId))
            {
                error = "поле <ИНН пользователя> должно содержать 10 или 12 цифр";
                return false;
            }

            if (!IsRegistrationIdValid())
            {
                error = "некорректный формат поля <Регистрационный номер ККТ>";
                return false;
            }

            if (string.IsNullOrWhiteSpace(DataOperator))
            {
                error = "поле <Наименование ОФД> не может быть пустым";
                return false;
            }

            if (string.IsNullOrWhiteSpace(DataOperatorFiscalId))
            {
                error = "поле <ИНН ОФД> не может быть пустым";
                return false;
            }

            if (IsFiscalIdFormatInvalid(DataOperatorFiscalId))
            {
                error = "поле <ИНН ОФД> должно содержать 10 или 12 цифр";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Callers pass only non-blank strings. For example, a 10-digit ID passes, while an
        /// 11-digit ID or one with a dash fails.
        /// </summary>
        private static bool IsFiscalIdFormatInvalid(string fiscalId)
        {
            var validLengths = new[] { 10, 12 };
            return fiscalId.Any(c => !char.IsDigit(c)) || !validLengths.Contains(fiscalId.Length);
        }

        private unsafe bool IsRegistrationIdValid()
        {
            if (string.IsNullOrWhiteSpace(RegistrationId))
                return false;

            if (RegistrationId.Any(c => !char.IsDigit(c)))
                return false;

            // Padding to 16 digits splits the number into a 10-digit serial part and a 6-digit
            // check value. For example, "123" becomes "0000000000000123", giving serial
            // "0000000000" and check value 123. A check value above 65535 does not fit a ushort,
            // so TryParse fails.
            var registrationId = RegistrationId.PadLeft(16, '0');
            var serialNumber = registrationId.Substring(0, 10);
            if (!ushort.TryParse(registrationId.Substring(10, 6), out var verifyKey))
                return false;

            // The checksum input is the serial part, the owner tax ID padded to 12 and the factory
            // ID padded to 20: 42 characters when neither is longer.
            var fiscalId = OwnerFiscalId.PadLeft(12, '0');
            var factoryId = _factoryId.PadLeft(20, '0');

            var codeStr = serialNumber + fiscalId + factoryId;

            // расчет контрольной суммы
            var crc16 = (ushort)0xFFFF;
            // pCrc16 views the two bytes of crc16; on a little-endian machine index 1 is the high
            // byte, so each character is XORed into the top eight bits. This pointer is why the
            // method is unsafe.
            var pCrc16 = (byte*)&crc16;
            var bytesCount = codeStr.Length;
            var charIndex = 0;
            while (bytesCount-- != 0)
            {
                pCrc16[1] ^= Convert.ToByte(codeStr[charIndex++]);
                // Each character takes eight shift steps, starting from 0xFFFF. When the top bit
                // is set, the shifted value is XORed with 0x1021; the cast to ushort drops the bit
                // shifted out.
                for (var i = 8; i != 0; i--)
                {
                    crc16 = (ushort)((pCrc16[1] & 0x80) != 0 ? (crc16 << 1) ^ 0x1021 : (crc16 << 1));
                }
            }


            // The number is valid only when the 16-bit result equals the last six digits read as
            // an integer.
            return crc16 == verifyKey;
        }

        private bool IsOperationModeValid(out string error)
        {
            // Vending mode needs a machine number, and the printer flag is accepted only together
            // with vending mode.
            if (OperationMode.Vending == true && string.IsNullOrWhiteSpace(VendingMachineId))
            {
                error = "при использовании автоматического режима работы необходимо задать параметр <Номер автомата>";
                return false;
            }

            if (OperationMode.HasPrinter == true && OperationMode.Vending != true)
            {
                error = "использование флага установки принтера возможно только при автоматическом режиме работы";
                return false;
            }

            error = null;
            return true;
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Nothing is raised when no handler is attached; CallerMemberName supplies the calling
            // property's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Being static, it is initialized before any constructor uses it for the format warning.
        /// </summary>
        private static readonly Logger Logger = new Logger(typeof(RegistrationSettings));
    }
}
