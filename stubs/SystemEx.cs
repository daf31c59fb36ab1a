/*
 * Stand-in for the maker's utility library WELNEVEL.SystemEx, which is not served: only the
 * members that the themes library calls, written from those calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;
using System.Text;

namespace WELNEVEL.SystemEx
{
    /// <summary>
    /// Reads an ini file in the given encoding; sections and keys match without regard to case.
    /// </summary>
    public class INIFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public INIFile(string file, Encoding encoding)
        {
            Dictionary<string, string> section = null;
            foreach (string rawLine in File.ReadAllLines(file, encoding))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!_sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        _sections[name] = section;
                    }
                    continue;
                }
                int equals = line.IndexOf('=');
                if (section != null && equals > 0)
                {
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string GetSetting(string section, string key)
        {
            return GetSetting(section, key, null);
        }

        public string GetSetting(string section, string key, string defaultValue)
        {
            Dictionary<string, string> values;
            string value;
            if (_sections.TryGetValue(section, out values) && values.TryGetValue(key, out value))
            {
                return value;
            }
            return defaultValue;
        }
    }
}

namespace WELNEVEL.SystemEx.Extension.StringExtensions
{
    public static class StringExtension
    {
        /// <summary>
        /// The text as a whole number, or defaultValue where it is none.
        /// </summary>
        public static int ParseInt(this string text, int defaultValue)
        {
            int value;
            return int.TryParse(text, out value) ? value : defaultValue;
        }
    }
}

namespace WELNEVEL
{
    /// <summary>
    /// Sits in a namespace that encloses the library's, so its classes find it without a using.
    /// </summary>
    public static class PropertyChangedExtension
    {
        /// <summary>
        /// Raises the event for the property that the lambda reads, with the object that it reads
        /// it from as sender; does nothing when no one listens.
        /// </summary>
        public static void Raise<T>(this PropertyChangedEventHandler handler, Expression<Func<T>> property)
        {
            if (handler == null)
            {
                return;
            }
            var member = (MemberExpression)property.Body;
            object sender = member.Expression == null ? null
                : Expression.Lambda<Func<object>>(Expression.Convert(member.Expression, typeof(object))).Compile()();
            handler(sender, new PropertyChangedEventArgs(member.Member.Name));
        }
    }
}
