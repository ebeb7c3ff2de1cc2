/*
 * Kinds of device connection; XML serialization writes them as Network and Serial.
 */
using System.Xml.Serialization;

namespace BrataFen.Configuration
{
    public enum ConnectionType
    {
        [XmlEnum]
        Network,

        [XmlEnum]
        Serial
    }
}
