using System;
using System.Linq;
using System.Reflection;

namespace Quatenix
{
    public static class Helpers
    {
        /// <summary>
        /// Parses hexadecimal numbers written with a trailing 'h' and separated by blanks, e.g.
        /// "01bh 00dh" gives 1B 0D.
        /// </summary>
        public static byte[] ToHexVector(string hexNumbers)
        {
            return hexNumbers.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => Convert.ToByte(n.TrimEnd('h', 'H'), 16))
                .ToArray();
        }

        /// <summary>
        /// Reads a non-public instance property, searching the base classes too.
        /// </summary>
        public static T GetPrivatePropertyValue<T>(object obj, string propertyName)
        {
            for (var type = obj.GetType(); type != null; type = type.BaseType)
            {
                var property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (property != null)
                    return (T)property.GetValue(obj, null);
            }
            throw new ArgumentOutOfRangeException("propertyName", string.Format("Property {0} was not found in type {1}.", propertyName, obj.GetType()));
        }

        /// <summary>
        /// Upper-case hex digits without separators, e.g. 1B 0D gives "1B0D".
        /// </summary>
        public static string Vector2HexstringSimple(this byte[] data)
        {
            return data == null ? "" : BitConverter.ToString(data).Replace("-", "");
        }
    }
}
