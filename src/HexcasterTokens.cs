/*
 * Registers every player-facing string for the Hexcaster: the name, description, lore, outro
 * lines, keywords, each skill's name and description, the whisper options and the mastery
 * achievement text. Init calls AddHexcasterTokens, which pairs each key with its text through
 * Language.Add. Each key is the character prefix plus a fixed suffix. Skill descriptions pull
 * their numbers from HexcasterStaticValues through two helpers: one writes fractions as
 * percentages and the other writes plain values, both with at most one decimal digit. The text
 * reflects the tuning values as they stand at the moment the tokens are added.
 */
using HexcasterMod.Modules;
using System;
using System.Globalization;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterTokens
    {
        // The placeholders below use the culture-invariant numeric format, so a "." stat always reads "."
        // no matter what language people play the game in.
        private static readonly CultureInfo invariant = CultureInfo.InvariantCulture;

        // A 0.0-1.0 fraction, written as a rounded percentage, e.g. 0.15f -> "15%".
        private static string Pct(float fraction) => (100f * fraction).ToString("0.#", invariant) + "%";
        // A plain stat such as a multiplier or a cap, e.g. 2.2f -> "2.2".
        private static string Num(float value) => value.ToString("0.#", invariant);

        /// <summary>
        /// This is the entry point for the token setup. Because the stat values are formatted into
        /// fixed strings during this call, tuning values changed afterwards do not show in the text
        /// until the tokens are added again.
        /// </summary>
        public static void Init()
        {
            AddHexcasterTokens();
            //you can create your own token here if you want
        }

        /// <summary>
        /// Builds each token's text in local strings or inline and hands it to Language.Add.
        /// Descriptions that carry stats read the current static values at call time. For example,
        /// Pct(0.15f) gives "15%" and Num(2.2f) gives "2.2".
        /// </summary>
        public static void AddHexcasterTokens()
        {
            #region Hexcaster
            // Every key below starts with this prefix. The suffix, not the displayed name,
            // identifies each token: the Cursed Edge name is stored under prefix +
            // "PRIMARY_RAPIER_NAME".
            string prefix = HexcasterSurvivor.HEXCASTER_PREFIX;

            // The paragraphs are joined with two Environment.NewLine calls, which puts a blank
            // line before each "< ! >" tip. The string also ends with two more newlines.
            string desc = "Hexcaster is a warlock sworn to the Patron, an old and mostly kindly power that lives in a sword and feeds on wickedness. He fights up close, curses the cruel things around him and turns the cursed dead against their own.<color=#CCD3E0>" + Environment.NewLine + Environment.NewLine + "< ! > Almost everything revolves around Hex. Open fights with The Patron's Influence: while Cursebranded, every hit Hexes and hexed deaths spread the curse." + Environment.NewLine + Environment.NewLine + "< ! > Hexed enemies that die rise as Bound Specters. Let a few gather before your Patron arrives, since it consumes them to grow stronger." + Environment.NewLine + Environment.NewLine + "< ! > Eldritch Bolt homes in on hexed enemies and holds two charges. Use it to pick off fliers and to tag targets for your blade." + Environment.NewLine + Environment.NewLine + "< ! > Veil Step can swap you with one of your specters, which makes for a quick escape or a way back into the fight." + Environment.NewLine + Environment.NewLine;

            string outroText = "..and so he left, his pact fulfilled.";

            string outroFailureText = "..and so he vanished, his pact left unpaid.";

            // This is the Lore panel of the logbook, so the world-building lives here. Mechanics belong in the
            // ability descriptions instead: this text never says how any skill works.
            string loreText = "<style=cMono>Recovered journal fragment. Author unknown. Water damage throughout.</style>" + Environment.NewLine + Environment.NewLine + "I did not go looking for it. I want that understood. The sword" +
                " was in the river, point down in the silt, and when I pulled it free it was warm." + Environment.NewLine + Environment.NewLine + "It speaks without speaking. It shows me what" +
                " it wants: a mark on a man, a mark on a beast, and then the mark spreading like rot" +
                " through wet wood. When the marked fall, they do not stay down. They stand up on my side." + Environment.NewLine + Environment.NewLine + "It calls what we have a pact. It does not want the" +
                " innocent. It wants the cruel, the wicked, the things that hunt for pleasure, and it is never full." + Environment.NewLine + Environment.NewLine + "When I have fed it enough," +
                " it comes out to hunt on its own. Huge. Patient. Pleased with me." + Environment.NewLine + Environment.NewLine + "This planet is full of cruelty, and something on its moon keeps" +
                " it that way. My patron says that when this world is free, so am I." +
                " Until then it is hungry, and there is so very much here that deserves the curse.";

            // Language.Add(string token, string text)

            Language.Add(prefix + "NAME", "Hexcaster");
            Language.Add(prefix + "DESCRIPTION", desc);
            Language.Add(prefix + "SUBTITLE", "Sworn to the Blade");
            Language.Add(prefix + "LORE", loreText);
            Language.Add(prefix + "OUTRO_FLAVOR", outroText);
            Language.Add(prefix + "OUTRO_FAILURE", outroFailureText);

            // This is the display name of the mastery skin. Its unlockable is created separately
            // in HexcasterUnlockables.
            Language.Add(prefix + "MASTERY_SKIN_NAME", "Alternate");

            #region Passive

            Language.Add(prefix + "PASSIVE_NAME", "The Pactkeeper");
            // The passive text holds no interpolated values, so unlike the skill descriptions it
            // does not follow changes to HexcasterStaticValues.
            Language.Add(prefix + "PASSIVE_DESCRIPTION", "Your sweeping slash, <style=cIsDamage>Eldritch Bolt</style> and <style=cIsDamage>The Patron's Influence</style> <style=cIsUtility>Hex</style> enemies. Hexed enemies that die rise as <style=cIsUtility>Bound Specters</style> that fight for you." +
                " Hitting and killing hexed enemies fills <style=cIsDamage>Patron's Favor</style>. When it's full, your <style=cIsDamage>Patron</style> manifests, <style=cIsUtility>consumes your specters' souls</style> to grow stronger, and fights for you <style=cIsUtility>as long as you keep killing hexed enemies</style>.");

            // One token holds two keyword entries, Bound Specter and Patron. Each is a
            // cKeywordName span followed by a cSub span, with a blank line between them. With the
            // current values it reads 50% health and damage, 15 seconds, up to 3, and 420% damage.
            // specterMax is an int and goes in unformatted.
            Language.Add(prefix + "KEYWORD_PATRON", "<style=cKeywordName>Bound Specter</style>" +
                                                    $"<style=cSub>A ghostly copy of a slain hexed enemy with {Pct(HexcasterStaticValues.specterStatFraction)} of its health and damage, for {Num(HexcasterStaticValues.specterDuration)} seconds. Up to {HexcasterStaticValues.specterMax} at once. Bosses don't rise.</style>" + Environment.NewLine + Environment.NewLine +
                                                    "<style=cKeywordName>Patron</style>" +
                                                    $"<style=cSub>A giant cursed blade that roams the battlefield for {Num(HexcasterStaticValues.patronDuration)} seconds, diving at enemies for <style=cIsDamage>{Pct(HexcasterStaticValues.patronDamageCoefficient)} damage</style>, hexed ones first. Every hexed kill keeps it around longer. Each specter it consumes adds <style=cIsDamage>+{Pct(HexcasterStaticValues.patronDamagePerSpecter)} damage</style> and {Num(HexcasterStaticValues.patronDurationPerSpecter)}s." +
                                                    " While it's out, your skills are empowered: Cursed Edge hits release chaining arcs, Hexbreaker's bash becomes a shockwave slam, Eldritch Bolt's explosion is bigger, Eldritch Storm fires more bolts and Veil Step cuts through everything you pass.</style>");

            // Traced through Pct, hexDamageBonus 0.15 becomes "15%", shown after a literal plus
            // sign, and hexKillHealFraction 0.03 becomes "3%". hexDuration 6 goes through Num as
            // "6".
            Language.Add(prefix + "KEYWORD_HEX", "<style=cKeywordName>Hex</style>" +
                                                 $"<style=cSub>Lasts {Num(HexcasterStaticValues.hexDuration)} seconds. Hexed enemies take <style=cIsDamage>+{Pct(HexcasterStaticValues.hexDamageBonus)} damage</style> from you, and Eldritch Bolt homes in on them." +
                                                 $" When one dies, you <style=cIsHealing>heal {Pct(HexcasterStaticValues.hexKillHealFraction)} of your health</style> (whoever killed it) and the Hex jumps to a nearby enemy.</style>");

            #endregion

            #region Primary

            Language.Add(prefix + "PRIMARY_RAPIER_NAME", "Cursed Edge");
            // Coefficients above 1 also go through Pct, so 1.6 reads as 160%, 4.4 as 440% and the
            // Patron arc's 1.2 as 120%. The key keeps the RAPIER suffix while the name shown to
            // players is Cursed Edge.
            Language.Add(prefix + "PRIMARY_RAPIER_DESCRIPTION", $"<style=cIsUtility>Agile.</style>Chop twice for <style=cIsDamage>{Pct(HexcasterStaticValues.rapierDamageCoefficient)} damage</style>, then unleash a huge <style=cIsUtility>sweeping slash</style> for <style=cIsDamage>{Pct(HexcasterStaticValues.sweepDamageCoefficient)} damage</style> that <style=cIsUtility>Hexes</style> everything it hits. Each hit on a hexed enemy <style=cIsUtility>extends its Hex</style>. <style=cIsDamage>Patron:</style> hits release eldritch arcs that chain between enemies for <style=cIsDamage>{Pct(HexcasterStaticValues.patronArcDamageCoefficient)} damage</style>.");

            #endregion

            #region Secondary

            Language.Add(prefix + "SECONDARY_BLAST_NAME", "Eldritch Bolt");
            // eldritchBlastCharges is an int, so it is interpolated directly as "2 charges" rather
            // than passed through Num.
            Language.Add(prefix + "SECONDARY_BLAST_DESCRIPTION", $"<style=cIsUtility>Agile.</style>"
                + $"Fire a bolt of force for <style=cIsDamage>{Pct(HexcasterStaticValues.eldritchBlastDamageCoefficient)} damage</style> that <style=cIsUtility>homes in on Hexed enemies</style> and <style=cIsUtility>Hexes</style> what it hits."
                + $" Holds <style=cIsUtility>{HexcasterStaticValues.eldritchBlastCharges} charges</style>. <style=cIsDamage>Patron:</style> it bursts in a much bigger explosion.");

            #endregion

            #region Utility

            Language.Add(prefix + "UTILITY_MISTY_NAME", "Veil Step");
            // The dash distance goes through Num with a literal "m", so 15 reads as 15m. The
            // Patron cut's coefficient of 3 reads as 300%. The key keeps the MISTY suffix while
            // the shown name is Veil Step.
            Language.Add(prefix + "UTILITY_MISTY_DESCRIPTION", $"Vanish into eldritch mist and <style=cIsUtility>dash {Num(HexcasterStaticValues.mistyStepDistance)}m</style> wherever you're looking. <style=cIsUtility>You cannot be hit during the dash.</style>"
                + " Aim at one of your <style=cIsUtility>Bound Specters</style> to <style=cIsUtility>swap places</style> with it instead."
                + $" Holds <style=cIsUtility>{HexcasterStaticValues.mistyStepCharges} charges</style>."
                + $" <style=cIsDamage>Patron:</style> its edge travels through the veil with you, <style=cIsUtility>cutting every enemy you pass through</style> for <style=cIsDamage>{Pct(HexcasterStaticValues.mistyCutDamageCoefficient)} damage</style> and <style=cIsUtility>Hexing</style> them.");

            #endregion

            #region Special

            Language.Add(prefix + "SPECIAL_SCEPTER_NAME", "The Patron's Dominion");
            // The products are computed before formatting. A radius of 20 times 1.5 gives 30m. A
            // coefficient of 2.2f times 1.5f gives about 3.3000002, which Pct's one-decimal format
            // rounds to "330%". The wither rate of 0.35 times 2 shows as 70%. Only the Cursebrand
            // duration is swapped for the scepter value; the wither duration and the Patron clause
            // reuse the base values.
            Language.Add(prefix + "SPECIAL_SCEPTER_DESCRIPTION", $"Unleash your patron's dominion in a {Num(HexcasterStaticValues.curseRadius * HexcasterStaticValues.scepterRadiusMultiplier)}m burst for <style=cIsDamage>{Pct(HexcasterStaticValues.curseDamageCoefficient * HexcasterStaticValues.scepterDamageMultiplier)} damage</style>, <style=cIsUtility>Hexing</style> every enemy it hits." +
                $" Then become <style=cIsUtility>Cursebranded</style> for {Num(HexcasterStaticValues.scepterCursebrandDuration)} seconds." +
                $" For {Num(HexcasterStaticValues.curseWitherDuration)} seconds, hexed enemies near you <style=cIsDamage>wither</style> for <style=cIsDamage>{Pct(HexcasterStaticValues.curseWitherDamagePerSecond * HexcasterStaticValues.scepterWitherMultiplier)} damage per second</style>." +
                $" <style=cIsDamage>Patron:</style> the burst is {Pct(HexcasterStaticValues.cursePatronRadiusMultiplier - 1f)} bigger and Withering does {Num(HexcasterStaticValues.cursePatronWitherMultiplier)}x damage." +
                Environment.NewLine + "<color=#d299ff>SCEPTER: Bigger, stronger burst, longer Cursebrand, harsher Withering.</color>");

            Language.Add(prefix + "SPECIAL_CURSE_NAME", "The Patron's Influence");
            // These are the same sentences as the scepter text, built from the unscaled values: a
            // 20m burst, 220% damage, 6 seconds of Cursebrand and 35% damage per second.
            Language.Add(prefix + "SPECIAL_CURSE_DESCRIPTION", $"Unleash your patron's influence in a {Num(HexcasterStaticValues.curseRadius)}m burst for <style=cIsDamage>{Pct(HexcasterStaticValues.curseDamageCoefficient)} damage</style>, <style=cIsUtility>Hexing</style> every enemy it hits." +
                $" Then become <style=cIsUtility>Cursebranded</style> for {Num(HexcasterStaticValues.curseBrandDuration)} seconds." +
                $" For {Num(HexcasterStaticValues.curseWitherDuration)} seconds, hexed enemies near you <style=cIsDamage>wither</style> for <style=cIsDamage>{Pct(HexcasterStaticValues.curseWitherDamagePerSecond)} damage per second</style>." +
                $" <style=cIsDamage>Patron:</style> the burst is {Pct(HexcasterStaticValues.cursePatronRadiusMultiplier - 1f)} bigger and Withering does {Num(HexcasterStaticValues.cursePatronWitherMultiplier)}x damage.");

            // curseBrandSpreadCount is an int, placed as "3 enemies".
            Language.Add(prefix + "KEYWORD_CURSEBRAND", "<style=cKeywordName>Cursebrand</style>" +
                                                        $"<style=cSub>Every hit you land <style=cIsUtility>Hexes</style>. Hexed enemies that die pass their Hex on to <style=cIsUtility>{HexcasterStaticValues.curseBrandSpreadCount} enemies</style> instead of one.</style>");

            #endregion

            #endregion

            #region Alt Mod Skills and Vanilla Skills

            Language.Add(prefix + "PRIMARY_LIFEDRINKER_NAME", "Soul Siphon");
            // The blow coefficient of 2.6 reads as 260% damage each, and the heal fraction of 0.12
            // reads as 12% of the damage dealt.
            Language.Add(prefix + "PRIMARY_LIFEDRINKER_DESCRIPTION", $"Swing your short sword in two heavy blows for <style=cIsDamage>{Pct(HexcasterStaticValues.lifedrinkerDamageCoefficient)} damage</style> each. The second is a wide sweep that <style=cIsUtility>Hexes</style> everything it hits." +
                                                                     $" Hits on hexed enemies <style=cIsHealing>heal you for {Pct(HexcasterStaticValues.lifedrinkerHealFraction)} of the damage dealt</style>.");

            Language.Add(prefix + "PRIMARY_HEXBREAKER_NAME", "Hexbreaker");
            // The three coefficients trace to 1.7 as 170%, 3.4 as 340% and 6 as 600%. The
            // shockwave length reads as 22m.
            Language.Add(prefix + "PRIMARY_HEXBREAKER_DESCRIPTION", $"<style=cIsUtility>Agile.</style>Jab with your twin kite shields for <style=cIsDamage>{Pct(HexcasterStaticValues.hexbreakerPunchDamageCoefficient)} damage</style>, twice, then bash with both for <style=cIsDamage>{Pct(HexcasterStaticValues.hexbreakerBashDamageCoefficient)} damage</style>, <style=cIsUtility>Hexing</style> everything it hits."
                + $" <style=cIsDamage>Patron:</style> the bash becomes a <style=cIsUtility>slam</style> that sends a cone of force {Num(HexcasterStaticValues.hexbreakerPatronShockwaveLength)}m forward, hurling enemies away for <style=cIsDamage>{Pct(HexcasterStaticValues.hexbreakerSlamDamageCoefficient)} damage</style>.");

            Language.Add(prefix + "SECONDARY_STORM_NAME", "Eldritch Storm");
            // Both bolt counts are ints printed directly, and each bolt's coefficient of 0.35
            // reads as 35%.
            Language.Add(prefix + "SECONDARY_STORM_DESCRIPTION", $"<style=cIsUtility>Agile.</style>"
                + $"Unleash a swarm of <style=cIsDamage>{HexcasterStaticValues.stormBolts} seeking bolts</style> for <style=cIsDamage>{Pct(HexcasterStaticValues.stormDamageCoefficient)} damage</style> each."
                + " They split up across the enemies in front of you, hexed ones first, and <style=cIsUtility>Hex</style> what they hit."
                + $" <style=cIsDamage>Patron:</style> fires {HexcasterStaticValues.stormPatronBolts} bolts.");

            Language.Add(prefix + "SECONDARY_GRASP_NAME", "The Patron's Grasp");
            // The tendril coefficient of 3 reads as 300%, and the range of 60 goes through Num
            // with a literal "m" as 60m.
            Language.Add(prefix + "SECONDARY_GRASP_DESCRIPTION", $"<style=cIsUtility>Agile.</style>Lash out with a void tendril for <style=cIsDamage>{Pct(HexcasterStaticValues.graspDamageCoefficient)} damage</style>, <style=cIsUtility>Hexing</style> the target and <style=cIsUtility>pulling it to you</style>. Bosses are too heavy: <style=cIsUtility>you're pulled to them</style> instead. Reaches {Num(HexcasterStaticValues.graspRange)}m."
                + $" <style=cIsDamage>Patron:</style> the tendril tears through every enemy in its path, pulling them all in.");

            Language.Add(prefix + "UTILITY_AGATHYS_NAME", "The Patron's Aegis");
            // This text is built with + concatenation instead of interpolation, which gives the
            // same result: a 30% barrier, 8 seconds, 250% damage dealt back, and "2x" for the
            // Patron multiplier.
            Language.Add(prefix + "UTILITY_AGATHYS_DESCRIPTION", "The Patron clads you in its plate armour: gain a <style=cIsHealing>barrier worth " + Pct(HexcasterStaticValues.agathysBarrierFraction) + " of your health</style>. For "
                + Num(HexcasterStaticValues.agathysDuration) + " seconds, while the barrier holds, enemies that hit you take <style=cIsDamage>" + Pct(HexcasterStaticValues.agathysRetaliateCoefficient) + " damage</style>, are <style=cIsUtility>slowed</style> and are <style=cIsUtility>Hexed</style>."
                + " Can be cast while attacking. <style=cIsDamage>Patron:</style> the barrier and the damage dealt back are <style=cIsDamage>" + Num(HexcasterStaticValues.agathysPatronMultiplier) + "x</style> stronger.");

            Language.Add(prefix + "SPECIAL_HUNGER_NAME", "The Patron's Hunger");
            // hungerDamagePerSecond 0.75 reads as 75% damage per second. The radius of 9 and the
            // duration of 6 print as 9m and 6 seconds.
            Language.Add(prefix + "SPECIAL_HUNGER_DESCRIPTION", "Tear open a " + Num(HexcasterStaticValues.hungerRadius) + "m pocket of the void where you aim, for " + Num(HexcasterStaticValues.hungerDuration)
                + " seconds. Enemies inside are <style=cIsUtility>slowed</style>, <style=cIsUtility>Hexed</style> and take <style=cIsDamage>" + Pct(HexcasterStaticValues.hungerDamagePerSecond)
                + " damage per second</style>. Everything that dies inside rises as a <style=cIsUtility>Bound Specter</style>.");

            // These are three name and description pairs, one for each whisper option: text in
            // chat, spoken aloud, or silent. None of them carry stat values.
            Language.Add(prefix + "PATRONVOICE_TEXT_NAME", "The Patron Whispers");
            Language.Add(prefix + "PATRONVOICE_TEXT_DESCRIPTION", "Your Patron speaks to you <style=cIsUtility>in chat</style>, once or twice a stage and at the moments that matter. Only you see it.");
            Language.Add(prefix + "PATRONVOICE_VOICE_NAME", "The Patron Speaks");
            Language.Add(prefix + "PATRONVOICE_VOICE_DESCRIPTION", "Your Patron speaks to you <style=cIsUtility>aloud</style>, with its words in chat as subtitles. Lines that haven't been recorded yet show as text only.");
            Language.Add(prefix + "PATRONVOICE_OFF_NAME", "The Patron Is Silent");
            Language.Add(prefix + "PATRONVOICE_OFF_DESCRIPTION", "Your Patron keeps its thoughts to itself.");
            #endregion

            #region Achievements

            //remember to change these two token names per new dlc enemy/artifact/achievement
            Language.Add(Tokens.GetAchievementNameToken("PELBELIA_HEXCASTER_masteryAchievement"), "Hexcaster: Mastery");
            // Both achievement tokens use the same achievement id that HexcasterUnlockables passes
            // to GetAchievementNameToken, so the mastery unlockable's name resolves to "Hexcaster:
            // Mastery". The id has to stay identical in both places.
            Language.Add(Tokens.GetAchievementDescriptionToken("PELBELIA_HEXCASTER_masteryAchievement"), "As Hexcaster, beat the game or obliterate on Monsoon.");

            #endregion
        }
    }
}
