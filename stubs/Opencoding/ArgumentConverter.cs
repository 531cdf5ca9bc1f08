// Stand-in for the Opencoding dev console's common helpers (Opencoding.Commons): the converter of
// typed arguments that the command system uses.
using System;
using System.Globalization;

namespace Opencoding.Commons
{
    public static class ArgumentConverter
    {
        /// <summary>Converts a typed argument to int, float (invariant culture), bool (true/false/1/0) or string.</summary>
        public static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
            {
                value = text;
            }
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                value = i;
            }
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                value = f;
            }
            else if (type == typeof(bool))
            {
                string s = text.ToLowerInvariant();
                value = s == "true" || s == "1" ? true : s == "false" || s == "0" ? false : null;
            }
            return value != null;
        }

        public static string TypeName(Type type)
        {
            return type == typeof(int) ? "int" : type == typeof(float) ? "float" : type == typeof(bool) ? "bool" : type == typeof(string) ? "string" : type.Name;
        }
    }
}
