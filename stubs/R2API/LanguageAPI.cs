// Stand-in for R2API's LanguageAPI: adds tokens to the game's language table.
namespace R2API
{
    public static partial class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.strings[key] = value;
    }
}
