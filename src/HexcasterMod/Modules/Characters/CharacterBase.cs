/*
 * The frame a character is built in. Initialize makes the character the static instance and
 * loads its asset bundle, then runs InitializeCharacter and finally fills the model's item
 * display rules. The base InitializeCharacter makes the body prefab as a copy of the game's
 * CommandoBody with the BodyInfo's stats, swaps Commando's model for the bundle's model, and
 * gives that model its ChildLocator, CharacterModel (renderers from customRendererInfos) and main
 * hurt box. The state machine, skill, skin and master steps are the character's own; it calls
 * them from its InitializeCharacter.
 */
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace HexcasterMod.Modules.Characters
{
    public abstract class CharacterBase<T> where T : CharacterBase<T>
    {
        public static T instance;

        // the file name of the bundle, in the AssetBundles folder beside the mod's dll
        public abstract string assetBundleName { get; }

        public abstract string bodyName { get; }
        public abstract string masterName { get; }
        public abstract string modelPrefabName { get; }

        public abstract BodyInfo bodyInfo { get; }
        public abstract CustomRendererInfo[] customRendererInfos { get; }
        public abstract ItemDisplaysBase itemDisplays { get; }

        public abstract AssetBundle assetBundle { get; protected set; }
        public abstract GameObject bodyPrefab { get; protected set; }
        public abstract CharacterBody prefabCharacterBody { get; protected set; }
        public abstract GameObject characterModelObject { get; protected set; }
        public abstract CharacterModel prefabCharacterModel { get; protected set; }

        // both read once, since building them loads icons and materials
        protected BodyInfo characterBodyInfo;
        protected CustomRendererInfo[] rendererInfos;

        public virtual void Initialize()
        {
            // both are read by code that runs before the body exists
            instance = this as T;
            if (assetBundle == null)
            {
                string path = Path.Combine(Path.GetDirectoryName(HexcasterPlugin.instance.Info.Location), "AssetBundles", assetBundleName);
                assetBundle = AssetBundle.LoadFromFile(path);
                if (!assetBundle)
                {
                    Log.Error($"Couldn't load the asset bundle {path}");
                }
            }

            InitializeCharacter();

            InitializeItemDisplays();
        }

        public virtual void InitializeCharacter()
        {
            characterBodyInfo = bodyInfo;
            bodyPrefab = CreateBodyPrefab(characterBodyInfo);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();

            rendererInfos = customRendererInfos;
            characterModelObject = CreateModel();
            prefabCharacterModel = characterModelObject.GetComponent<CharacterModel>();

            Content.AddCharacterBodyPrefab(bodyPrefab);
        }

        public abstract void InitializeEntityStateMachines();
        public abstract void InitializeSkills();
        public abstract void InitializeSkins();
        public abstract void InitializeCharacterMaster();

        // the rules are filled in after the whole character is built
        public virtual void InitializeItemDisplays()
        {
            ItemDisplaysBase displays = itemDisplays;
            if (displays == null)
            {
                return;
            }

            ItemDisplayRuleSet itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            itemDisplayRuleSet.name = "idrs" + bodyName;
            prefabCharacterModel.itemDisplayRuleSet = itemDisplayRuleSet;

            displays.SetItemDisplays(itemDisplayRuleSet);
        }

        // Commando's body brings the motor, health, team, interaction and camera parts; the stats
        // and names are this character's
        private GameObject CreateBodyPrefab(BodyInfo info)
        {
            GameObject template = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            GameObject newBody = PrefabAPI.InstantiateClone(template, info.bodyName, true);

            CharacterBody body = newBody.GetComponent<CharacterBody>();
            body.baseNameToken = info.bodyNameToken;
            body.subtitleNameToken = info.subtitleNameToken;
            body.portraitIcon = info.characterPortrait;
            body.bodyColor = info.bodyColor;

            body._defaultCrosshairPrefab = info.crosshair;
            body.preferredPodPrefab = info.podPrefab;

            // health and regen grow by 30% and 20% of their base each level
            body.baseMaxHealth = info.maxHealth;
            body.levelMaxHealth = info.maxHealth * 0.3f;
            body.baseRegen = info.healthRegen;
            body.levelRegen = info.healthRegen * 0.2f;
            body.baseArmor = info.armor;

            body.baseJumpCount = info.jumpCount;
            body.baseMoveSpeed = info.moveSpeed;

            return newBody;
        }

        // replaces the copied body's model with the bundle's one, under the same model base
        private GameObject CreateModel()
        {
            GameObject modelAsset = assetBundle ? assetBundle.LoadAsset<GameObject>(modelPrefabName) : null;
            if (!modelAsset)
            {
                Log.Error($"Couldn't load the model {modelPrefabName} from the asset bundle");
            }

            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            Transform modelBase = modelLocator.modelBaseTransform ? modelLocator.modelBaseTransform : bodyPrefab.transform;
            if (modelLocator.modelTransform)
            {
                Object.DestroyImmediate(modelLocator.modelTransform.gameObject);
            }

            GameObject model = Object.Instantiate(modelAsset);
            model.name = modelPrefabName;
            model.transform.SetParent(modelBase, false);

            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase;

            CharacterDirection characterDirection = bodyPrefab.GetComponent<CharacterDirection>();
            if (characterDirection)
            {
                characterDirection.targetTransform = modelBase;
                characterDirection.modelAnimator = model.GetComponent<Animator>();
            }

            CharacterModel characterModel = SetupCharacterModel(model);
            characterModel.body = prefabCharacterBody;

            SetupHurtBox(model);

            return model;
        }

        /// <summary>
        /// A model without a ChildLocator gets one that names every transform under it, so each
        /// part is found by its own name. The renderer infos follow customRendererInfos, in order;
        /// an entry without a material keeps the renderer's own.
        /// </summary>
        protected CharacterModel SetupCharacterModel(GameObject model)
        {
            ChildLocator childLocator = model.GetComponent<ChildLocator>();
            if (!childLocator)
            {
                childLocator = model.AddComponent<ChildLocator>();
                List<ChildLocator.NameTransformPair> pairs = new List<ChildLocator.NameTransformPair>();
                foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                {
                    if (child != model.transform)
                    {
                        pairs.Add(new ChildLocator.NameTransformPair { name = child.name, transform = child });
                    }
                }
                childLocator.transformPairs = pairs.ToArray();
            }

            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (!characterModel)
            {
                characterModel = model.AddComponent<CharacterModel>();
            }
            characterModel.autoPopulateLightInfos = true;

            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>();
            foreach (CustomRendererInfo customInfo in rendererInfos)
            {
                Transform child = childLocator.FindChild(customInfo.childName);
                Renderer renderer = child ? child.GetComponent<Renderer>() : null;
                if (!renderer)
                {
                    Log.Warning($"{model.name} has no renderer {customInfo.childName}");
                    continue;
                }
                infos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = customInfo.material ? customInfo.material : renderer.sharedMaterial,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false
                });
            }
            characterModel.baseRendererInfos = infos.ToArray();

            return characterModel;
        }

        // the model's MainHurtbox collider is what attacks and searches find the body by
        private void SetupHurtBox(GameObject model)
        {
            Transform mainHurtboxTransform = model.transform.Find("MainHurtbox");
            if (!mainHurtboxTransform)
            {
                Log.Warning($"{model.name} has no MainHurtbox, so nothing can hit the body");
                return;
            }

            HurtBoxGroup hurtBoxGroup = model.AddComponent<HurtBoxGroup>();

            HurtBox mainHurtbox = mainHurtboxTransform.gameObject.AddComponent<HurtBox>();
            mainHurtbox.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            mainHurtbox.isBullseye = true;
            mainHurtbox.damageModifier = HurtBox.DamageModifier.Normal;
            mainHurtbox.hurtBoxGroup = hurtBoxGroup;
            mainHurtbox.indexInGroup = 0;

            hurtBoxGroup.hurtBoxes = new HurtBox[] { mainHurtbox };
            hurtBoxGroup.mainHurtBox = mainHurtbox;
            hurtBoxGroup.bullseyeCount = 1;
        }
    }

    /// <summary>
    /// The names, stats and looks a body starts with.
    /// </summary>
    public class BodyInfo
    {
        public string bodyName;
        public string bodyNameToken;
        public string subtitleNameToken;

        public Texture characterPortrait;
        public Color bodyColor = Color.white;

        // where the survivor sits in character select
        public float sortPosition = 100f;

        public GameObject crosshair;
        public GameObject podPrefab;

        public float maxHealth = 100f;
        public float healthRegen;
        public float armor;

        public int jumpCount = 1;
        public float moveSpeed = 7f;
    }

    /// <summary>
    /// A renderer of the model, named as in its ChildLocator, and the material it shows by
    /// default (its own when none is given).
    /// </summary>
    public class CustomRendererInfo
    {
        public string childName;
        public Material material;
    }
}
