/*
 * The cashier whose name and INN the register prints on its documents.
 */
namespace BrataFen.Models
{
    /// <summary>
    /// Кассир: имя, ИНН и признак постоянного хранения
    /// </summary>
    public class Cashier
    {
        public string Name { get; set; }

        public string FiscalId { get; set; }

        /// <summary>
        /// Keep the cashier after a restart of the register.
        /// </summary>
        public bool IsPermanent { get; set; }
    }
}
