/*
 * The state of the stand-in register and its answers to the library's requests. It is not the
 * register's firmware: it keeps in memory the clock offset, the settings sections, the cashier,
 * the registration data, the fiscal storage and shift, the drawer, the documents and notices that
 * wait for the data and marking operators, the key renewal and the uploaded firmware images, and
 * answers each request from them. A request that the state forbids gets a nonzero RC (or a KKTRC
 * for the printer), an unknown one RC 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// Состояние заглушки ККТ и ответы на команды
    /// </summary>
    public class Register
    {
        private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        private const int UnknownCommand = 1, WrongState = 2, NoData = 8, WrongParameters = 9;

        private const string ReadyToRegister = "0x01", Fiscal = "0x03", PostFiscal = "0x07";

        // The elements that each RParam section reports; SetLan and Setup change them.
        private static readonly Dictionary<string, string[]> Sections = new Dictionary<string, string[]>
        {
            { "LAN", new[] { "TCPIP", "NetMask", "Gateway", "DNS", "PortKKT", "AddrOFD", "PortOFD", "TimeoutFN", "TimeoutOFD", "ExtOFDCl", "AddrOISM", "PortOISM", "AddrOKP", "PortOKP" } },
            { "DRAWER", new[] { "Pin", "PulseOn", "PulseOff" } },
            { "CHECK", new[] { "Round", "Line", "QR", "CUT" } },
            { "PRINT", new[] { "Model", "Font", "Paper" } },
            { "CASHIER", new[] { "NAME", "INN", "keep" } },
            { "REG", new[] { "p1013", "p1209", "p1189", "p1190" } },
        };

        // Operation mode elements of a registration in the bit order of WorkMode and ExtWorkMode.
        private static readonly string[] WorkModes = { "p1056", "p1002", "p1001", "p1109", "p1110", "p1108" };
        private static readonly string[] ExtWorkModes = { "p1207", "p1193", "p1126", "p1221", "p1290_4", "p1290_5", "p1290_6" };

        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>
        {
            { "TCPIP", "127.0.0.1" }, { "NetMask", "255.0.0.0" }, { "Gateway", "127.0.0.1" }, { "DNS", "127.0.0.1" }, { "PortKKT", "5555" },
            { "AddrOFD", "localhost" }, { "PortOFD", "7777" }, { "TimeoutFN", "60" }, { "TimeoutOFD", "30" }, { "ExtOFDCl", "0" },
            { "AddrOISM", "localhost" }, { "PortOISM", "7778" }, { "AddrOKP", "localhost" }, { "PortOKP", "7779" },
            { "Pin", "5" }, { "PulseOn", "100" }, { "PulseOff", "100" },
            { "Round", "0" }, { "Line", "1" }, { "QR", "1" }, { "CUT", "1" },
            { "Model", "1" }, { "Font", "0" }, { "Paper", "80" },
            { "NAME", "Кассир" }, { "INN", "" }, { "keep", "0" },
            { "p1013", "0000000001" }, { "p1209", "4" }, { "p1189", "4" }, { "p1190", "4" },
        };

        private readonly List<Document> _documents = new List<Document>();
        private readonly List<Document> _notices = new List<Document>();
        private readonly Dictionary<int, byte[]> _images = new Dictionary<int, byte[]>();
        private Dictionary<string, string> _registration = new Dictionary<string, string>();
        private TimeSpan _clockOffset;
        private string _phase = ReadyToRegister;
        private int _registrationsLeft = 30;
        private bool _shiftOpened, _drawerOpened, _readingDocument, _readingNotice;
        private int _documentNumber, _uploadIndex;
        private bool _keysNeeded = true, _keysRequested;
        private int _keysAnswers;

        public Register()
        {
            _notices.Add(new Document(1, Now, "Уведомление"));
        }

        /// <summary>
        /// Bytes of firmware that follow the last WriteFWBlock as raw chunks; the server takes
        /// them and hands the image to StoreImage.
        /// </summary>
        public int UploadLength { get; set; }

        private DateTime Now => DateTime.Now + _clockOffset;

        public void StoreImage(byte[] image)
        {
            _images[_uploadIndex] = image;
        }

        public XElement Handle(XDocument request)
        {
            var root = request.Root;
            try
            {
                return Answer(root);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is NullReferenceException || ex is OverflowException)
            {
                return Reply(root.Name.LocalName, WrongParameters);
            }
        }

        private XElement Answer(XElement request)
        {
            var name = request.Name.LocalName;
            switch (name)
            {
                case "GetDT":
                    return Reply(name, 0, new XAttribute("DT", Now.ToString(DateTimeFormat)));
                case "SetDT":
                    _clockOffset = DateTime.ParseExact((string)request.Attribute("DT"), DateTimeFormat, CultureInfo.InvariantCulture) - DateTime.Now;
                    return Reply(name);
                case "RParam":
                    var section = request.Element("SEC")?.Value ?? "";
                    if (!Sections.ContainsKey(section))
                        return Reply(name, WrongParameters);
                    var values = Sections[section].Select(x => new XElement(x, _parameters[x])).ToList();
                    if (section == "REG")
                        values.AddRange(_registration.Select(x => new XElement(x.Key, x.Value)));
                    return Reply(name, 0, values);
                case "SetLan":
                case "Setup":
                    return SetParameters(request);
                case "SetCashier":
                    _parameters["NAME"] = (string)request.Attribute("p1021") ?? "";
                    _parameters["INN"] = (string)request.Attribute("p1203") ?? "";
                    _parameters["keep"] = (string)request.Attribute("keep") ?? "0";
                    return Reply(name);
                case "RegKKT":
                case "ReRegKKT":
                    return StoreRegistration(request);
                case "GetFNSt":
                    // The fiscal storage number, the alert flags and the validity date are fixed
                    // values in this stub, so they never change with use. A real register reports
                    // these from its own fiscal storage. Only the phase, the shift state and the
                    // count of registrations left follow the stub's state.
                    return Reply(name, 0,
                        new XElement("p1041", "9999078900012345"),
                        new XElement("LPhase", _phase),
                        new XElement("AFlag", "0x00"),
                        new XElement("ShState", _shiftOpened ? 1 : 0),
                        new XElement("VALID", new XAttribute("THRU", "2030-12-31"), _registrationsLeft));
                case "ResetFN":
                    _phase = ReadyToRegister;
                    _shiftOpened = false;
                    return Reply(name);
                case "CloseFN":
                    if (_phase != Fiscal || _shiftOpened)
                        return Reply(name, WrongState);
                    _phase = PostFiscal;
                    return Reply(name);
                case "OpenShift":
                case "CloseShift":
                    var opening = name == "OpenShift";
                    if (_shiftOpened == opening || _phase != Fiscal)
                        return Reply(name, WrongState);
                    _shiftOpened = opening;
                    AddDocument(opening ? "Открытие смены" : "Закрытие смены");
                    return Reply(name);
                case "GetShStat":
                case "Print":
                case "PowerReset":
                case "UpdateFW":
                    return Reply(name);
                case "GetDocStat":
                    return Reply(name, 0, new XElement("DStat", "Закрыт"));
                case "OpenCdrw":
                    _drawerOpened = true;
                    return Reply(name);
                case "CntrlCdrw":
                    return Reply(name, 0, new XAttribute("DRAWER", _drawerOpened ? 1 : 0));
                case "GetPrnSt":
                    // Printer model 0 means no printer: the hardware code 1 says it is not connected.
                    // A sound printer gets no KKTRC, which the library reads as 0.
                    return Reply(name, 0, _parameters["Model"] == "0" ? new XAttribute("KKTRC", 1) : null);
                // The version is always 1.0.0 in this stub, even after an image is uploaded with
                // WriteFWBlock. A real register reports the firmware it runs.
                case "GetVerKKT":
                    return Reply(name, 0, new XElement("Ver", "1.0.0"));
                case "GetOFDSt":
                    return State(name, _documents, "p1097", "p1116", "p1098");
                case "GetMarkSt":
                    return State(name, _notices, "NoticeCount", "FirstNoticeNum", "FirstNoticeDT");
                case "CRdMsgOFD":
                case "SRdMsgOFD":
                case "RdBMsgOFD":
                case "ERdMsgOFD":
                    return Read(request, _documents, ref _readingDocument);
                case "CRdNotice":
                case "SRdNotice":
                case "RdBNotice":
                case "ERdNotice":
                    return Read(request, _notices, ref _readingNotice);
                case "WrRectOFD":
                    return Confirm(request, _documents);
                case "WrNotice":
                    return Confirm(request, _notices);
                case "GetInfoKeys":
                    if ((string)request.Attribute("Mod") == "1")
                        return Reply(name, 0, $"{_parameters["AddrOKP"]}:{_parameters["PortOKP"]}");
                    return Reply(name, 0, new XAttribute("NeedUpdate", _keysNeeded ? 1 : 0));
                case "GetReqOKP":
                    _keysRequested = true;
                    return Reply(name, 0, Hex(Encoding.ASCII.GetBytes($"OKP;{_parameters["p1013"]};{_keysAnswers + 1}")));
                case "WrAnsOKP":
                    return AnswerKeys(request);
                case "WriteFWBlock":
                    UploadLength = int.Parse((string)request.Attribute("LENGTH"));
                    _uploadIndex = int.Parse((string)request.Attribute("OFFSET"));
                    return Reply(name);
                case "ReadFWBlock":
                    return ReadImage(request);
                default:
                    return Reply(name, UnknownCommand);
            }
        }

        private static XElement Reply(string name, int code = 0, params object[] content)
        {
            return new XElement(name, new XAttribute("RC", code), content);
        }

        private static string Hex(IEnumerable<byte> bytes)
        {
            return string.Concat(bytes.Select(x => x.ToString("X2")));
        }

        private static byte[] FromHex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        private XElement SetParameters(XElement request)
        {
            foreach (var element in request.Elements())
            {
                var key = element.Name.LocalName == "KKTSerial" ? "p1013" : element.Name.LocalName;
                // Setup takes numeric codes only, as the register does.
                if (!_parameters.ContainsKey(key) || request.Name.LocalName == "Setup" && !element.Value.All(char.IsDigit))
                    return Reply(request.Name.LocalName, WrongParameters);
                _parameters[key] = element.Value;
            }

            return Reply(request.Name.LocalName);
        }

        /// <summary>
        /// Stores what RegKKT or ReRegKKT sent and reports it as REG does: taxes and agent as bit
        /// masks, operation modes as WorkMode and ExtWorkMode bits. ReRegKKT keeps the owner's
        /// INN and the registration number, which it does not send.
        /// </summary>
        private XElement StoreRegistration(XElement request)
        {
            var name = request.Name.LocalName;
            var first = name == "RegKKT";
            if (_phase != (first ? ReadyToRegister : Fiscal) || _registrationsLeft == 0)
                return Reply(name, WrongState);

            var registration = new Dictionary<string, string>();
            if (!first)
            {
                foreach (var key in new[] { "p1018", "p1037" }.Where(_registration.ContainsKey))
                    registration[key] = _registration[key];
            }

            int workMode = 0, extWorkMode = 0;
            foreach (var element in request.Elements())
            {
                var key = element.Name.LocalName;
                if (key == "p1062" || key == "p1057")
                    registration[key] = element.Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Aggregate(0, (mask, bit) => mask | 1 << int.Parse(bit)).ToString();
                else if (WorkModes.Contains(key))
                    workMode |= 1 << Array.IndexOf(WorkModes, key);
                else if (ExtWorkModes.Contains(key))
                    extWorkMode |= 1 << Array.IndexOf(ExtWorkModes, key);
                else if (key != "Reason")
                    registration[key] = element.Value;
            }

            registration["WorkMode"] = workMode.ToString();
            registration["ExtWorkMode"] = extWorkMode.ToString();
            _registration = registration;
            _phase = Fiscal;
            _registrationsLeft--;
            AddDocument(first ? "Отчет о регистрации" : "Отчет об изменении параметров регистрации");
            return Reply(name);
        }

        /// <summary>
        /// Each fiscal document waits for the data operator; its bytes are longer than one
        /// 200-byte block.
        /// </summary>
        private void AddDocument(string kind)
        {
            _documents.Add(new Document(++_documentNumber, Now, kind));
        }

        private static XElement State(string name, List<Document> queue, string count, string number, string time)
        {
            var content = new List<XElement> { new XElement(count, queue.Count) };
            if (queue.Count != 0)
            {
                content.Add(new XElement(number, queue[0].Number));
                content.Add(new XElement(time, queue[0].Time.ToString(DateTimeFormat)));
            }

            return Reply(name, 0, content);
        }

        /// <summary>
        /// Cancel, start, block and finish of reading the first waiting document or notice.
        /// </summary>
        private static XElement Read(XElement request, List<Document> queue, ref bool reading)
        {
            var name = request.Name.LocalName;
            switch (name.Substring(0, 3))
            {
                case "CRd":
                    reading = false;
                    return Reply(name);
                case "SRd":
                    if (queue.Count == 0)
                        return Reply(name, NoData);
                    reading = true;
                    return Reply(name, 0, new XAttribute("LENGTH", queue[0].Data.Length));
                case "ERd":
                    if (!reading)
                        return Reply(name, WrongState);
                    reading = false;
                    return Reply(name);
                default:
                    if (!reading)
                        return Reply(name, WrongState);
                    var length = int.Parse((string)request.Attribute("LENGTH"));
                    var offset = int.Parse((string)request.Attribute("OFFSET"));
                    if (length < 0 || offset < 0 || offset + length > queue[0].Data.Length)
                        return Reply(name, WrongParameters);
                    return Reply(name, 0, Hex(queue[0].Data.Skip(offset).Take(length)));
            }
        }

        /// <summary>
        /// The operator's receipt for the first waiting document or notice, which is then dropped.
        /// </summary>
        private static XElement Confirm(XElement request, List<Document> queue)
        {
            var name = request.Name.LocalName;
            if (queue.Count == 0)
                return Reply(name, NoData);
            if (FromHex(request.Value.Trim()).Length != int.Parse((string)request.Attribute("LENGTH")))
                return Reply(name, WrongParameters);
            queue.RemoveAt(0);
            return Reply(name);
        }

        /// <summary>
        /// A renewal takes two rounds of request and answer: the first answer gets RC 448 (done
        /// only in part), the second completes it.
        /// </summary>
        private XElement AnswerKeys(XElement request)
        {
            if (!_keysRequested || request.Value.Trim().Length == 0)
                return Reply("WrAnsOKP", WrongState);
            _keysRequested = false;
            if (++_keysAnswers < 2)
                return Reply("WrAnsOKP", 448);
            _keysAnswers = 0;
            _keysNeeded = false;
            return Reply("WrAnsOKP");
        }

        private XElement ReadImage(XElement request)
        {
            var length = int.Parse((string)request.Attribute("LENGTH"));
            var offset = int.Parse((string)request.Attribute("OFFSET"));
            if (!_images.TryGetValue(_uploadIndex, out var image))
                return Reply("ReadFWBlock", NoData);
            if (length < 0 || offset < 0 || offset + length > image.Length)
                return Reply("ReadFWBlock", WrongParameters);
            return Reply("ReadFWBlock", 0, Hex(image.Skip(offset).Take(length)));
        }

        /// <summary>
        /// A fiscal document or a notice: its number, date-time and bytes.
        /// </summary>
        private class Document
        {
            public Document(int number, DateTime time, string kind)
            {
                Number = number;
                Time = time;
                var header = Encoding.UTF8.GetBytes($"{kind};{number};{time.ToString(DateTimeFormat)};");
                Data = header.Concat(Enumerable.Range(0, 320 - header.Length).Select(i => (byte)(i ^ number))).ToArray();
            }

            public int Number { get; }

            public DateTime Time { get; }

            public byte[] Data { get; }
        }
    }
}
