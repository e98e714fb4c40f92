/*
 * Builds the hero's display text by calling Language.Add for many pairs. Each pair is a key made
 * from one shared prefix plus a suffix, with its string. Most ability descriptions interpolate
 * values from HexcasterStaticValues, so their numbers follow the balance class, and coefficients
 * are multiplied by 100 to read as percentages. A few strings are plain literals whose numbers
 * must be edited here by hand. Init only forwards to AddHexcasterTokens.
 */
using HexcasterMod.Modules;
using System;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterTokens
    {
        public static void Init()
        {
            AddHexcasterTokens();
        }

        public static void AddHexcasterTokens()
        {
            // Every key below starts with this prefix. For example, prefix + "masteryAchievement"
            // gives exactly the base string that HexcasterUnlockables passes to
            // Tokens.GetAchievementNameToken, so changing the prefix here alone would make the two
            // differ.
            string prefix = "PELBELIA_HEXCASTER_";

            // Built with + concatenation. Each tip ends with two Environment.NewLine, which leaves
            // a blank line between tips and after the last one. Environment.NewLine is "\r\n" on
            // Windows and "\n" elsewhere.
            string desc =   $"Hexcaster is a duelist bound to a patron in the dark, mixing short sword work with eldritch magic."
                          + "<color=#CCD3E0>" + Environment.NewLine + Environment.NewLine
                          + "< ! > Sword is a good all-rounder while Boxing Gloves are better for laying a beatdown on more powerful foes." + Environment.NewLine + Environment.NewLine
                          + "< ! > Pistol is a powerful anti air, with its low cooldown and high damage." + Environment.NewLine + Environment.NewLine
                          + "< ! > Roll has a lingering armor buff that helps to use it aggressively." + Environment.NewLine + Environment.NewLine
                          + "< ! > Bomb can be used to wipe crowds with ease." + Environment.NewLine + Environment.NewLine;
                          
            string outro = "..and so he left, his pact fulfilled.";
            string outroFailure = "..and so he vanished, his soul claimed by his patron.";

            // Each key is prefix plus suffix, for example "PELBELIA_HEXCASTER_NAME".
            Language.Add(prefix + "NAME", "Hexcaster");
            Language.Add(prefix + "DESCRIPTION", desc);
            Language.Add(prefix + "SUBTITLE", "Pact of the Blade");
            Language.Add(prefix + "LORE", "sample lore");
            Language.Add(prefix + "OUTRO_FLAVOR", outro);
            Language.Add(prefix + "OUTRO_FAILURE", outroFailure);
            Language.Add(prefix + "MASTERY_SKIN_NAME", "Alternate");

            //Passive
            Language.Add(prefix + "PASSIVE_NAME", "Hex & Patron");
            // Plain concatenation with no interpolation, so no balance number feeds into this
            // text.
            Language.Add(prefix + "PASSIVE_DESCRIPTION", "Your sweeping slash, <style=cIsDamage>Eldritch Blast</style> and <style=cIsDamage>Hexblade's Curse</style> <style=cIsUtility>Hex</style> enemies. "
                + "Hexed enemies that die rise as <style=cIsUtility>Accursed Specters</style> that fight for you. Hitting and killing hexed enemies fills <style=cIsDamage>Patron's Favor</style>; "
                + "when it's full, your <style=cIsDamage>Patron</style> manifests and <style=cIsUtility>consumes your specters</style> "
                + "to grow stronger.");

            // This one token holds two keyword entries, Accursed Specter and Patron, separated by
            // a blank line. It takes specterStatFraction 0.5 as 50%, patronDamageCoefficient 6 as
            // 600% damage, and patronDamagePerSpecter 0.25 as +25% damage.
            Language.Add(prefix + "KEYWORD_PATRON", $"<style=cKeywordName>Accursed Specter</style><style=cSub>A ghostly copy of a slain hexed enemy with {100f * HexcasterStaticValues.specterStatFraction}% of its health and damage, for {HexcasterStaticValues.specterDuration} seconds. Up to {HexcasterStaticValues.specterMax} at once.</style>" + Environment.NewLine + Environment.NewLine
                + $"<style=cKeywordName>Patron</style><style=cSub>A giant cursed blade that strikes nearby enemies for <style=cIsDamage>{100f * HexcasterStaticValues.patronDamageCoefficient}% damage</style>, hexed ones first, for {HexcasterStaticValues.patronDuration} seconds, roaming the battlefield. Every hexed kill keeps it around longer. "
                + $"Each specter it consumes adds <style=cIsDamage>+{100f * HexcasterStaticValues.patronDamagePerSpecter}% damage</style> and {HexcasterStaticValues.patronDurationPerSpecter}s. While it's out, Eldritch Blast fires {HexcasterStaticValues.patronExtraBlastBeams} extra bolts.</style>");
            // hexDamageBonus 0.15 times 100 gives 15, shown as +15% damage.
            Language.Add(prefix + "KEYWORD_HEX", $"<style=cKeywordName>Hex</style><style=cSub>Takes +{100f * HexcasterStaticValues.hexDamageBonus}% damage from you. Eldritch Blast homes in on it. On death, heals you and jumps to a nearby enemy.</style>");

            //Primary
            Language.Add(prefix + "PRIMARY_RAPIER_NAME", "Pact Blade");
            // Two interpolated pieces: rapierDamageCoefficient 1.6 becomes 160% for the chops, and
            // sweepDamageCoefficient 4.5 becomes 450% for the sweep. rapierHexExtend is mentioned
            // in words only, with no number.
            Language.Add(prefix + "PRIMARY_RAPIER_DESCRIPTION", $"<style=cIsUtility>Agile.</style>" +
                $"Chop twice for <style=cIsDamage>{100f * HexcasterStaticValues.rapierDamageCoefficient}% damage</style>, then unleash a huge <style=cIsUtility>sweeping slash</style> for <style=cIsDamage>{100f * HexcasterStaticValues.sweepDamageCoefficient}% damage</style> that <style=cIsUtility>Hexes</style> everything it hits. Each hit on a hexed enemy <style=cIsUtility>extends its Hex</style>.");

            Language.Add(prefix + "PRIMARY_SLASH_NAME", "Sword");
            // swordDamageCoefficient 2.8 shows as 280% damage.
            Language.Add(prefix + "PRIMARY_SLASH_DESCRIPTION", $"<style=cIsUtility>Agile.</style>" +
                $"Swing forward for <style=cIsDamage>{100f * HexcasterStaticValues.swordDamageCoefficient}% damage</style>.");

            //Secondary
            Language.Add(prefix + "SECONDARY_BLAST_NAME", "Eldritch Blast");
            // eldritchBlastDamageCoefficient 4 shows as 400% damage.
            Language.Add(prefix + "SECONDARY_BLAST_DESCRIPTION", $"<style=cIsUtility>Agile.</style>" +
                $"Fire a bolt of force for <style=cIsDamage>{100f * HexcasterStaticValues.eldritchBlastDamageCoefficient}% damage</style>. <style=cIsUtility>Homes in on <style=cIsUtility>Hexed</style> enemies and <style=cIsUtility>Hexes</style> what it hits.</style>");

            //Special
            Language.Add(prefix + "SPECIAL_CURSE_NAME", "Hexblade's Curse");
            // Three interpolated pieces joined with +. curseRadius 20 shows as 20m,
            // curseDamageCoefficient 3 as 300%, curseBrandDuration as 6 seconds,
            // curseWitherDuration as 8 seconds, and curseWitherDamagePerSecond 0.6 as 60% per
            // second.
            Language.Add(prefix + "SPECIAL_CURSE_DESCRIPTION", $"Unleash your patron's curse in a {HexcasterStaticValues.curseRadius}m burst for <style=cIsDamage>{100f * HexcasterStaticValues.curseDamageCoefficient}% damage</style>, " +
                $"<style=cIsUtility>Hexing</style> every enemy it hits. Then become <style=cIsUtility>Cursebranded</style> for {HexcasterStaticValues.curseBrandDuration} seconds. " +
                $"For {HexcasterStaticValues.curseWitherDuration} seconds, hexed enemies near you <style=cIsDamage>wither</style> for <style=cIsDamage>{100f * HexcasterStaticValues.curseWitherDamagePerSecond}% damage per second</style>.");

            // curseBrandSpreadCount is an int, so the text reads 3 enemies.
            Language.Add(prefix + "KEYWORD_CURSEBRAND", $"<style=cKeywordName>Cursebrand</style><style=cSub>Every hit you land <style=cIsUtility>Hexes</style>. Hexed enemies that die pass their Hex on to <style=cIsUtility>{HexcasterStaticValues.curseBrandSpreadCount} enemies</style> instead of one.</style>");

            Language.Add(prefix + "SPECIAL_HADAR_NAME", "Arms of Hadar");
            // hadarInitialDamageCoefficient 2 shows as 200%, hadarLashDamageCoefficient 1.2 as
            // 120%, and hadarRadius as 15m. hadarInitialTargets does not appear.
            Language.Add(prefix + "SPECIAL_HADAR_DESCRIPTION", $"Tendrils erupt from you, <style=cIsDamage>stunning</style> nearby enemies for <style=cIsDamage>{100f * HexcasterStaticValues.hadarInitialDamageCoefficient}% damage</style>. " +
                $"For <style=cIsUtility>{HexcasterStaticValues.hadarDuration} seconds</style>, they keep lashing up to {HexcasterStaticValues.hadarTargetsPerLash} enemies within {HexcasterStaticValues.hadarRadius}m for <style=cIsDamage>{100f * HexcasterStaticValues.hadarLashDamageCoefficient}% damage</style>. Every lash <style=cIsUtility>Hexes</style>.");

            Language.Add(prefix + "SPECIAL_HEX_NAME", "Hex");
            // hexDuration shows as 6 seconds, and hexKillHealFraction 0.03 times 100 as 3% of
            // maximum health.
            Language.Add(prefix + "SPECIAL_HEX_DESCRIPTION", $"Curse the enemy under your crosshair for {HexcasterStaticValues.hexDuration} seconds. " +
                $"Hexed enemies take <style=cIsDamage>+{100f * HexcasterStaticValues.hexDamageBonus}% damage</style> from you, and killing one <style=cIsHealing>heals you for {100f * HexcasterStaticValues.hexKillHealFraction}% of your maximum health</style>.");

            //Secondary
            Language.Add(prefix + "SECONDARY_GUN_NAME", "Handgun");
            // gunDamageCoefficient 4.2 shows as 420% damage.
            Language.Add(prefix + "SECONDARY_GUN_DESCRIPTION", $"<style=cIsUtility>Agile.</style>" +
                $"Fire a handgun for <style=cIsDamage>{100f * HexcasterStaticValues.gunDamageCoefficient}% damage</style>.");

            //Utility
            Language.Add(prefix + "UTILITY_MISTY_NAME", "Misty Step");
            // mistyStepDistance shows as dash 15m, and the const mistyStepCharges as 2 charges.
            Language.Add(prefix + "UTILITY_MISTY_DESCRIPTION", $"Vanish in a puff of shadow and <style=cIsUtility>dash {HexcasterStaticValues.mistyStepDistance}m</style> wherever you're looking. " +
                $"<style=cIsUtility>You cannot be hit during the dash.</style> Aim at one of your <style=cIsUtility>Accursed Specters</style> to <style=cIsUtility>swap places</style> with it instead. Holds <style=cIsUtility>{HexcasterStaticValues.mistyStepCharges} charges</style>.");
            //Utility
            Language.Add(prefix + "UTILITY_ROLL_NAME", "Roll");
            // This is a plain literal, so the 300 armor in the text is not read from
            // HexcasterStaticValues and has to be edited here by hand.
            Language.Add(prefix + "UTILITY_ROLL_DESCRIPTION", "Roll a short distance, gaining <style=cIsUtility>300 armor</style>. <style=cIsUtility>You cannot be hit during the roll.</style>");

            //Special
            Language.Add(prefix + "SPECIAL_BOMB_NAME", "Bomb");
            // bombDamageCoefficient 16 shows as 1600% damage.
            Language.Add(prefix + "SPECIAL_BOMB_DESCRIPTION", $"Throw a bomb for <style=cIsDamage>{100f * HexcasterStaticValues.bombDamageCoefficient}% damage</style>.");

            // Tokens.GetAchievementNameToken gets the same base string that
            // HexcasterUnlockables.Init passes for the mastery unlockable's name token, so both
            // calls use identical input.
            Language.Add(Tokens.GetAchievementNameToken(prefix + "masteryAchievement"), "Hexcaster: Mastery");
            // The description token is derived from that same base string.
            Language.Add(Tokens.GetAchievementDescriptionToken(prefix + "masteryAchievement"), "As Hexcaster, beat the game or obliterate on Monsoon.");
        }
    }
}
