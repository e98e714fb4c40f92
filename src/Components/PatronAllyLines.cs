/*
 * Picks which patron remarks suit an allied character. KeyOf turns the ally into a key: hexcaster
 * for another Hexcaster, a mapped name for a body whose name token matches the token table, and
 * other for anything else. lines then holds the remarks for each key. Every value in the token
 * table, and both hexcaster and other, has an entry in lines, so indexing lines with KeyOf's
 * result always finds an array.
 */
using System.Collections.Generic;
using RoR2;

namespace HexcasterMod.Survivors.Hexcaster.Components {
    /// <summary>
    /// Patron awareness: which lines the patron says about a given kind of ally.
    /// The {0} in the fallback lines takes a name.
    /// </summary>
    public static class PatronAllyLines {
        /// <summary>Body name token, without "_BODY_NAME" → a key into <see cref="lines"/>.
        /// <see cref="KeyOf"/> tries the whole name first, then the piece after the last
        /// underscore.</summary>
        private static readonly Dictionary<string, string> keys = new Dictionary<string, string> {
            { "COMMANDO", "commando" }, { "HUNTRESS", "huntress" }, { "BANDIT2", "bandit" },
            { "TOOLBOT", "mult" }, { "ENGI", "engineer" }, { "MAGE", "artificer" },
            { "MERC", "mercenary" }, { "TREEBOT", "rex" }, { "LOADER", "loader" },
            { "CROCO", "acrid" }, { "CAPTAIN", "captain" }, { "HERETIC", "heretic" },
            { "RAILGUNNER", "railgunner" }, { "VOIDSURVIVOR", "voidfiend" }, { "SEEKER", "seeker" },
            { "FALSESON", "falseson" }, { "CHEF", "chef" }, { "DRIFTER", "drifter" },
            { "DRONETECH", "operator" }, { "PEPSIMAN", "pepsiman" }
        };

        /// <summary>
        /// hexcasterBodyIndex is compared as an int against the ally's body index. A null name
        /// token becomes an empty string, which matches no entry and falls through to other.
        /// </summary>
        public static string KeyOf(CharacterBody ally, int hexcasterBodyIndex) {
            // This is checked first, so another Hexcaster gets its own lines before its name token
            // is ever looked at.
            if ((int)ally.bodyIndex == hexcasterBodyIndex) return "hexcaster";
            string name = ally.baseNameToken ?? "";
            // The suffix is removed only when present, so COMMANDO_BODY_NAME becomes COMMANDO. A
            // token without the suffix is looked up whole.
            if (name.EndsWith("_BODY_NAME")) name = name.Substring(0, name.Length - "_BODY_NAME".Length);
            // The lookup is exact and case-sensitive, so only upper-case names as written in the
            // table match. The table keys on token names rather than the names in the lines:
            // BANDIT2 gives bandit, TOOLBOT gives mult and DRONETECH gives operator.
            if (keys.TryGetValue(name, out string key)) return key;
            // For a prefixed token such as SOMEMOD_SEEKER_BODY_NAME, the whole name SOMEMOD_SEEKER
            // fails, and the piece after the last underscore, SEEKER, gives seeker. A name with no
            // underscore yields -1 and skips this step.
            int cut = name.LastIndexOf('_');
            // cut + 1 skips the underscore itself. A name that ends in an underscore leaves an
            // empty piece, which matches nothing.
            if (cut >= 0 && keys.TryGetValue(name.Substring(cut + 1), out key)) return key;
            // Any body not matched above gets other, whose lines name the ally through {0} instead
            // of speaking about a known character.
            return "other";
        }

        /// <summary>
        /// Each key holds several remarks, three for most keys and five for pepsiman. Only the
        /// other set carries the {0} placeholder and needs a name filled in; every other remark is
        /// complete as written. The remarks address the Hexcaster as Caster, My Champion or Vessel.
        /// </summary>
        public static readonly Dictionary<string, string[]> lines = new Dictionary<string, string[]> {
            { "commando", new[] {
                "The soldier is steady, Caster. Simple, honest work. I approve.",
                "Commando does not hesitate, My Champion. Neither should you.",
                "That one has survived more than any of us know, Vessel. Fight beside them." } },
            { "huntress", new[] {
                "The Huntress never misses, Caster. Mark them, and let her arrows find them.",
                "She hunts beasts as we hunt cruelty, My Champion. A kindred spirit.",
                "Keep pace with the Huntress, Vessel. She does not wait." } },
            { "bandit", new[] {
                "A thief walks with us, Caster. Watch your pockets, not your back.",
                "The Bandit kills with a grin, My Champion. Mischief, not malice. I will allow it.",
                "Let the Bandit take the last shot, Vessel. I will take what is left." } },
            { "mult", new[] {
                "That machine has no soul to feed me, Caster. Only purpose. I respect purpose.",
                "MUL-T was built to work, My Champion. Let it work the horde down.",
                "Loud, that one, Vessel. Good. The noise draws the wicked out." } },
            { "engineer", new[] {
                "The Engineer builds while you cut, Caster. Fight near the turrets.",
                "Clever hands, My Champion. The Engineer makes weapons. You are one.",
                "Guard the Engineer's work, Vessel. The wicked hate what they cannot outlast." } },
            { "artificer", new[] {
                "The Artificer wields fire and ice, Caster. I wield hunger. We will get along.",
                "Stay out of the Artificer's flames, My Champion. I want you whole.",
                "A brilliant mind, Vessel. Keep the beasts off the Artificer while they burn." } },
            { "mercenary", new[] {
                "The Mercenary's blade is quick, Caster. Yours is hungrier.",
                "That one dances between strikes, My Champion. Hex what they leave standing.",
                "A sword for hire, Vessel. You are a sword sworn. Show them the difference." } },
            { "rex", new[] {
                "Something grows inside that machine, Caster. It is alive, and it is kind. Protect it.",
                "REX drinks from the land and gives it back, My Champion. I could learn from it.",
                "The flower in the steel, Vessel. It suffers so others may heal. Honour that." } },
            { "loader", new[] {
                "The Loader strikes like a falling star, Caster. Let her break them, and we will feed.",
                "Iron fists and a stubborn heart, My Champion. I like her.",
                "Follow the Loader into the fray, Vessel. She clears a path." } },
            { "acrid", new[] {
                "That beast was caged and tortured, Caster. Its fury is earned. I will not feed on it.",
                "Acrid's poison and my Hex, My Champion. Nothing they touch will last.",
                "Do not fear Acrid, Vessel. Others made it cruel. It chose to fight beside us." } },
            { "captain", new[] {
                "The Captain lost a ship and a crew, Caster. Give them a reason to command again.",
                "The sky answers the Captain, My Champion. Stand clear of the strike, then feed.",
                "A leader, Vessel. Follow, when it serves the hunt." } },
            { "heretic", new[] {
                "The Heretic reeks of the moon, Caster. I will watch that one closely.",
                "Lunar heresy wrapped in feathers, My Champion. Keep it close, and pointed at the enemy.",
                "That one stole from the moon's master, Vessel. That alone makes it a friend of ours." } },
            { "railgunner", new[] {
                "The Railgunner sees them before they see us, Caster. Let that first shot choose our prey.",
                "One shot, one soul, My Champion. The Railgunner feeds me well.",
                "Keep them off the Railgunner, Vessel. Close quarters are your work." } },
            { "voidfiend", new[] {
                "The Void has touched that one, Caster. It hungers like I do, with no pact to guide it.",
                "Careful near the Fiend, My Champion. It does not always remember its friends.",
                "Corrupted, not cruel, Vessel. The Fiend fights itself as hard as it fights them." } },
            { "seeker", new[] {
                "The Seeker walks in calm, Caster. Learn from it. Calm hands make clean cuts.",
                "A diviner of House Beyond, My Champion. Its light and my shadow. A fair trade.",
                "The Seeker mends what the hunt breaks, Vessel. Do not let it fall." } },
            { "falseson", new[] {
                "The False Son carries a grudge older than this moon, Caster. Point it at our enemies.",
                "Shattered, and still standing, My Champion. I know that feeling.",
                "Do not turn your back on the False Son yet, Vessel. Let it earn that." } },
            { "chef", new[] {
                "A cook, Caster? Here? Well. Even the hunt must eat.",
                "CHEF turns beasts into meals, My Champion. I turn their spite into mine. Nothing is wasted.",
                "Keep CHEF's kitchen safe, Vessel. I have grown fond of the smell." } },
            { "drifter", new[] {
                "The Drifter hoards everything, Caster. Let it keep the scrap. The souls are mine.",
                "That bag holds more than junk, My Champion. Do not ask what.",
                "A wanderer, Vessel, as you were before the pact." } },
            { "operator", new[] {
                "The Operator commands a swarm, Caster. Let the drones scatter them. We will gather the rest.",
                "That one was forced into service, My Champion. I know the shape of a broken bargain.",
                "Mind the Operator's drones, Vessel. They do not know you are a friend." } },
            { "pepsiman", new[] {
                "Pepsiman never stops running, Caster. Keep up, if you can.",
                "What is that drink he lives for, My Champion? It fizzes like a curse.",
                "A vending machine falling from the heavens, Vessel. I have seen gods arrive with less ceremony.",
                "Pepsiman is fizzing with spite for the wicked, Caster. I can taste it. It is sweet.",
                "Do not stand between Pepsiman and the horde, My Champion. He will not stop for you either." } },
            { "hexcaster", new[] {
                "Another blade sworn to me, Caster. Fight well beside your sibling in the pact.",
                "Two Vessels, My Champion. I have never been so well fed.",
                "Do not compete with the other Caster for my favour, Vessel. There is cruelty enough for both." } },
            { "other", new[] {
                "{0} fights beside you, Caster. A stranger to me, but no enemy.",
                "I do not know {0}, My Champion. Watch them. Then trust them, if they earn it.",
                "{0} is no friend of the wicked, Vessel. That is enough for me." } }
        };
    }
}
