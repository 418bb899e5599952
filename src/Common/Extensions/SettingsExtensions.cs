/*
 * Reads typed values from a Windows property set, such as app settings, by converting each stored
 * object with the invariant culture. Each method writes its ref argument only when the key exists,
 * so the caller's preset value acts as the default. Colors go through
 * Utilities.GetColorFromString.
 */
using System;
using Windows.UI;
using Windows.Foundation.Collections;
using System.Globalization;

namespace Obdera.Common.Extensions
{
    public static class SettingsExtensions
    {
        /// <summary>
        /// A missing key leaves output as it was. A stored value that cannot convert, such as a
        /// non-boolean string, makes Convert throw instead.
        /// </summary>
        public static void TryGetBool(this IPropertySet set, string key, ref bool output)
        {
            if (set.ContainsKey(key)) output = Convert.ToBoolean(set[key], CultureInfo.InvariantCulture);
        }

        public static void TryGetDouble(this IPropertySet set, string key, ref double output)
        {
            if (set.ContainsKey(key)) output = Convert.ToDouble(set[key], CultureInfo.InvariantCulture);
        }

        public static void TryGetString(this IPropertySet set, string key, ref string output)
        {
            if (set.ContainsKey(key)) output = Convert.ToString(set[key], CultureInfo.InvariantCulture);
        }

        public static void TryGetInt32(this IPropertySet set, string key, ref int output)
        {
            if (set.ContainsKey(key)) output = Convert.ToInt32(set[key], CultureInfo.InvariantCulture);
        }

        public static void TryGetColor(this IPropertySet set, string key, ref Color output)
        {
            if (set.ContainsKey(key)) output = Utilities.GetColorFromString(Convert.ToString(set[key], CultureInfo.InvariantCulture));
        }

        public static void TryGetFloat(this IPropertySet set, string key, ref float output)
        {
            if (set.ContainsKey(key)) output = Convert.ToSingle(set[key], CultureInfo.InvariantCulture);
        }
    }
}
