/*
 * The register's GetMarkSt reply as XmlSerializer reads it: how many notices wait for the marking
 * operator, and the number and date-time of the first of them.
 */
using System;
using System.Xml.Serialization;

namespace BrataFen.Models
{
    /// <summary>
    /// Состояние обмена с Оператором ИС мониторинга
    /// </summary>
    [XmlRoot("GetMarkSt")]
    public class MarkingOperatorState
    {
        [XmlElement("NoticeCount")]
        public int Count { get; set; }

        [XmlElement("FirstNoticeNum")]
        public int FirstNoticeNumber { get; set; }

        [XmlElement("FirstNoticeDT")]
        public DateTime FirstNoticeDateTime { get; set; }
    }
}
