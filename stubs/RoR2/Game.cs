// Stand-in for the game's RoR2 run, teleporter, chat, console, users and helpers (game not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        [NonSerialized] public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        [NonSerialized] public int stageClearCount;
        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
    }

    public class GameEndingDef : ScriptableObject
    {
        public bool isWin;
    }

    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Count }

    public class DifficultyDef
    {
        public readonly float scalingValue;
        public DifficultyDef(float scalingValue) { this.scalingValue = scalingValue; }
    }

    public static class DifficultyCatalog
    {
        private static readonly DifficultyDef[] difficultyDefs = { new DifficultyDef(1f), new DifficultyDef(2f), new DifficultyDef(3f) };
        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) => difficultyIndex >= 0 && difficultyIndex < DifficultyIndex.Count ? difficultyDefs[(int)difficultyIndex] : null;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        private void OnEnable() { instance = this; }
        private void OnDisable() { if (instance == this) instance = null; }
        public void BeginCharging() => onTeleporterBeginChargingGlobal?.Invoke(this);
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();
        /// <summary>
        /// Here a message only goes into the log list and to standard output; unlike the game,
        /// nothing is sent to other players or shown in a chat window.
        /// </summary>
        public static void AddMessage(string message) { log.Add(message); System.Console.WriteLine("[chat] " + message); }
    }

    public class Console : MonoBehaviour
    {
        public class ConVar
        {
            public string name;
            public string value;
            public ConVar(string name, string value) { this.name = name; this.value = value; }
            public string GetString() => value;
            public void SetString(string newValue) { value = newValue; }
        }
        public static Console instance { get; private set; }
        private readonly Dictionary<string, ConVar> convars = new Dictionary<string, ConVar>();
        private void Awake()
        {
            instance = this;
            AddConVar(new ConVar("volume_master", "100"));
            AddConVar(new ConVar("volume_sfx", "100"));
        }
        private void OnDestroy() { if (instance == this) instance = null; }
        public ConVar FindConVar(string name) => convars.TryGetValue(name, out ConVar c) ? c : null;
        internal void AddConVar(ConVar convar) => convars[convar.name] = convar;
        // the commands the self-test types: transition_command "gamemode ClassicRun; host 0;" and pregame_start_run
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            // Only two command shapes are acted on here: a host 0 part starts hosting, and a
            // pregame_start_run part starts the run when a pre-game controller exists. Every other
            // part, and the sender and recordSubmit arguments, are ignored, unlike the game's
            // console, which runs any registered command.
            foreach (string part in cmd.Replace("transition_command", "").Trim(' ', '"').Split(';'))
            {
                if (part.Trim() == "host 0") RoR2Application.Host();
                else if (part.Trim() == "pregame_start_run" && PreGameController.instance) PreGameController.instance.StartRun();
            }
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        [NonSerialized] public CharacterMaster master;
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;
        public void CallCmdSetBodyPreference(BodyIndex bodyIndex) { bodyIndexPreference = bodyIndex; }
        [NonSerialized] public BodyIndex bodyIndexPreference = BodyIndex.None;
        public readonly Loadout loadout = new Loadout();
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => readOnlyLocalUsersList.Count > 0 ? readOnlyLocalUsersList[0] : null;
    }

    public class CombatDirector : MonoBehaviour { }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string s) ? s : token;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        private LayerIndex(int i) { intVal = i; }
        public static readonly LayerIndex ragdoll = new LayerIndex(8);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(12);
        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => GameContent.LoadLegacy(path) as T;
    }

    public static class Util
    {
        /// <summary>
        /// No sound plays in this stub and the id is always 0, where the game plays the named
        /// sound.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => 0;
        /// <summary>
        /// The master is ignored, so luck never changes the roll here, unlike the game.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) => percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) => forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward, upwards);
        /// <summary>
        /// Only the spread range and a random roll about the aim shape the result here; the yaw and
        /// pitch scales and the bonus angles are ignored.
        /// </summary>
        public static Vector3 ApplySpread(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale, float spreadPitchScale, float bonusYaw = 0f, float bonusPitch = 0f)
        {
            float angle = UnityEngine.Random.Range(minSpread, maxSpread);
            Quaternion roll = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aimDirection);
            Vector3 side = Vector3.Cross(aimDirection, Mathf.Abs(aimDirection.y) > 0.99f ? Vector3.right : Vector3.up).normalized;
            return roll * (Quaternion.AngleAxis(angle, side) * aimDirection);
        }
        public static string GetBestBodyName(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? Language.GetString(body.baseNameToken) : "???";
        }
    }
}
