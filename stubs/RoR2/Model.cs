// Stand-in for the game's RoR2 model parts: character model, item displays, skins, locators (game not available here).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public static Material ghostMaterial;
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public bool autoPopulateLightInfos = true;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        /// <summary>
        /// This stub's Update never reads invisibilityCount, so it hides nothing; in the game a
        /// positive count changes how the model draws.
        /// </summary>
        [NonSerialized] public int invisibilityCount;
        [NonSerialized] public bool materialsDirty = true;
        [NonSerialized] public readonly List<ItemIndex> enabledItemDisplays = new List<ItemIndex>();
        private readonly Dictionary<ItemIndex, List<GameObject>> itemDisplayObjects = new Dictionary<ItemIndex, List<GameObject>>();

        // each renderer draws with its default material, given again when the infos are marked dirty;
        // then the displays of the items the body holds, placed by the rule set on the named children
        private void Update()
        {
            if (materialsDirty)
            {
                materialsDirty = false;
                foreach (RendererInfo info in baseRendererInfos)
                    if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
            }
            Inventory inventory = body ? body.inventory : null;
            if (!inventory || !itemDisplayRuleSet) return;
            foreach (ItemDisplayRuleSet.KeyAssetRuleGroup group in itemDisplayRuleSet.keyAssetRuleGroups)
            {
                if (!(group.keyAsset is ItemDef item)) continue;
                bool held = inventory.GetItemCount(item.itemIndex) > 0;
                if (held == enabledItemDisplays.Contains(item.itemIndex)) continue;
                if (!held)
                {
                    enabledItemDisplays.Remove(item.itemIndex);
                    foreach (GameObject display in itemDisplayObjects[item.itemIndex]) Destroy(display);
                    continue;
                }
                enabledItemDisplays.Add(item.itemIndex);
                var displays = itemDisplayObjects[item.itemIndex] = new List<GameObject>();
                foreach (ItemDisplayRule rule in group.displayRuleGroup.rules ?? new ItemDisplayRule[0])
                {
                    Transform parent = GetComponent<ChildLocator>()?.FindChild(rule.childName);
                    // LimbMask rules are skipped here, where the game hides the masked limb.
                    // Equipment key assets are also passed over by the ItemDef check above.
                    if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab || !rule.followerPrefab || !parent) continue;
                    GameObject display = Instantiate(rule.followerPrefab, parent);
                    display.transform.localPosition = rule.localPos;
                    display.transform.localRotation = Quaternion.Euler(rule.localAngles);
                    display.transform.localScale = rule.localScale;
                    displays.Add(display);
                }
            }
        }
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public AssetReference keyAssetAddress;
            public DisplayRuleGroup displayRuleGroup;
        }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }
        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        // the model wears the loadout's skin when it starts; the stand-in's loadout chooses none, so the first
        private void Start()
        {
            if (skins.Length == 0) return;
            SkinDef skin = skins[0];
            CharacterModel.RendererInfo[] infos = (CharacterModel.RendererInfo[])skin.rendererInfos.Clone();
            for (int i = 0; i < infos.Length; i++) infos[i].renderer = Part(skin, infos[i].renderer)?.GetComponent<Renderer>();
            CharacterModel model = GetComponent<CharacterModel>();
            model.baseRendererInfos = infos;
            model.materialsDirty = true;
            foreach (SkinDef.GameObjectActivation activation in skin.gameObjectActivations)
                Part(skin, activation.gameObject)?.gameObject.SetActive(activation.shouldActivate);
            foreach (SkinDef.MeshReplacement replacement in skin.meshReplacements)
                if (Part(skin, replacement.renderer)?.GetComponent<SkinnedMeshRenderer>() is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
        }

        // the skin names parts of its root object; this model holds the same part at the same path
        private Transform Part(SkinDef skin, UnityEngine.Object part)
        {
            if (!part) return null;
            Transform root = skin.rootObject ? skin.rootObject.transform : transform;
            string path = null;
            for (Transform t = Cloner.TransformOf(part); t && t != root; t = t.parent) path = path == null ? t.name : t.name + "/" + path;
            return path == null ? transform : transform.Find(path);
        }
    }

    public class AimAnimator : MonoBehaviour
    {
        public float yawRangeMin = -135f, yawRangeMax = 135f;
        public float giveupDuration;
    }

    public class RagdollController : MonoBehaviour
    {
        public Transform[] bones = new Transform[0];
        public MonoBehaviour[] componentsToDisableOnRagdoll = new MonoBehaviour[0];
    }

    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        [NonSerialized] public EffectData effectData;
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public Vector3 start;
    }

    public static class EffectManager
    {
        // a live copy of the effect at the data's place, gone after a while
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab) return;
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData;
            if (component && component.applyScale) effect.transform.localScale = Vector3.one * effectData.scale;
            // The transmit flag is ignored, so nothing is sent to other clients. Each copy is
            // destroyed after a fixed 2 s rather than when the prefab's own timer or particles
            // end, as in the game.
            UnityEngine.Object.Destroy(effect, 2f);
        }
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Util.QuaternionSafeLookRotation(normal) }, transmit);
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!obj) return;
            ModelLocator locator = obj.GetComponent<ModelLocator>();
            ChildLocator children = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform muzzle = children ? children.FindChild(muzzleName) : null;
            // The flash is placed where the muzzle is at spawn time but is not attached to it,
            // while the game can keep it on the named child.
            SpawnEffect(effectPrefab, new EffectData { origin = muzzle ? muzzle.position : obj.transform.position }, transmit);
        }
    }
}
