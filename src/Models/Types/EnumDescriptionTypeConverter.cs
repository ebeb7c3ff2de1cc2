/*
 * The type converter named on the enums under Models/Types: a value converted to string gives the
 * text of its [Description] attribute, for the screens of the program that shows them.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace BrataFen.Models.Types
{
    /// <summary>
    /// Преобразует значение перечисления в текст его описания
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type) { }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // A value without a [Description] falls back to the plain enum conversion.
            if (destinationType == typeof(string) && value != null)
            {
                var description = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
                if (description != null)
                    return description.Description;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
