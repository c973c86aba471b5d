using System;
using System.Globalization;
using System.Text;

namespace PWLib
{
    /// <summary>
    /// Number text that does not depend on the current culture, and string escaping for logs.
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// Parses a number in the invariant culture. Throws FormatException on text that is no
        /// number.
        /// </summary>
        public static double ParseDoubleStrict(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats a number in the invariant culture so that ParseDoubleStrict gives it back exactly.
        /// </summary>
        public static string FormatDoubleStrict(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Escapes backslashes, quotes and control characters as a Python string literal does,
        /// without adding the surrounding quotes.
        /// </summary>
        public static string ToPythonicEscapedString(this string text)
        {
            var result = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': result.Append("\\\\"); break;
                    case '"': result.Append("\\\""); break;
                    case '\'': result.Append("\\'"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\t': result.Append("\\t"); break;
                    default:
                        if (c < ' ' || c == '\x7f')
                        {
                            result.Append("\\x" + ((int)c).ToString("x2"));
                        }
                        else
                        {
                            result.Append(c);
                        }
                        break;
                }
            }
            return result.ToString();
        }
    }
}
