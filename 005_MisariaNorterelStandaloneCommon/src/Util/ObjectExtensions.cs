/*
 * Formats an object's public instance properties as name and value pairs joined by a separator;
 * OperationEventLogUtils uses it to list parameters.
 */
using System.Linq;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class ObjectExtensions
    {
        private const string DefaultSeparator = ",";
        private const string DefaultFormat = "{0}:{1}";

        public static string ToStringProperties<T>(this T obj,
            string separator = DefaultSeparator, string format = DefaultFormat, string[] excludePropNames = null)
        {
            if (obj == null)
            {
                return null;
            }

            // Uses the runtime type, not T, and lists readable properties in the order reflection
            // returns them; a null value prints as "(null)", so {Name="a", Size=null} gives
            // "Name:a,Size:(null)".
            return string.Join(separator, obj.GetType()
                .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(c => c.CanRead)
                .Where(c => excludePropNames == null || !excludePropNames.Contains(c.Name))
                .Select(c => string.Format(format, c.Name, c.GetValue(obj, null) ?? "(null)")) ?? new string[] { })
                ;
        }
    }
}
