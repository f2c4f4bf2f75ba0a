/*
 * Attaches a text description to enum fields and lets callers list every value of an enum paired
 * with its text. Each<T> takes the values from Enum.GetValues, finds each value's field by its
 * name through reflection, and yields that field's description.
 */
using System;

namespace FluentGrid.Attributes
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public class EnumDescriptionAttribute : Attribute
    {
        public EnumDescriptionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; private set; }
    }

    public static class EnumDescriptionAttributeHelper
    {
        public static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<T, string>> Each<T>() where T : struct
        {
            Type enumType = typeof(T);

            foreach (var v in System.Linq.Enumerable.Cast<T>(System.Enum.GetValues(typeof(T))))
            {
                // First throws InvalidOperationException if a field has no description attribute,
                // and because the method is an iterator this happens only when the caller reaches
                // that value.
                var attributeClass = (EnumDescriptionAttribute)System.Linq.Enumerable.First(enumType.GetField(v.ToString()).GetCustomAttributes(typeof(EnumDescriptionAttribute), false));

                yield return new System.Collections.Generic.KeyValuePair<T, string>(v, attributeClass.Description);
            }
        }
    }
}
