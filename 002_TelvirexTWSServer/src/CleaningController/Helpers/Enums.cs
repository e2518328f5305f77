/*
 * Returns an enum value's DescriptionAttribute text, or its name when it has none.
 */
using System;

namespace Telvirex.TWS.Server.TWS_GenericServices.Helpers
{
    public static class EnumExtensions
    {
        public static string GetEnumDescription(this Enum value)
        {
            try
            {
                var attribute = value.GetType()
                  .GetField(value.ToString())
                  .GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                  as System.ComponentModel.DescriptionAttribute[];

                return attribute != null && attribute.Length > 0
                    ? attribute[0].Description
                    : value.ToString();
            }
            catch
            {
                // Reached when reflection fails, e.g. a combined flags value has no single field,
                // so GetField returns null.
                return value.ToString();
            }
        }
    }
}
