// Stand-in for the game's RoR2 catalogs and content defs (game not available here): filled by GameContent and the loaded content packs.
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }
    public enum NetworkSoundEventIndex { Invalid = -1 }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        [NonSerialized] public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        [NonSerialized] public BuffIndex buffIndex = BuffIndex.None;
    }

    public class ItemDef : ScriptableObject
    {
        public string nameToken;
        public GameObject pickupModelPrefab;
        [NonSerialized] public ItemIndex itemIndex = ItemIndex.None;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
        [NonSerialized] public int index = -1;
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        [NonSerialized] public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public EffectDef() { }
        public EffectDef(GameObject effectPrefab) { prefab = effectPrefab; }
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static void Add(GameObject prefab)
        {
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            if (body) body.bodyIndex = (BodyIndex)bodyPrefabs.Count;
            bodyPrefabs.Add(prefab);
        }
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodyPrefabs.FindIndex(p => p.name == bodyName);
        public static BodyIndex FindBodyIndex(GameObject bodyObject) { CharacterBody b = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null; return b ? b.bodyIndex : BodyIndex.None; }
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Count ? bodyPrefabs[(int)bodyIndex] : null;
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static string GetBodyName(BodyIndex bodyIndex) { GameObject p = GetBodyPrefab(bodyIndex); return p ? p.name : null; }
    }

    public static class MasterCatalog
    {
        public struct MasterIndex : IEquatable<MasterIndex>
        {
            public readonly int i;
            public MasterIndex(int i) { this.i = i; }
            public static readonly MasterIndex none = new MasterIndex(-1);
            public bool Equals(MasterIndex other) => i == other.i;
            public override bool Equals(object obj) => obj is MasterIndex m && Equals(m);
            public override int GetHashCode() => i;
            public static bool operator ==(MasterIndex a, MasterIndex b) => a.i == b.i;
            public static bool operator !=(MasterIndex a, MasterIndex b) => a.i != b.i;
        }
        private static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        internal static void Add(GameObject prefab) => masterPrefabs.Add(prefab);
        public static MasterIndex FindMasterIndex(GameObject masterPrefab) => new MasterIndex(masterPrefabs.IndexOf(masterPrefab));
        public static MasterIndex FindMasterIndex(string masterName) => new MasterIndex(masterPrefabs.FindIndex(p => p.name == masterName));
        public static GameObject GetMasterPrefab(MasterIndex masterIndex) => masterIndex.i >= 0 && masterIndex.i < masterPrefabs.Count ? masterPrefabs[masterIndex.i] : null;
        public static GameObject FindMasterPrefab(string masterName) => GetMasterPrefab(FindMasterIndex(masterName));
        public static MasterIndex FindAiMasterIndexForBody(BodyIndex bodyIndex) => new MasterIndex(masterPrefabs.FindIndex(p => BodyCatalog.FindBodyIndex(p.GetComponent<CharacterMaster>().bodyPrefab) == bodyIndex));
    }

    public static class SurvivorCatalog
    {
        private static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) => (int)survivorIndex >= 0 && (int)survivorIndex < survivorDefs.Count ? survivorDefs[(int)survivorIndex] : null;
        internal static void Add(SurvivorDef def) { def.survivorIndex = (SurvivorIndex)survivorDefs.Count; survivorDefs.Add(def); }
        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex bodyIndex)
        {
            SurvivorDef def = survivorDefs.Find(d => d.bodyPrefab && BodyCatalog.FindBodyIndex(d.bodyPrefab) == bodyIndex && bodyIndex != BodyIndex.None);
            return def ? def.survivorIndex : SurvivorIndex.None;
        }
    }

    public static class BuffCatalog
    {
        private static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static void Add(BuffDef def) { def.buffIndex = (BuffIndex)buffDefs.Count; buffDefs.Add(def); }
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => (int)buffIndex >= 0 && (int)buffIndex < buffDefs.Count ? buffDefs[(int)buffIndex] : null;
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        internal static void Add(ItemDef def) { def.itemIndex = (ItemIndex)itemDefs.Count; itemDefs.Add(def); }
        public static ItemIndex FindItemIndex(string itemName) { ItemDef d = itemDefs.Find(i => i.name == itemName); return d ? d.itemIndex : ItemIndex.None; }
    }

    /// <summary>
    /// Only registration exists here; the game's effect catalog can also return a def by index or
    /// find the index for a prefab, which this stub cannot.
    /// </summary>
    public static class EffectCatalog
    {
        private static readonly List<EffectDef> effectDefs = new List<EffectDef>();
        internal static void Add(EffectDef def) { def.index = (EffectIndex)effectDefs.Count; effectDefs.Add(def); }
    }

    /// <summary>
    /// This stub only numbers the defs; the game's catalog can also find an index by event name.
    /// </summary>
    public static class NetworkSoundEventCatalog
    {
        private static readonly List<NetworkSoundEventDef> defs = new List<NetworkSoundEventDef>();
        internal static void Add(NetworkSoundEventDef def) { def.index = (NetworkSoundEventIndex)defs.Count; defs.Add(def); }
    }

    public static class UnlockableCatalog
    {
        private static readonly List<UnlockableDef> defs = new List<UnlockableDef>();
        internal static void Add(UnlockableDef def) { def.index = defs.Count; defs.Add(def); }
    }

    public static class EntityStateCatalog
    {
        private static readonly List<Type> stateTypes = new List<Type>();
        internal static void Add(Type stateType) => stateTypes.Add(stateType);
    }

    public static class SceneCatalog
    {
        private static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        public static SceneDef mostRecentSceneDef { get; internal set; }
        internal static void Add(SceneDef def) => sceneDefs.Add(def);
        public static SceneDef GetSceneDefFromSceneName(string sceneName) => sceneDefs.Find(d => d.cachedName == sceneName);
    }

    // takes each content pack the ContentManager loads into the catalogs
    internal static class ContentPackCatalogs
    {
        internal static void Assign(ContentPack[] packs)
        {
            foreach (ContentPack pack in packs)
            {
                foreach (GameObject p in pack.bodyPrefabs) BodyCatalog.Add(p);
                foreach (GameObject p in pack.masterPrefabs) MasterCatalog.Add(p);
                foreach (SurvivorDef d in pack.survivorDefs) SurvivorCatalog.Add(d);
                foreach (BuffDef d in pack.buffDefs) BuffCatalog.Add(d);
                foreach (ItemDef d in pack.itemDefs) ItemCatalog.Add(d);
                foreach (EffectDef d in pack.effectDefs) EffectCatalog.Add(d);
                foreach (NetworkSoundEventDef d in pack.networkSoundEventDefs) NetworkSoundEventCatalog.Add(d);
                foreach (UnlockableDef d in pack.unlockableDefs) UnlockableCatalog.Add(d);
                foreach (Type t in pack.entityStateTypes) EntityStateCatalog.Add(t);
            }
        }
    }
}
