/*
 * The token names the game gives an achievement from its identifier, so its name and description
 * can be given text before the achievement exists.
 */
namespace HexcasterMod.Modules
{
    public static class Tokens
    {
        // e.g. "PELBELIA_HEXCASTER_masteryAchievement" -> "ACHIEVEMENT_PELBELIA_HEXCASTER_MASTERYACHIEVEMENT_NAME"
        public static string GetAchievementNameToken(string identifier)
        {
            return $"ACHIEVEMENT_{identifier.ToUpperInvariant()}_NAME";
        }

        public static string GetAchievementDescriptionToken(string identifier)
        {
            return $"ACHIEVEMENT_{identifier.ToUpperInvariant()}_DESCRIPTION";
        }
    }
}
