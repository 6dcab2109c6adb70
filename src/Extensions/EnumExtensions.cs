/*
 * Resolves an enum value to its Description attribute text, caching results per type and value in
 * a shared thread-safe dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;

namespace PluginInstance.Extensions
{
    public static class EnumExtensions
    {
        private static readonly ConcurrentDictionary<string, string> DisplayNameCache =
            new ConcurrentDictionary<string, string>();

        public static string DisplayName(this Enum value)
        {
            // Prefixing the type's full name keeps same-named members of different enums apart.
            var key = $"{value.GetType().FullName}.{value}";

            return DisplayNameCache.GetOrAdd(key, x =>
            {
                var attributes = (DescriptionAttribute[])value.GetType().GetTypeInfo().GetField(value.ToString())
                    .GetCustomAttributes(typeof(DescriptionAttribute), false);

                // Without a Description the member name itself is cached and returned.
                if (attributes.Length == 0)
                {
                    return value.ToString();
                }

                return attributes[0].Description;
            });
        }
    }
}
