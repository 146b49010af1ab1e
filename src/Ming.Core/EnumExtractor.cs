/*
 * Reads text from an enum member's attributes: GetEnumTips returns the EnumTips text, GetEnumDesc
 * the Description text, and both fall back to the member's name.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace EvmeTor.Ming.Core
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumTipsAttribute : Attribute
    {
        public string Tips { get; }

        public EnumTipsAttribute(string tips)
        {
            Tips = tips;
        }
    }

    public static class EnumExtractor
    {
        public static string GetEnumTips(Enum e)
        {
            return GetAttribute<EnumTipsAttribute>(e)?.Tips ?? e.ToString();
        }

        public static string GetEnumDesc(Enum e)
        {
            return GetAttribute<DescriptionAttribute>(e)?.Description ?? e.ToString();
        }

        private static T GetAttribute<T>(Enum e) where T : Attribute
        {
            // Looks up the field named by ToString; for an unnamed value such as (ServiceStatus)5,
            // ToString gives "5", no field matches and the callers fall back to "5".
            return e.GetType().GetField(e.ToString())?.GetCustomAttribute<T>();
        }
    }
}
