using System.Text.RegularExpressions;
using Localization;

namespace JalteTia.Geo
{
    /// <summary>
    /// Source of the maps key held in the program's string table. The key
    /// travels with every maps request.
    /// </summary>
    public static partial class UmbrellaMapsKey
    {
        /// <summary>The built-in key, or null while it is empty.</summary>
        public static string? Value
        {
            get
            {
                string? value = null;
                ReadSetting(ref value);
                // An empty string table entry counts as no key.
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }

        /// <summary>True once a key is available.</summary>
        public static bool IsAvailable => Value is not null;

        /// <summary>Pick the typed key when there is one, else the built-in key.</summary>
        public static string? Choose(string? userKey)
        {
            // A whitespace-only typed key is treated as absent and the built-in key is used.
            return string.IsNullOrWhiteSpace(userKey) ? Value : userKey;
        }

        /// <summary>A maps keys shape: 39 characters starting with AIza.</summary>
        public static bool IsKeyShaped(string? text)
        {
            // Checks only the shape: AIza plus 35 letters, digits, underscores or hyphens makes 39
            // characters; a matching key may still be rejected by the service.
            return text is not null && KeyShape().IsMatch(text);
        }

        [GeneratedRegex("^AIza[0-9A-Za-z_\\-]{35}$")]
        private static partial Regex KeyShape();

        /// <summary>Read the maps key from the string table.</summary>
        private static void ReadSetting(ref string? value)
        {
            value = StringTable.GetString143();
        }
    }
}
