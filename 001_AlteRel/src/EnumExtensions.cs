/*
 * Returns an enum value's DescriptionAttribute text, or its name when it has none, and caches each
 * result in a thread-safe dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;

namespace AlteRel
{
    public static class EnumExtensions
    {
        private static readonly ConcurrentDictionary<string, string> DisplayNameCache = new ConcurrentDictionary<string, string>();

        public static string DisplayName(this Enum value)
        {
            // The key includes the enum's full type name, so members with the same name in
            // different enums get separate entries. Combined flags or undefined values find no
            // field and return their own text.
            string key = $"{value.GetType().FullName}.{value}";
            return DisplayNameCache.GetOrAdd(key, x =>
            {
                var fieldInfo = value.GetType().GetTypeInfo().GetField(value.ToString());
                if (fieldInfo == null) return value.ToString();
                var attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                return attributes.Length > 0 ? attributes[0].Description : value.ToString();
            });
        }
    }
}
