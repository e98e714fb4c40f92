// Stand-in for the game's flow from the title screen through the lobby into a run (game not available here): stages, player masters, loadouts.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoR2
{
    // the game's start once the content is loaded: the console, the local user and the title scene
    public static class RoR2Application
    {
        public static void Boot()
        {
            GameObject console = new GameObject("Console");
            UnityEngine.Object.DontDestroyOnLoad(console);
            console.AddComponent<Console>();
            LocalUserManager.readOnlyLocalUsersList.Add(new LocalUser());
            SceneManager.LoadScene("title");
        }

        // "host": a run going on ends; the lobby opens with a network user for each local user
        internal static void Host()
        {
            if (Run.instance) Run.instance.End();
            SceneManager.LoadScene("lobby");
            foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
            {
                if (localUser.currentNetworkUser) continue;
                GameObject user = new GameObject("NetworkUser");
                UnityEngine.Object.DontDestroyOnLoad(user);
                localUser.currentNetworkUser = user.AddComponent<NetworkUser>();
            }
            new GameObject("PreGameController").AddComponent<PreGameController>();
        }
    }

    // the chosen variant of each skill slot of a body; a slot is its index among the body's GenericSkills
    public class Loadout
    {
        private readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();

        public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint variant) => variants[(bodyIndex, skillSlot)] = variant;

        internal void Apply(CharacterBody body)
        {
            GenericSkill[] slots = body.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
                if (variants.TryGetValue((body.bodyIndex, i), out uint variant))
                    slots[i].SetLoadoutVariant((int)variant);
        }
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        private BodyIndex shownBody = BodyIndex.None;
        private GameObject display;

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        // the character select shows the display of the survivor the local user prefers
        private void Update()
        {
            NetworkUser user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            if (!user || user.bodyIndexPreference == shownBody) return;
            shownBody = user.bodyIndexPreference;
            if (display) Destroy(display);
            SurvivorDef survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(shownBody));
            display = survivor && survivor.displayPrefab ? Instantiate(survivor.displayPrefab, Vector3.zero, Quaternion.identity) : null;
        }

        internal void StartRun()
        {
            GameObject runObject = new GameObject("Run");
            DontDestroyOnLoad(runObject);
            Run run = runObject.AddComponent<Run>();
            run.selectedDifficulty = selectedDifficulty;
            foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
                if (localUser.currentNetworkUser) run.AddPlayer(localUser.currentNetworkUser);
            // each local user's HUD follows that user's master, for as long as the run lasts
            foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
            {
                GameObject hud = new GameObject("HUD");
                hud.transform.SetParent(runObject.transform);
                hud.AddComponent<RoR2.UI.HUD>().targetMaster = localUser.currentNetworkUser ? localUser.currentNetworkUser.master : null;
            }
            AchievementManager.Install();
            // The first stage is always golemplains in this stub, whereas the game picks the first
            // stage from among its first-stage scenes.
            run.AdvanceStage("golemplains");
        }
    }

    public partial class Run
    {
        internal void AddPlayer(NetworkUser user)
        {
            GameObject masterObject = new GameObject("PlayerMaster");
            DontDestroyOnLoad(masterObject);
            masterObject.AddComponent<Inventory>();
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference) ?? BodyCatalog.FindBodyPrefab("CommandoBody");
            masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            user.master = master;
        }

        // the next stage's scene loads with its ground, a world collider whose top is y = 0; its Stage
        // spawns the players and the teleporter is there
        public void AdvanceStage(string sceneName)
        {
            if (SceneCatalog.mostRecentSceneDef) stageClearCount++;
            SceneCatalog.mostRecentSceneDef = SceneCatalog.GetSceneDefFromSceneName(sceneName);
            SceneManager.LoadScene(sceneName);
            // This stub builds the ground collider and the teleporter in code; in the game, a
            // stage's scene carries its own ground, and its scene director places the teleporter.
            BoxCollider ground = new GameObject("Ground") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -5f, 0f);
            ground.size = new Vector3(10000f, 10f, 10000f);
            new GameObject("Stage").AddComponent<Stage>().sceneDef = SceneCatalog.mostRecentSceneDef;
            new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        }

        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            onClientGameOverGlobal?.Invoke(this, new RunReport { gameEnding = gameEndingDef });
            End();
        }

        internal void End()
        {
            AchievementManager.Uninstall();
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray()) DestroyImmediate(player.gameObject);
            DestroyImmediate(gameObject);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        [NonSerialized] public SceneDef sceneDef;

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        private void Start()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances) RespawnCharacter(player.master);
            onStageStartGlobal?.Invoke(this);
        }

        public void RespawnCharacter(CharacterMaster master)
        {
            // Bodies spawn at the origin in this stub, whereas the game puts a respawned player at
            // one of the stage's spawn points.
            CharacterBody body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            NetworkUser user = master.GetComponent<PlayerCharacterMasterController>()?.networkUser;
            if (body && user) user.loadout.Apply(body);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        internal static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public NetworkUser networkUser;
        // the player's skill buttons held down (Primary, Secondary, Utility, Special), as read from the input device
        public readonly bool[] skillButtons = new bool[4];
        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake() { instances.Add(this); }
        private void OnDestroy() { instances.Remove(this); }

        private void Update()
        {
            InputBankTest inputs = master.GetBody()?.inputBank;
            if (!inputs) return;
            inputs.skill1.down = skillButtons[0];
            inputs.skill2.down = skillButtons[1];
            inputs.skill3.down = skillButtons[2];
            inputs.skill4.down = skillButtons[3];
        }
    }
}
