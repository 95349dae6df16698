/*
 * Builds a one-line text dump of an object's public instance properties by reflection. It uses the
 * runtime type, so properties of derived types appear too. Each property becomes format applied to
 * its name and value, and the parts are joined by separator. Array properties are expanded element
 * by element.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Misaria.Norterel.Fido2.Utils.Object
{
    internal static class InnerObjectExtensions
    {
        private const string DefaultSeparator = ",";
        private const string DefaultFormat = "{0}:{1}";

        public static string ToStringProperties<T>(this T obj, string separator = DefaultSeparator, string format = DefaultFormat, string[] excludePropNames = null)
        {
            if (obj == null)
            {
                return null;
            }
            // Only readable properties are listed, minus any names in excludePropNames. The order
            // follows GetProperties, which .NET does not guarantee.
            var props = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(c => c.CanRead && (excludePropNames == null || !excludePropNames.Contains(c.Name)));
            var vals = new System.Collections.Generic.List<string>();
            foreach (var prop in props)
            {
                if (prop.PropertyType.IsArray)
                {
                    var arrayObj = prop.GetValue(obj, null);
                    if (arrayObj != null)
                    {
                        var sb = new StringBuilder();
                        // Elements are joined with the same separator as the properties, wrapped
                        // in brackets, and null elements are shown as "(null)". With the defaults,
                        // Name "a" and Ids {1, 2} give "Name:a,Ids:[1,2]".
                        foreach (var val in (Array)arrayObj)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(separator);
                            }
                            sb.Append(val?.ToString() ?? "(null)");
                        }
                        vals.Add(string.Format(format, prop.Name, "[" + sb.ToString() + "]"));
                    }
                    else
                    {
                        vals.Add(string.Format(format, prop.Name, "(null)"));
                    }
                }
                else
                {
                    // Non-array values go through string.Format and so print via their own
                    // ToString; a null value prints as "(null)".
                    vals.Add(string.Format(format, prop.Name, prop.GetValue(obj, null) ?? "(null)"));
                }
            }
            return string.Join(separator, vals);
        }
    }
}
