/*
 * Lifecycle states of the fiscal storage. XmlSerializer maps hex text such as "0x03" to the member
 * that carries that XmlEnum string, here Fiscal. Description holds the display text.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace BrataFen.Models.Settings
{
    public enum FiscalStorageState
    {
        [Description("Первичная настройка")]
        [XmlEnum("0x00")]
        Configuration,

        [Description("Готов к фискализации")]
        [XmlEnum("0x01")]
        ReadyToRegister,

        [Description("Фискальный")]
        [XmlEnum("0x03")]
        Fiscal,

        [Description("Пост-фискальный")]
        [XmlEnum("0x07")]
        PostFiscal,

        [Description("Архив закрыт")]
        [XmlEnum("0x0F")]
        Closed,
    }
}
