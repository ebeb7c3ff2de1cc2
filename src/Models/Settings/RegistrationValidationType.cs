/*
 * Categories of registration data, as the member summaries name them. Members are numbered 0 to 5
 * in declaration order, so inserting one renumbers every member after it.
 */
namespace BrataFen.Models.Settings
{
    /// <summary>
    /// Регистрационные данные (сведения, подаваемые в ФНС во время регистрации ККТ, выдаются в ОФД, магазину выдается КиЗ) 
    /// </summary>
    public enum RegistrationValidationType
    {
        /// <summary>
        /// Основные
        /// </summary>
        Main,

        /// <summary>
        /// Системы налогообложения
        /// </summary>
        Taxes,

        /// <summary>
        /// Реализуемые товары (алкоголь, табак)
        /// </summary>
        Agent,

        /// <summary>
        /// Режим работы ККТ
        /// </summary>
        OperationMode,

        /// <summary>
        /// Основание для перерегистрации
        /// </summary>
        ReRegistrationReason,

        ReRegistrationLegacyReason,
    }
}
