/*
 * The register's GetVerKKT reply as XmlSerializer reads it: the firmware version.
 */
using System.Xml.Serialization;

namespace BrataFen.Models
{
    /// <summary>
    /// Данные о прошивке ККТ
    /// </summary>
    [XmlRoot("GetVerKKT")]
    public class FirmwareInfo
    {
        [XmlElement("Ver")]
        public string Version { get; set; }
    }
}
