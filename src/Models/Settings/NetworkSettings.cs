/*
 * Reads a device's LAN settings from the first matching elements anywhere in an XML tree and
 * writes them back as a SetLan command document. The element names are the same in both
 * directions, so the constructor can read back the output of ToXDocument.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace BrataFen.Models.Settings
{
    public class NetworkSettings
    {
        public string Address { get; set; }

        public int Port { get; set; }

        public string SubnetMask { get; set; }

        public string GatewayAddress { get; set; }

        public string DnsAddress { get; set; }

        public NetworkSettings(XContainer xml)
        {
            Address = xml.Descendants("TCPIP").FirstOrDefault()?.Value;
            // A missing port becomes 0, while text that is not an integer throws FormatException.
            Port = int.Parse(xml.Descendants("PortKKT").FirstOrDefault()?.Value ?? "0");
            SubnetMask = xml.Descendants("NetMask").FirstOrDefault()?.Value;
            GatewayAddress = xml.Descendants("Gateway").FirstOrDefault()?.Value;
            DnsAddress = xml.Descendants("DNS").FirstOrDefault()?.Value;

            // Address, mask and gateway are required, and any missing one throws; DNS may stay
            // null.
            if (new[] { Address, SubnetMask, GatewayAddress }.Contains(null))
                throw new Exception("Не удалось получить сетевые настройки ККТ");
        }

        public XDocument ToXDocument()
        {
            var xml = new XDocument();

            // A null DnsAddress gives an empty DNS element, because XElement ignores null content.
            var command = new XElement("SetLan",
                new XElement("TCPIP", Address),
                new XElement("NetMask", SubnetMask),
                new XElement("PortKKT", Port),
                new XElement("DNS", DnsAddress),
                new XElement("Gateway", GatewayAddress)
            );

            xml.Add(command);

            return xml;
        }
    }
}
