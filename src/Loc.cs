namespace FlatHoe
{
    /// <summary>
    /// The language of the player's messages: Russian where the game is set to Russian, English otherwise.
    /// </summary>
    internal static class Loc
    {
        public static bool IsRussian => Localization.instance?.GetSelectedLanguage() == "Russian";
    }
}
