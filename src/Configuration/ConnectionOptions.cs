/*
 * Holds connection options that XmlSerializer stores as attributes, plus fields that are never
 * serialized. It also builds a data-operator endpoint and two delays from device XML, substituting
 * defaults for absent elements.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using BrataFen.Models;

namespace BrataFen.Configuration
{
    [System.Serializable]
    public class ConnectionOptions
    {
        [XmlAttribute]
        public int Id { get; set; }

        [XmlAttribute]
        public ConnectionType Type { get; set; }
        
        [XmlAttribute]
        public string Path { get; set; }

        [XmlAttribute]
        public bool ReleasePort { get; set; }

        /// <summary>
        /// XmlSerializer omits an attribute equal to its DefaultValue, and the initializer restores
        /// that same value on read, so absent timeouts load as 500 and 10000.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(500)]
        public int ConnectionTimeout { get; set; } = 500;

        [XmlAttribute]
        [DefaultValue(10000)]
        public int ResponseTimeout { get; set; } = 10000;

        [XmlAttribute]
        public bool AutoInit { get; set; }

        [XmlAttribute]
        public bool TryOtherPorts { get; set; }

        [XmlAttribute]
        public string LegacyConfigurationPath { get; set; }

        [XmlAttribute]
        public string StatusExportPath { get; set; }

        /// <summary>
        /// XmlIgnore keeps these two out of saved options; DataOperatorConnections stays null
        /// unless assigned.
        /// </summary>
        [XmlIgnore]
        public bool UseService { get; set; }

        [XmlIgnore]
        public List<DataOperatorConnection> DataOperatorConnections { get; set; }
    }

    public class DataOperatorConnection
    {
        public SimpleEndPoint EndPoint { get; set; } = new SimpleEndPoint();

        public int MessageRequestDelay { get; set; }
        public int MessageSendDelay { get; set; }

        /// <summary>
        /// A missing host becomes an empty string and missing numbers become 0. The initializer
        /// creates EndPoint before this body runs, so Host and Port can be set directly.
        /// </summary>
        public DataOperatorConnection(System.Xml.Linq.XContainer xml)
        {
            EndPoint.Host = xml.Descendants("AddrOFD").FirstOrDefault()?.Value ?? "";
            EndPoint.Port = int.Parse(xml.Descendants("PortOFD").FirstOrDefault()?.Value ?? "0");

            MessageRequestDelay = int.Parse(xml.Descendants("TimeoutFN").FirstOrDefault()?.Value ?? "0");
            MessageSendDelay = int.Parse(xml.Descendants("TimeoutOFD").FirstOrDefault()?.Value ?? "0");
        }

        public DataOperatorConnection() { }
    }
}
