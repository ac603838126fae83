// Stand-in for the mod loader's value <-> text conversion (BepInEx.Configuration.TomlTypeConverter).
// Written from the plug-in's calls. Handles bool, int, float, double, string and every enum
// (UnityEngine.KeyCode included); text that does not parse throws FormatException or
// ArgumentException, an unsupported type throws ArgumentException.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static bool CanConvert(Type type) =>
            type != null && (type == typeof(bool) || type == typeof(int) || type == typeof(float)
                             || type == typeof(double) || type == typeof(string) || type.IsEnum);

        public static string ConvertToString(object value, Type valueType)
        {
            Require(valueType);
            if (valueType == typeof(string)) return Escape((string)value ?? string.Empty);
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return ((int)value).ToString(Invariant);
            // "R" keeps the shortest text that reads back to the same number, e.g. 0.25 or 75.
            if (valueType == typeof(float)) return ((float)value).ToString("R", Invariant);
            if (valueType == typeof(double)) return ((double)value).ToString("R", Invariant);
            return value.ToString(); // enum: the member name(s)
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static object ConvertToValue(string value, Type valueType)
        {
            Require(valueType);
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, Invariant);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, Invariant);
            if (valueType == typeof(double)) return double.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, Invariant);

            // Enum: member names, case-insensitive. Numbers that name no member are refused.
            object result = Enum.Parse(valueType, value, true);
            if (!valueType.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(valueType, result))
                throw new ArgumentException("'" + value + "' is not a member of " + valueType.Name);
            return result;
        }

        private static void Require(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (!CanConvert(valueType)) throw new ArgumentException("No converter for type " + valueType.FullName, nameof(valueType));
        }

        // A string stays on one line: backslash, newline, carriage return and tab become \\ \n \r \t.
        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char next = text[++i];
                switch (next)
                {
                    case '\\': sb.Append('\\'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append('\\').Append(next); break; // unknown escape: kept as written
                }
            }
            return sb.ToString();
        }
    }
}
