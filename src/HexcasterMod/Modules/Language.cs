/*
 * Gives a language token its English text, through R2API's language support.
 */
using R2API;

namespace HexcasterMod.Modules
{
    public static class Language
    {
        public static void Add(string token, string text)
        {
            LanguageAPI.Add(token, text);
        }
    }
}
