/*
 * The register's GetOFDSt reply as XmlSerializer reads it: how many fiscal documents wait for the
 * data operator, and the number and date-time of the first of them (tags 1097, 1116 and 1098).
 */
using System;
using System.Xml.Serialization;

namespace BrataFen.Models
{
    /// <summary>
    /// Состояние обмена с Оператором фискальных данных
    /// </summary>
    [XmlRoot("GetOFDSt")]
    public class DataOperatorExchangeState
    {
        [XmlElement("p1097")]
        public int Count { get; set; }

        [XmlElement("p1116")]
        public int FirstDocumentNumber { get; set; }

        [XmlElement("p1098")]
        public DateTime FirstDocumentDateTime { get; set; }
    }
}
