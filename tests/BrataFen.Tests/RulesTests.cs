/*
 * Tests of the rules that the commands rest on and that need no register: registration checks,
 * the attributes' request elements, result codes, the settings models' XML, the fiscal storage
 * reply, the enum texts and the saved connection options.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using BrataFen.Commands;
using BrataFen.Configuration;
using BrataFen.Models.Attributes;
using BrataFen.Models.Settings;
using BrataFen.Models.Types;
using BrataFen.Models.Types.Drawer;
using BrataFen.Models.Types.Printer;
using BrataFen.Models.Types.Receipt;
using Xunit;

namespace BrataFen.Tests
{
    /// <summary>
    /// These tests need no register connection; they call the validation, XML and serialization
    /// code directly and compare against fixed texts and values.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Registration data whose number passes the checksum for the owner's INN 7707083893 and
        /// the factory number 0000000001.
        /// </summary>
        internal static RegistrationSettings ValidRegistration()
        {
            // Every test that changes fields starts again from this method, so changes made in one
            // check do not carry into the next. Taxes gets one flag because an empty
            // TaxesAttributes fails its own check.
            return new RegistrationSettings("0000000001")
            {
                Owner = "ООО Ромашка",
                OwnerFiscalId = "7707083893",
                RegistrationId = "0000000001016870",
                DataOperator = "ОФД",
                DataOperatorFiscalId = "7704358518",
                PaymentsAddress = "Москва",
                Taxes = new TaxesAttributes(1),
            };
        }

        [Fact]
        public void MainDataPassesOnlyWithAValidRegistrationNumberAndInns()
        {
            var settings = ValidRegistration();
            // On success, IsValid returns true and leaves the error output null rather than an
            // empty string.
            Assert.True(settings.IsValid(RegistrationValidationType.Main, out var error));
            Assert.Null(error);

            // Only the last digit changes from 0 to 1, so the number no longer passes the checksum
            // and the format message is reported.
            settings.RegistrationId = "0000000001016871";
            Assert.False(settings.IsValid(RegistrationValidationType.Main, out error));
            Assert.Equal("некорректный формат поля <Регистрационный номер ККТ>", error);

            settings = ValidRegistration();
            // An 11-digit INN is rejected because only 10 or 12 digits are accepted.
            settings.OwnerFiscalId = "77070838931";
            Assert.False(settings.IsValid(RegistrationValidationType.Main, out error));
            Assert.Equal("поле <ИНН пользователя> должно содержать 10 или 12 цифр", error);

            settings = ValidRegistration();
            // A name made only of whitespace counts as empty, not just a null or zero-length one.
            settings.Owner = " ";
            Assert.False(settings.IsValid(RegistrationValidationType.Main, out error));
            Assert.Equal("поле <Наименование пользователя> не может быть пустым", error);
        }

        [Fact]
        public void OperationModeNeedsAMachineNumberForVendingAndVendingForThePrinter()
        {
            var settings = ValidRegistration();
            // Turning on vending without a VendingMachineId makes the operation-mode check fail
            // and name the machine-number field.
            settings.OperationMode.Vending = true;
            Assert.False(settings.IsValid(RegistrationValidationType.OperationMode, out var error));
            Assert.Contains("<Номер автомата>", error);

            settings.VendingMachineId = "42";
            // Once a machine number is set, a printer together with vending passes.
            settings.OperationMode.HasPrinter = true;
            Assert.True(settings.IsValid(RegistrationValidationType.OperationMode, out _));

            // With vending off, HasPrinter alone fails and the message refers to automatic mode.
            settings.OperationMode.Vending = false;
            Assert.False(settings.IsValid(RegistrationValidationType.OperationMode, out error));
            Assert.Contains("автоматическом режиме", error);
        }

        [Fact]
        public void ReRegistrationReasonsRejectConflictsBeforeEmptinessAndAgentAlwaysPasses()
        {
            var settings = ValidRegistration();
            // A fresh registration has no re-registration reasons, so both the current and the
            // legacy reason checks fail.
            Assert.False(settings.IsValid(RegistrationValidationType.ReRegistrationReason, out var error));
            Assert.Equal("необходимо выбрать хотя бы одну причину перерегистрации", error);
            Assert.False(settings.IsValid(RegistrationValidationType.ReRegistrationLegacyReason, out _));

            // Turning the internet mode both off and on is a conflict, and that message is
            // reported even though some reasons are chosen.
            settings.ReRegistrationReason.InternetModeTurnedOff = true;
            settings.ReRegistrationReason.InternetModeTurnedOn = true;
            Assert.False(settings.IsValid(RegistrationValidationType.ReRegistrationReason, out error));
            Assert.Equal("выбраны взаимоисключающие причины перерегистрации", error);

            settings.ReRegistrationReason.InternetModeTurnedOff = false;
            // With only InternetModeTurnedOn left and one legacy reason set, each reason set
            // passes its own check.
            settings.ReRegistrationLegacyReason.SettingsChanged = true;
            Assert.True(settings.IsValid(RegistrationValidationType.ReRegistrationReason, out _));
            Assert.True(settings.IsValid(RegistrationValidationType.ReRegistrationLegacyReason, out _));

            Assert.False(new TaxesAttributes().IsValid(out _));
            // The agent check passes even though no agent flag is set in this registration.
            Assert.True(settings.IsValid(RegistrationValidationType.Agent, out _));
        }

        [Fact]
        public void AttributesWriteTheirSetFlagsAsRequestElements()
        {
            // The request element lists the positions of the set bits, joined by commas: 0b100001
            // has bits 0 and 5 set, which gives "0,5". Empty taxes still write an element with no
            // text.
            Assert.Equal("<p1062>0,5</p1062>", new TaxesAttributes(0b100001).AsElements().Single().ToString());
            Assert.Equal("<p1062></p1062>", new TaxesAttributes().AsElements().Single().ToString());
            // Agent flags use the same position list, but with no flags set no element is written
            // at all.
            Assert.Equal("<p1057>0,6</p1057>", new AgentAttributes(0b1000001).AsElements().Single().ToString());
            Assert.Empty(new AgentAttributes().AsElements());

            // Bits 1, 11 and 12 give one element each under format 1.2. Under format 1.1, bit 12
            // does not turn on MarkedGoodsSales.
            var modes = new OperationModeAttributes(1 << 1 | 1 << 11 | 1 << 12, FiscalDocumentFormatType.V1Point2);
            Assert.Equal(new[] { "p1002", "p1221", "p1290_4" }, modes.AsElements().Select(x => x.Name.LocalName));
            Assert.False(new OperationModeAttributes(1 << 12, FiscalDocumentFormatType.V1Point1).MarkedGoodsSales);

            var reasons = new ReRegistrationReasonAttributes { OwnerRenamed = true, TaxesChanged = true, Other = true };
            // Reasons are written as codes, not bit positions. OwnerRenamed, TaxesChanged and
            // Other give 3, 8 and 32.
            Assert.Equal("<Reason>3,8,32</Reason>", reasons.AsElements().Single().ToString());
            var legacy = new ReRegistrationLegacyReasonAttributes { FiscalStorageReplaced = true, SettingsChanged = true };
            Assert.Equal("<Reason>1,4</Reason>", legacy.AsElements().Single().ToString());
        }

        [Fact]
        public void CheckResultCodeReportsTheProtocolCodeFirstThenTheDeviceCode()
        {
            // When both codes are zero and there is no error attribute, the call returns without
            // throwing.
            XDocument.Parse("<GetDT RC=\"0\" KKTRC=\"0\"/>").CheckResultCode();

            // When both codes are nonzero, the protocol code RC is reported and KKTRC is ignored.
            var protocol = Assert.Throws<Exception>(() => XDocument.Parse("<GetDT RC=\"2\" KKTRC=\"5\"/>").CheckResultCode());
            Assert.Equal("ККТ ответила ненулевым кодом ошибки протокола: 2 (Другое состояние ФН)", protocol.Message);

            var device = Assert.Throws<Exception>(() => XDocument.Parse("<GetDT RC=\"0\" KKTRC=\"5\"/>").CheckResultCode());
            Assert.Equal("ККТ ответила ненулевым кодом ошибки оборудования: 5 (Перегрев печатающей головки)", device.Message);

            // A code with no known text is still reported, with "неизвестная ошибка" as its
            // explanation.
            var unknown = Assert.Throws<Exception>(() => XDocument.Parse("<GetDT RC=\"99\"/>").CheckResultCode());
            Assert.EndsWith("99 (неизвестная ошибка)", unknown.Message);

            // An error attribute becomes the whole message, even when RC is zero.
            var text = Assert.Throws<Exception>(() => XDocument.Parse("<GetDT error=\"Нет связи\" RC=\"0\"/>").CheckResultCode());
            Assert.Equal("Нет связи", text.Message);

            // A reply with no result attributes at all is also treated as an error.
            Assert.Throws<Exception>(() => XDocument.Parse("<GetDT/>").CheckResultCode());
        }

        [Fact]
        public void SettingsModelsReadBackWhatTheyWrite()
        {
            var network = new NetworkSettings(XDocument.Parse("<a><TCPIP>10.0.0.2</TCPIP><NetMask>255.255.255.0</NetMask><Gateway>10.0.0.1</Gateway><PortKKT>5555</PortKKT></a>"));
            // Each settings model is read, written with ToXDocument and read again. A DNS address
            // that is missing from the input reads back as an empty string.
            var networkBack = new NetworkSettings(network.ToXDocument());
            Assert.Equal(("10.0.0.2", 5555, "255.255.255.0", "10.0.0.1", ""),
                (networkBack.Address, networkBack.Port, networkBack.SubnetMask, networkBack.GatewayAddress, networkBack.DnsAddress));
            // A network block with only an address, lacking mask, gateway and port, makes the
            // constructor throw.
            Assert.Throws<Exception>(() => new NetworkSettings(XDocument.Parse("<a><TCPIP>10.0.0.2</TCPIP></a>")));

            var dataOperator = new DataOperatorSettings(XDocument.Parse("<a><AddrOFD>ofd</AddrOFD><PortOFD>7777</PortOFD><TimeoutFN>60</TimeoutFN><TimeoutOFD>30</TimeoutOFD><ExtOFDCl>1</ExtOFDCl><AddrOISM>oism</AddrOISM><PortOISM>7778</PortOISM><AddrOKP>okp</AddrOKP><PortOKP>7779</PortOKP></a>"));
            // TimeoutFN and TimeoutOFD become the request and send delays, and ExtOFDCl 1 sets
            // TransportOverPos. Writing with true keeps the marking operator and key-update
            // endpoints.
            var withMarking = new DataOperatorSettings(dataOperator.ToXDocument(true));
            Assert.Equal(("ofd", 7777, 60, 30, true), (withMarking.Connection.EndPoint.Host, withMarking.Connection.EndPoint.Port,
                withMarking.Connection.MessageRequestDelay, withMarking.Connection.MessageSendDelay, withMarking.TransportOverPos));
            Assert.Equal(("oism", 7778, "okp", 7779), (withMarking.MarkingOperatorEndPoint.Host, withMarking.MarkingOperatorEndPoint.Port,
                withMarking.MarkingKeysUpdateEndPoint.Host, withMarking.MarkingKeysUpdateEndPoint.Port));
            // Writing with false gives five elements, fewer than the nine that were read, so part
            // of the data is left out.
            Assert.Equal(5, dataOperator.ToXDocument(false).Root.Elements().Count());

            // Pin 2 maps to Pin2, PulseOn to the front duration and PulseOff to the fall duration.
            var drawer = new DrawerSettings(new DrawerSettings(XDocument.Parse("<a><Pin>2</Pin><PulseOn>50</PulseOn><PulseOff>70</PulseOff></a>")).ToXDocument());
            Assert.Equal((PinType.Pin2, 50, 70), (drawer.Pin, drawer.PulseFrontDuration, drawer.PulseFallDuration));

            var receipt = new ReceiptSettings(new ReceiptSettings(XDocument.Parse("<a><Round>2</Round><Line>1</Line><QR>2</QR><CUT>1</CUT></a>")).ToXDocument());
            Assert.Equal((RoundingType.To50Pennies, LinePrintingType.Text, QrCodeAlignmentType.Right, true),
                (receipt.Rounding, receipt.LinePrinting, receipt.QrCodeAlignment, receipt.UseAutoCutter));

            // An element with no printer children falls back to the Epson model and 80 mm paper.
            var printer = new PrinterSettings(new PrinterSettings(XDocument.Parse("<a><Model>3</Model><Font>1</Font><Paper>57</Paper></a>")).ToXDocument());
            Assert.Equal((ModelType.Snbc, FontType.Small, PaperType.Paper57), (printer.Model, printer.Font, printer.Paper));
            var defaults = new PrinterSettings(new XDocument(new XElement("a")));
            Assert.Equal((ModelType.Epson, PaperType.Paper80), (defaults.Model, defaults.Paper));
        }

        [Fact]
        public void RegistrationSettingsReadTheRegisterReply()
        {
            // The device and storage formats are p1189 4 and p1190 3, and p1209 0 gives no usable
            // format. The lower of the two, 1.1, is taken.
            var settings = new RegistrationSettings("0000000001", XDocument.Parse(
                "<RParam><p1037>0000000001016870</p1037><p1048>ООО Ромашка</p1048><p1062>33</p1062><p1057>65</p1057>" +
                "<p1209>0</p1209><p1189>4</p1189><p1190>3</p1190><WorkMode>2</WorkMode><ExtWorkMode>16</ExtWorkMode></RParam>"));

            // An unknown document format takes the lower of the device's and the storage's.
            Assert.Equal(FiscalDocumentFormatType.V1Point1, settings.FiscalDocumentFormat);
            // p1062 33 is 0b100001, the same bits as in the element test, and reads back as
            // General and Patent.
            Assert.Equal((true, true), (settings.Taxes.General, settings.Taxes.Patent));
            Assert.Equal((true, true, false), (settings.Agent.BankPaymentAgent, settings.Agent.Agent, settings.Agent.Attorney));
            // WorkMode 2 sets Offline. MarkedGoodsSales stays false under format 1.1 even though
            // ExtWorkMode is present.
            Assert.Equal((true, false), (settings.OperationMode.Offline, settings.OperationMode.MarkedGoodsSales));
            Assert.True(settings.AreAgentAttributesSupported);

            // Without a document format element the same lower format is taken.
            var older = new RegistrationSettings("0000000001", XDocument.Parse("<RParam><p1189>4</p1189><p1190>4</p1190><WorkMode>2</WorkMode></RParam>"));
            // With both formats at 4 the result is 1.2, and marking is reported as supported.
            Assert.Equal((FiscalDocumentFormatType.V1Point2, true), (older.FiscalDocumentFormat, older.IsMarkingSupported));
        }

        [Fact]
        public void FiscalStorageSettingsDeserializeFromTheGetFnStReply()
        {
            var reply = "<GetFNSt RC=\"0\"><p1041>9999078900012345</p1041><LPhase>0x03</LPhase><AFlag>0x05</AFlag>" +
                        "<ShState>1</ShState><VALID THRU=\"2030-12-31\">28</VALID></GetFNSt>";
            // The GetFNSt reply is read by XmlSerializer, not by an XDocument constructor like the
            // other settings models.
            var storage = (FiscalStorageSettings)new XmlSerializer(typeof(FiscalStorageSettings)).Deserialize(new StringReader(reply));

            // The hex-written phase 0x03 gives the Fiscal state and IsActive, and ShState 1 means
            // the shift is open.
            Assert.Equal(FiscalStorageState.Fiscal, storage.State);
            Assert.True(storage.IsActive);
            Assert.True(storage.IsTestingOnly);
            Assert.True(storage.IsShiftOpened);
            // The alert flags print as their texts joined by a comma and a space.
            Assert.Equal("срочная замена ФН, хранилище почти заполнено", storage.Alerts.ToString());
            // The THRU attribute supplies the expiry date, and the element text 28 supplies the
            // number of registrations left.
            Assert.Equal(new DateTime(2030, 12, 31), storage.Validity.ValidUntil);
            Assert.Equal(28, storage.Validity.RegistrationsLeft);
        }

        [Fact]
        public void EnumsConvertToTheirDescriptions()
        {
            // The type converters return the enums' display texts instead of their member names.
            Assert.Equal("1.2", TypeDescriptor.GetConverter(typeof(FiscalDocumentFormatType)).ConvertToString(FiscalDocumentFormatType.V1Point2));
            Assert.Equal("57 мм", TypeDescriptor.GetConverter(typeof(PaperType)).ConvertToString(PaperType.Paper57));
        }

        [Fact]
        public void SavedConnectionOptionsWithoutTimeoutsLoadTheDefaults()
        {
            var serializer = new XmlSerializer(typeof(ConnectionOptions));
            // The saved XML has no timeout attributes, so the defaults of 500 and 10000 are
            // loaded.
            var options = (ConnectionOptions)serializer.Deserialize(new StringReader("<ConnectionOptions Type=\"Serial\" Path=\"/dev/ttyS0\"/>"));

            Assert.Equal((ConnectionType.Serial, "/dev/ttyS0", 500, 10000), (options.Type, options.Path, options.ConnectionTimeout, options.ResponseTimeout));

            var text = new StringWriter();
            // Writing back options that still hold the default timeouts leaves out every timeout
            // attribute.
            serializer.Serialize(text, options);
            Assert.DoesNotContain("Timeout", text.ToString());
        }
    }
}
