/*
 * Picks the Spanish text when the game's selected language is Spanish, else English.
 */
namespace ResourcePins
{
    static class Lang
    {
        // English when the game is not in Spanish.
        internal static string T(string en, string es) =>
            Localization.instance?.GetSelectedLanguage() == "Spanish" ? es : en;
    }
}
