/*
 * Picks and posts the Patron's chat lines for the locally controlled Caster body, and hands each
 * id to PatronVoice when the mode is Voice. Update runs a fixed priority every frame and says at
 * most one line per frame: the Mithrix fight first, then arriving or leaving as PatronController's
 * active state flips, the teleporter charging, low health, the single stage line, allies and idle
 * chatter. The death and teleporter events only set flags that Update reads later. Every line
 * passes through Say, which avoids repeating a group's last pick, stamps lastWhisper for the gap
 * checks and builds the group_NN id used as the .wav name.
 */
using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.Components;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    //the Patron sometimes speaks to its Caster - short lines in the chat, optionally voiced from recorded
    //files, only on the Caster's own client
    public class PatronWhispers : MonoBehaviour
    {
        //the loadout slot that picks the whisper mode
        public const string loadoutSlotName = "PatronVoice";
        //the dial's three settings: silence, chat, and chat with recorded voice
        public static RoR2.Skills.SkillDef offDef;
        public static RoR2.Skills.SkillDef textDef;
        public static RoR2.Skills.SkillDef voiceDef;

      /// <summary>
      /// ModeOf also gives Off when whispers are disabled globally or there's no body, and Speaking
      /// treats Off as silence
      /// </summary>
      public enum Mode
        {
            Off,
            Text,
            Voice,      //also plays recorded lines from the Voicelines folder when they exist
        }

        Mode mode = Mode.Text;      //resolved from the dial in Start
        CharacterBody body;
        PatronController controller;

        /// <summary>
        /// starts far in the past so the first whisper never waits on the minimum gap, as long as
        /// that gap is under 999 s
        /// </summary>
        float lastWhisper = -999f;
        /// <summary>
        /// the next* fields are Time.time deadlines; each check fires once Time.time passes its
        /// deadline
        /// </summary>
        float nextIdle;
        float nextStage;
        float nextDying;
        float nextMithrix;
        /// <summary>
        /// the scan deadlines limit body-list walks to once a second for Mithrix and once every two
        /// seconds for allies
        /// </summary>
        float nextMithrixScan;
        /// <summary>
        /// set once the stage or moon line is out; it also gates the one repeat ally line
        /// </summary>
        bool stageSaid;
        /// <summary>
        /// the last PatronActive value seen, compared every frame to catch the arrive and leave
        /// moments
        /// </summary>
        bool wasPatron;

        //the Mithrix fight
        bool mithrixSeen;
        bool mithrixBeatenSaid;
        bool mithrixDefeated;           //set when his hurt body dies (OnDeath)
        bool teleporterWoke;            //the teleporter began charging
        /// <summary>
        /// earliest time for the single repeat ally line, drawn 70-130 s after Awake
        /// </summary>
        float nextAlly;
        float nextAllyScan;
        /// <summary>
        /// set by any ally line; after that, only allies not yet met get mentioned
        /// </summary>
        bool allySaid;
        static Run allyRun;         //the run the ally lists belong to - both clear with each new run

        //the last line index per group, so a group never repeats back to back
        readonly Dictionary<string, int> lastPicked = new Dictionary<string, int>();
        /// <summary>
        /// reused for every scan instead of allocating a new list
        /// </summary>
        readonly List<CharacterBody> allyBuffer = new List<CharacterBody>();
        /// <summary>
        /// static, so these are shared by every Caster body and an ally stays met until allyRun
        /// changes
        /// </summary>
        static readonly HashSet<GameObject> alliesMet = new HashSet<GameObject>();
        static readonly Dictionary<string, float> allyLastMentioned = new Dictionary<string, float>();

        //how many whispers went out
        public static int whispersSent;

        //the most recent whisper's line id
        public static string lastLineId;

        //every line id whispered so far
        public static readonly List<string> linesSaid = new List<string>();

        //the dial's setting on a body: an Off/Text/Voice skill equipped on the slot decides it; no dial at
        //all and it speaks as Text
        public static Mode ModeOf(CharacterBody body)
        {
            // returns on the first slot with that name; baseSkill is used when set, otherwise
            // skillDef, and any skill that is neither offDef nor voiceDef means Text
            if (!HexcasterStaticValues.whispersEnabled || !body) return Mode.Off;
            foreach (GenericSkill slot in body.GetComponents<GenericSkill>())
            {
                if (slot.skillName != loadoutSlotName) continue;
                var skill = slot.baseSkill ? slot.baseSkill : slot.skillDef;
                if (skill == offDef) return Mode.Off;
                if (skill == voiceDef) return Mode.Voice;
                return Mode.Text;
            }
            return Mode.Text;
        }

        /// <summary>
        /// each body draws its own timers: the stage line comes 20-45 s in, the repeat ally line no
        /// sooner than 70-130 s
        /// </summary>
        void Awake()
        {
            body = GetComponent<CharacterBody>();
            controller = GetComponent<PatronController>();
            nextStage = Time.time + Random.Range(20f, 45f);
            nextAlly = Time.time + Random.Range(70f, 130f);
            ScheduleIdle();
        }

        void Start()
        {
            // the mode is read once here and kept for the life of this component
            mode = ModeOf(body);
            if (!Speaking()) return;

            // on that scene the moon line is said right away, and stageSaid keeps the ordinary
            // stage line from following
            if (OnMoon())
            {
                stageSaid = true;
                Say("moon", moon, -1, true);
            }
        }

        /// <summary>
        /// the static events are subscribed in OnEnable and removed in OnDisable, so a disabled or
        /// destroyed component stops receiving them
        /// </summary>
        void OnEnable() { GlobalEventManager.onCharacterDeathGlobal += OnDeath; TeleporterInteraction.onTeleporterBeginChargingGlobal += OnTeleporter; }
        void OnDisable() { GlobalEventManager.onCharacterDeathGlobal -= OnDeath; TeleporterInteraction.onTeleporterBeginChargingGlobal -= OnTeleporter; }

        bool Speaking()
        {
            // only a player-controlled body this client has authority over speaks, so other
            // players' Casters stay silent here
            if (mode == Mode.Off || !body || !body.isPlayerControlled || !body.hasEffectiveAuthority) return false;
            return true;
        }

        static bool OnMoon()
        {
            // compares the most recent scene's cached name; with no scene def known it's false
            return RoR2.SceneCatalog.mostRecentSceneDef && RoR2.SceneCatalog.mostRecentSceneDef.cachedName == "moon2";
        }

        //the configured minimum between any two whispers
        bool GapPassed() { return Time.time - lastWhisper >= Mathf.Max(0f, HexcasterStaticValues.whisperMinGap); }

        void ScheduleIdle()
        {
            // the idle wait is at least 5 s even when set lower, and a max below the min collapses
            // to the min: min 30 and max 90 give 30-90 s
            float min = Mathf.Max(5f, HexcasterStaticValues.whisperMinInterval);
            nextIdle = Time.time + Random.Range(min, Mathf.Max(min, HexcasterStaticValues.whisperMaxInterval));
        }

        void Update()
        {
            if (!Speaking()) return;

            //the Mithrix fight interrupts everything - his whispers come first while he stands
            if (MithrixUpdate()) return;

      // a missing controller counts as inactive; wasPatron starts false, so a Patron already
      // active on the first frame still gets an arrive line
      bool active = controller && controller.PatronActive;
      if (active != wasPatron)
      {
        wasPatron = active;
        // the new state is recorded either way, so a flip inside the gap goes unspoken rather than
        // waiting
        if (GapPassed())
        {
          Say(active ? "arrive" : "leave", active ? arrive : leave);
          return;
        }
      }

      if (teleporterWoke)
      {
        // cleared even when the gap blocks the line, so a missed teleporter line isn't said later
        teleporterWoke = false;
        if (GapPassed())
        {
          Say("teleporter", teleporter);
          return;
        }
      }

        //at a quarter health, and not too close on the last whisper (so two hurts don't chain)
        if (body.healthComponent && body.healthComponent.alive && body.healthComponent.combinedHealthFraction < 0.25f && Time.time > nextDying)
        {
          // the 180 s cooldown is set whether or not the line goes out; the 20 s check is its own
          // window, not the configured gap
          nextDying = Time.time + 180f;
          if (Time.time - lastWhisper > 20f)
          {
            Say("dying", dying);
            return;
          }
        }

        // fires once per body and ignores the gap
        if (!stageSaid && Time.time > nextStage)
        {
          stageSaid = true;
          Say("stage", stage);
          return;
        }

        //another survivor - someone not yet mentioned first, else the one mentioned longest ago
        if (AllyUpdate()) return;

        if (Time.time > nextIdle)
        {
          // when blocked, the retry lands 5 s after the gap ends: last whisper at 100 s with a 30
          // s gap retries at 135 s
          if (GapPassed())
          {
            ScheduleIdle();
            Say("idle", idle);
          }
          else nextIdle = lastWhisper + HexcasterStaticValues.whisperMinGap + 5f;    //try again once the gap is back
        }
    }

    //the Mithrix fight: a fixed line on first sighting, another every 45-70 s while a Brother body stands,
    //and one once his hurt body has died
    bool MithrixUpdate()
    {
      // once the beaten line is out, this returns false forever; otherwise it scans at most once a
      // second
      if (mithrixBeatenSaid || Time.time < nextMithrixScan) return false;

      nextMithrixScan = Time.time + 1f;

      // checked before the alive scan, so the beaten line is said even if no sighting line ever
      // was
      if (mithrixDefeated)
      {
        mithrixBeatenSaid = true;
        Say("mithrix_beaten", mithrixBeaten, -1, true);
        return true;
      }

      bool alive = false;
      // any living body whose name starts with Brother counts as the fight being on
      foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
      {
        if (other && other.name.StartsWith("Brother") && other.healthComponent && other.healthComponent.alive)
        {
          alive = true;
          break;
        }
      }
      // returning false lets the rest of Update run while no such body is alive
      if (!alive) return false;

      if (!mithrixSeen)
      {
        mithrixSeen = true;
        nextMithrix = Time.time + 45f;      //the next fight line no sooner than this
        nextIdle = Time.time + 600f;        //no idle chatter for a while
        // the first sighting always uses index 1, the second entry, so its file is mithrix_02
        Say("mithrix", mithrix, 1, true);
        return true;
      }
      if (Time.time > nextMithrix)
      {
        // later fight lines come every 45-70 s, picked at random and never the previous one again
        nextMithrix = Time.time + Random.Range(45f, 70f);
        Say("mithrix", mithrix);
        return true;
      }
      return false;
    }

    //a survivor the Caster has been around, unless Mithrix is up (the fight has no place for greetings)
    bool AllyUpdate()
    {
      // blocked while the fight is on, seen but not yet beaten; otherwise it runs every 2 s
      if (Time.time < nextAllyScan || (mithrixSeen && !mithrixBeatenSaid) || !body.teamComponent) return false;

      nextAllyScan = Time.time + 2f;

      // the shared lists are cleared when a new Run instance appears, by whichever Caster body
      // notices first
      if (allyRun != Run.instance)
      {
        allyRun = Run.instance;
        alliesMet.Clear();
        allyLastMentioned.Clear();
      }
      // the run check comes before the gap check so the reset isn't held up
      if (!GapPassed()) return false;

      allyBuffer.Clear();
      foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
      {
        // same team, alive, a survivor body, and not a Specter this Caster's controller owns
        if (other && other != body && other.teamComponent && other.teamComponent.teamIndex == body.teamComponent.teamIndex
          && other.healthComponent && other.healthComponent.alive
          && RoR2.SurvivorCatalog.GetSurvivorIndexFromBodyIndex(other.bodyIndex) != RoR2.SurvivorIndex.None   //survivors, not monsters or turrets - and not the Caster's own Specter
          && (!controller || !controller.OwnsSpecter(other)))
          allyBuffer.Add(other);
      }
      if (allyBuffer.Count == 0) return false;

      //somebody not yet met this run wins before anyone gets a second line
      CharacterBody picked = null;
      // the first unmet ally in list order wins and is marked met at once
      foreach (CharacterBody other in allyBuffer)
        if (!alliesMet.Contains(other.gameObject)) { picked = other; break; }
      if (picked) alliesMet.Add(picked.gameObject);
      else if (!allySaid && stageSaid && Time.time > nextAlly)
      {
        //no one new - once, after the stage line and the ally timer, the one mentioned longest ago
        float stalest = float.MaxValue;
        // takes the lowest last-mentioned time; a key never mentioned reads as 0 from TryGetValue,
        // so it beats any mentioned one
        foreach (CharacterBody other in allyBuffer)
        {
          float last;
          allyLastMentioned.TryGetValue(PatronAllyLines.KeyOf(other, (int)body.bodyIndex), out last);
          if (last < stalest) { stalest = last; picked = other; }
        }
      }
      if (!picked) return false;

      // any ally line sets this, so the stale pick can only happen if no ally line came before it
      // from this component
      allySaid = true;
      string key = PatronAllyLines.KeyOf(picked, (int)body.bodyIndex);
      // timestamps are stored by key, so two allies with the same KeyOf result share one
      allyLastMentioned[key] = Time.time;
      string[] options = PatronAllyLines.lines[key];
      // the other group's lines are format strings, and {0} becomes the ally's displayed name
      if (key == "other")
      {
        string name = RoR2.Util.GetBestBodyName(picked.gameObject);
        string[] named = new string[options.Length];
        for (int i = 0; i < options.Length; i++) named[i] = string.Format(options[i], name);
        options = named;
      }
      // the group is ally_<key>, so the files are named like ally_other_01
      Say("ally_" + key, options);
      return true;
    }

    //Mithrix's last-phase body went down
    void OnDeath(DamageReport report)
    {
      // only a body whose name starts with BrotherHurtBody counts; MithrixUpdate reads the flag on
      // its next scan
      if (report != null && report.victimBody && report.victimBody.name.StartsWith("BrotherHurtBody")) mithrixDefeated = true;
    }

    //the teleporter began charging
    void OnTeleporter(TeleporterInteraction teleporter)
    {
      // just a flag; Update consumes it on the next frame this body speaks
      teleporterWoke = true;
    }

    void Say(string group, string[] lines, int index = -1, bool force = false)
    {
      // an empty group says nothing and leaves lastWhisper unchanged
      if (lines.Length == 0) return;

      if (index < 0)
      {
        index = Random.Range(0, lines.Length);
        int last;
        // a repeat moves on one and wraps: with 5 lines and a last pick of 4, a roll of 4 becomes
        // 0
        if (lastPicked.TryGetValue(group, out last) && index == last && lines.Length > 1) index = (index + 1) % lines.Length;  //no back-to-back repeats
      }
      // explicit indexes are stored too, so the next random pick in the group avoids them
      lastPicked[group] = index;
      lastWhisper = Time.time;

      // index 0 becomes 01, so the third idle line is idle_03
      string id = group + "_" + (index + 1).ToString("00");   //the voiceline id: group_NN, the .wav name PatronVoice looks for
      Whisper(lines[index], id, mode);
    }

    //put it in chat, and voice it when the mode asks for that
    static void Whisper(string line, string id, Mode mode)
    {
      // these are static and count across every Caster body; linesSaid keeps every id, repeats
      // included
      whispersSent++;
      lastLineId = id;
      linesSaid.Add(id);
      // the chat line is posted whether or not a recording was found
      if (mode == Mode.Voice) PatronVoice.TryPlay(id);
      Chat.AddMessage("<color=#6BFF7A><i>The Patron whispers: " + line + "</i></color>");
    }

    /// <summary>
    /// a line's position gives its id number, so reordering or inserting lines changes which .wav
    /// file each one expects
    /// </summary>
    static readonly string[] idle =
    {
      "This world is thick with cruelty, Caster. Good. I am hungry.",
      "Every curse you lay on the wicked is a meal you share with me, My Champion.",
      "I do not want the innocent, Vessel. Leave them be. Bring me the cruel.",
      "The pact holds, Caster. It always will, while you hold to it.",
      "I remember every wicked soul you have given me, My Champion. I am grateful for each.",
      "Strike, Vessel, and I will follow.",
      "These creatures were made to kill. Let them learn what it is to be hunted, Caster.",
      "Rest when you can, My Champion. The hunt is long.",
      "I taste malice on the wind, Vessel. Follow it.",
      "You are kinder than the things you fight, Caster. That is why I chose you.",
      "Mark them. Break them. Feed me their spite, My Champion.",
      "Your steel sings, Vessel. I like the song.",
      "There is a rot at the heart of this planet, Caster. We will cut it out.",
      "Do not mourn what you cut down here, My Champion. They would have shown you no mercy.",
      "Breathe, Caster. Even the hunt has quiet moments.",
      "The wicked here have grown fat on cruelty, My Champion. Let us thin them.",
      "I was worshipped once, Vessel. Now I am carried. I prefer it.",
      "Every Hex you lay is a promise, Caster. I keep my promises.",
      "Walk tall, My Champion. They should fear the one who carries me.",
      "Something old sleeps beneath this soil, Vessel. Not all of it is evil. Spare what is not.",
    };

    static readonly string[] stage =
    {
      "A new land, Caster. New cruelties to answer for.",
      "Another step of the hunt, My Champion. Stay close to me.",
      "I smell them already, Vessel. Hungry things, and cruel.",
      "This place remembers pain, Caster. Let us give it back to those who caused it.",
      "Steady, My Champion. Find the gate, and feed me on the way.",
      "The air here is thick with malice, Vessel. Good hunting.",
      "We go deeper, Caster. The rot is stronger here. So are we.",
      "Look around you, My Champion. Every beast here serves the one on the moon.",
    };

    static readonly string[] teleporter =
    {
      "The gate wakes, Caster. Its guardian will be wicked enough to feed me well.",
      "Something comes through, My Champion. Hex it before it reaches you.",
      "Hold the circle, Vessel. I will not let them take you.",
      "A guardian, Caster. Show it what the pact is worth.",
    };

    static readonly string[] arrive =
    {
      "I am here, My Champion.",
      "Stand with me, Caster. Let me feast on the wicked.",
      "You called, Vessel. I answer.",
      "The blade is hungry, My Champion. Let me out.",
      "At last, Caster. Point me at the cruel ones.",
    };

    static readonly string[] leave =
    {
      "Sated, for now. Well fought, Caster.",
      "Call me again soon, My Champion.",
      "I will rest within the blade, Vessel. Feed it well.",
      "Enough for now, Vessel. Keep them hexed for me.",
      "I return to the steel, Caster. I am never far.",
    };

    static readonly string[] dying =
    {
      "Do not fall yet, My Champion. I am not done with you.",
      "Stand, Caster. Our pact does not end here.",
      "Rise, Vessel. I will not lose you to these beasts.",
      "Not here, My Champion. Not to these.",
      "Hold on, Vessel. I am still with you.",
    };

    static readonly string[] moon =
    {
      "Can you feel him, Caster? The one who rules this place from above. He is the rot I spoke of.",
      "The moon, My Champion. His throne. Every cruelty on the world below began here.",
      "Steady, Vessel. We have come to the end of the leash he keeps this world on.",
      "This is where it ends, Caster. One way or the other.",
    };

    /// <summary>
    /// index 1 here is the fixed first-sighting line
    /// </summary>
    static readonly string[] mithrix =
    {
      "Once we have freed this planet, you too will be free, Caster.",
      "There he is, My Champion. Mithrix. The king of all the cruelty below.",
      "He has fed this world to his hatred for an age, Vessel. Now I feed on him.",
      "So much spite in one body, Caster. I have never tasted anything like it.",
      "He calls himself a king. Show him what a pact is worth, My Champion.",
      "Every creature that hunted you was his, Vessel. Every one.",
      "Do not fear his hammer, Caster. Fear is a meal he wants. Give him none.",
      "He keeps his brother's world in chains, My Champion. Break them.",
      "Cut him, Vessel, and I will drink what spills.",
      "His cruelty is older than you, Caster. It is not stronger than us.",
      "Hex him, My Champion. Let him feel what he has done to this place.",
      "He thinks this world is his, Vessel. Show him it belongs to no one.",
      "When he falls, Caster, the leash breaks. For the planet, and for you.",
      "Stay out of his reach, My Champion, and let my edge do the work.",
      "He shatters and comes again, Vessel. Then we break him again.",
      "I have waited a long time for a champion who could reach him, Caster.",
      "The pact was always for this moment, My Champion.",
      "Feel how the moon shakes, Vessel? He is afraid of us.",
      "Free this world, Caster, and our pact is paid in full.",
      "Strike true, My Champion. There is nothing after him but freedom.",
      "His brother is watching, Caster. Even he will thank you.",
      "Every curse you have laid led here, My Champion.",
      "Break his hammer, Vessel, and his pride goes with it.",
    };

    /// <summary>
    /// one of these two is picked at random, since Say is given index -1
    /// </summary>
    static readonly string[] mithrixBeaten =
    {
      "It is done, Caster. This world is free, and so are you. Thank you, My Champion.",
      "He is beaten, Vessel. I am full, at last. Go home, Caster. You have earned it.",
    };
  }
}
