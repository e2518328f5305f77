using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TWS_Models.Extensions
{
    public static class CExtensions
    {
        /// <summary>default(T) of the type: 0, false, the enum's 0 value, or null.</summary>
        public static object GetDefaultValue(this Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

        /// <summary>True when the text is a JSON object or array.</summary>
        public static bool IsValidJson(this string text)
        {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text) || !(text.StartsWith("{") && text.EndsWith("}") || text.StartsWith("[") && text.EndsWith("]")))
                return false;
            try
            {
                JToken.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
