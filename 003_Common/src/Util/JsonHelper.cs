/*
 * Extension overloads that read one key of a JObject into a ref variable of a given type. The
 * string overload does the lookup and the conversion to text. Every other overload calls it and
 * then parses that text, so all of them share its handling of a null object, a missing key and a
 * JSON null. The target is written only after parsing succeeds.
 */
using System;
using System.Globalization;
using System.Security;
using Newtonsoft.Json.Linq;

namespace Common.Util
{
    /// <summary>
    /// Reads a value of a server reply into a field. A missing key, or a value that does not
    /// convert, leaves the field as it was; the result tells whether it was set.
    /// </summary>
    public static class JsonHelper
    {
        public static bool parseJObjectItem(this JObject obj, string key, ref string value)
        {
            // The JObject indexer gives null for an absent key, and obj?. covers a null object; a
            // JSON null arrives as a token of type Null.
            var token = obj?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }
            // Json.NET turns date-like strings into Date tokens by default, so they are written
            // back in the yyyyMMdd HH:mm:ss form that the DateTime overload expects.
            value = token.Type == JTokenType.Date ? ((DateTime)token).ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture) : token.ToString();
            return true;
        }

        public static bool parseJObjectItem(this JObject obj, string key, ref int value)
        {
            string text = null;
            int parsed;
            // A JSON 42 or "42" both give the text 42 and set value; 4.5 or 3000000000 fail
            // TryParse and leave value as it was.
            if (!parseJObjectItem(obj, key, ref text) || !int.TryParse(text, out parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }

        public static bool parseJObjectItem(this JObject obj, string key, ref long value)
        {
            string text = null;
            long parsed;
            if (!parseJObjectItem(obj, key, ref text) || !long.TryParse(text, out parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }

        public static bool parseJObjectItem(this JObject obj, string key, ref bool value)
        {
            string text = null;
            bool parsed;
            // bool.TryParse ignores case, so a JSON true (text "True") and "TRUE" both work; 1 or
            // "yes" leave value unchanged.
            if (!parseJObjectItem(obj, key, ref text) || !bool.TryParse(text, out parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }

        /// <summary>
        /// Dates come as yyyyMMdd HH:mm:ss.
        /// </summary>
        public static bool parseJObjectItem(this JObject obj, string key, ref DateTime value)
        {
            string text = null;
            // An empty string counts as not set here, unlike in the string and SecureString
            // overloads.
            if (!parseJObjectItem(obj, key, ref text) || string.IsNullOrEmpty(text))
            {
                return false;
            }
            value = Functions.ParseSettingsDateTime(text);
            return true;
        }

        public static bool parseJObjectItem(this JObject obj, string key, ref SecureString value)
        {
            string text = null;
            if (!parseJObjectItem(obj, key, ref text))
            {
                return false;
            }
            value = Security.ToSecureString(text);
            return true;
        }
    }
}
