// Stand-in for the game's (RoR2) language table: token lookup over the tokens LanguageAPI adds.
using System.Collections.Generic;

namespace RoR2
{
    public static partial class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // The token's text, or the token itself when unknown.
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
    }
}
