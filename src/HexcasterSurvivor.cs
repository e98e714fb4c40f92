/*
 * Registers a playable survivor whose setup runs in a fixed order inside InitializeCharacter:
 * skill families, code-built gear, model scaling, skin, AI master, extra body components, and
 * finally global hooks. The damage hook does nothing while no such body is alive. Otherwise it
 * raises damage against hexed targets, heals on lifedrink hits, sends chain-lightning arcs under
 * the patron buff, pulls grasp targets, applies or extends the hex, and retaliates for Armor of
 * Agathys. The death hook heals the responsible or nearest caster and spreads the hex to the
 * victim's nearby teammates. All hook state is static and shared by every instance: the cached
 * body index, the live-body counter, per-attacker retaliation times and reusable target lists.
 */
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Networking;
using System;
using HexcasterMod.Modules;
using HexcasterMod.Modules.Characters;
using HexcasterMod.Survivors.Hexcaster.Components;
using HexcasterMod.Survivors.Hexcaster.SkillStates;
using System.Linq;
using R2API;
using RoR2.Skills;
using EntityStates;

namespace HexcasterMod.Survivors.Hexcaster
{
    /// <summary>
    /// The properties below give the base class its asset, body, master and token names.
    /// InitializeCharacter adds this survivor's own setup on top of base.InitializeCharacter.
    /// </summary>
    public class HexcasterSurvivor : SurvivorBase<HexcasterSurvivor>
    {
        // cached body index, checked in HealthComponent.TakeDamageProcess
        private static BodyIndex hexcasterBodyIndex = BodyIndex.None;
        /// <summary>
        /// A null or destroyed body returns false, because Unity's bool conversion catches both
        /// cases.
        /// </summary>
        private static bool IsHexcaster(CharacterBody body)
        {
            if (!body) return false;
            // The index is resolved on first use and then cached. While the catalog lookup still
            // returns None, the lookup is repeated on every call.
            if (hexcasterBodyIndex == BodyIndex.None) hexcasterBodyIndex = BodyCatalog.FindBodyIndex("HexcasterBody");
            return body.bodyIndex == hexcasterBodyIndex;
        }

        /// <summary>
        /// Credits a hit or kill to a caster. The attacker itself counts first; otherwise, if the
        /// attacker is a minion, its owner's body counts when that body is this survivor. For
        /// example, a drone owned by a caster yields the caster's body, and a drone owned by anyone
        /// else yields null.
        /// </summary>
        private static CharacterBody GetHexcasterOwner(CharacterBody attacker, CharacterMaster attackerMaster)
        {
            if (IsHexcaster(attacker)) return attacker;
            CharacterMaster owner = attackerMaster && attackerMaster.minionOwnership ? attackerMaster.minionOwnership.ownerMaster : null;
            CharacterBody ownerBody = owner ? owner.GetBody() : null;
            return IsHexcaster(ownerBody) ? ownerBody : null;
        }

        /// <summary>
        /// Linear scan over every live body instance, keeping only living casters. It compares
        /// squared distances, which gives the same ordering without square roots. Returns null when
        /// no caster is alive.
        /// </summary>
        private static CharacterBody FindNearestHexcaster(Vector3 position)
        {
            CharacterBody nearest = null;
            float d2 = float.MaxValue;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!IsHexcaster(b) || !b.healthComponent || !b.healthComponent.alive) continue;
                float d = (b.corePosition - position).sqrMagnitude;
                if (d < d2) { d2 = d; nearest = b; }
            }
            return nearest;
        }

        /// <summary>
        /// Every token key built in this class starts with this string, so it has to match the keys
        /// registered for the language strings.
        /// </summary>
        public const string HEXCASTER_PREFIX = "PELBELIA_HEXCASTER_";

        //used when building skills
        public static SkillDef hexbladeSkillDef;

        /// <summary>
        /// Goes up when a caster body starts and down when one is destroyed, never below zero. The
        /// damage hook returns straight to orig while this is zero.
        /// </summary>
        private static int liveHexcasters;

        /// <summary>
        /// Played at the attacker's position on each Armor of Agathys retaliation; the effect is
        /// skipped while this is null.
        /// </summary>
        public static GameObject agathysHitEffect;

        //used when loading the asset bundle
        public override string assetBundleName => "hexcasterbundle";

        //used when registering your survivor's language tokens - uppercase name of your survivor
        public override string bodyName => "HexcasterBody";

        //name of your master body object
        public override string masterName => "HexcasterMonsterMaster";

        /// <summary>
        /// Three states: null until the asset bundle exists, then true or false depending on
        /// whether the bundle holds "mdlHexcaster".
        /// </summary>
        private bool? hasOwnModel;
        /// <summary>
        /// Guards the single diagnostic log line written on the first patron arc attempt.
        /// </summary>
        private static bool loggedArc;
        /// <summary>
        /// Incremented once for each arc orb actually sent; nothing in this class resets it.
        /// </summary>
        public static int patronArcsReleased;

        //used when building your model prefab -- view documentation
        //DON'T USE SPACES OR SYMBOLS HERE
        private bool HasOwnModel
        {
            get
            {
                // If the bundle is not loaded yet, the value stays uncached and the getter returns
                // false. The name properties below then report the fallback prefabs until a later
                // read finds the bundle.
                if (!hasOwnModel.HasValue && assetBundle != null)
                {
                    hasOwnModel = assetBundle.LoadAsset<GameObject>("mdlHexcaster") != null;
                }
                return hasOwnModel ?? false;
            }
        }

        /// <summary>
        /// Without its own model the body reuses the "mdlHenry" and "HenryDisplay" prefabs. Several
        /// later steps (scaling, ragdoll, code-built parts, skin art) are also skipped in that
        /// case.
        /// </summary>
        public override string modelPrefabName => HasOwnModel ? "mdlHexcaster" : "mdlHenry";

        //used when building your display prefab -- view documentation
        public override string displayPrefabName => HasOwnModel ? "HexcasterDisplay" : "HenryDisplay";

        //used when registering your survivor's language tokens -- view documentation
        public override string survivorTokenPrefix => HEXCASTER_PREFIX;

        //used when defining the info of your body such as its name, health, speed, etc.
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = HEXCASTER_PREFIX + "NAME",
            subtitleNameToken = HEXCASTER_PREFIX + "SUBTITLE",

            characterPortrait = HexcasterIcons.Texture("texHexPortrait.png") ?? assetBundle.LoadAsset<Texture>("texHenryIcon"),
            bodyColor = Color.white,

            sortPosition = 100,

            crosshair = Modules.Asset.LoadCrosshair("Standard"),
            podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),

            maxHealth = 110f,
            healthRegen = 1.5f,
            armor = 0f,

            jumpCount = 1,
            moveSpeed = HexcasterStaticValues.moveSpeed,
        };

        //rendering / Model scaffolding
        public override CustomRendererInfo[] customRendererInfos => HasOwnModel ?
            new[]
            {
                new CustomRendererInfo { childName = "SwordModel", material = RapierModel.GetMaterial() },
                new CustomRendererInfo { childName = "Model", material = Modules.Materials.LoadMaterial(assetBundle, "matHexcaster") },
            } :
            new[]
            {
                new CustomRendererInfo { childName = "SwordModel", material = RapierModel.GetMaterial() },
                new CustomRendererInfo { childName = "GunModel" },
                new CustomRendererInfo { childName = "Model" },
            };

        //Adds a UnlockableDef to the body for Loadouts. Optional
        public override UnlockableDef characterUnlockableDef => HexcasterUnlockables.characterUnlockableDef;

        //item display stuff
        public override ItemDisplaysBase itemDisplays => new HexcasterItemDisplays();

        //Added automatically from the set of all assets in the bundle. Assign your own value if you want to skip autofill
        public override AssetBundle assetBundle { get; protected set; }

        //The gameobject of the prefab.
        public override GameObject bodyPrefab { get; protected set; }

        //The character body of your character, should exist within bodyPrefab
        public override CharacterBody prefabCharacterBody { get; protected set; }

        //The gameobject of your model, should be a child of your bodyPrefab, shouldn't contain a charactermodel
        public override GameObject characterModelObject { get; protected set; }

        //The charactermodel of your model prefab
        public override CharacterModel prefabCharacterModel { get; protected set; }

        //The gameobject of your model's display, should be a child of the displayPrefab
        public override GameObject displayPrefab { get; protected set; }

        /// <summary>
        /// Adds nothing of its own; all character work happens in InitializeCharacter.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// The order of steps matters. The entity state machines must exist before skills name
        /// them. AddCodeBuiltParts extends baseRendererInfos before InitializeSkins copies them
        /// into the default skin. The hooks go in last, after the buffs and damage types they
        /// compare against have been initialised.
        /// </summary>
        public override void InitializeCharacter()
        {
            HexcasterUnlockables.Init();

            //need the character unlockable before you initialize the survivordef

            base.InitializeCharacter();

            // Runs after the base setup. The prefab's move speed is therefore written again from
            // HexcasterStaticValues just below.
            HexcasterConfig.Init();

            //apply the configured move speed to the body
            CharacterBody bodyComponent = bodyPrefab.GetComponent<CharacterBody>();

            if (bodyComponent)
            {
                bodyComponent.baseMoveSpeed = HexcasterStaticValues.moveSpeed;
            }

            // The display prefab gets at most one HexPortalIntro, and only when the survivor's own
            // model is in use.
            if (displayPrefab && HasOwnModel && !displayPrefab.GetComponent<HexPortalIntro>())
            {
                displayPrefab.AddComponent<HexPortalIntro>();
            }

            HexcasterDamageTypes.Init();
            HexcasterStates.Init();
            HexcasterTokens.Init();

            HexcasterAssets.Init(assetBundle);

            // The hooks read HexcasterBuffs fields such as hexDebuff, agathysBuff and patronBuff,
            // so this has to run before AddHooks.
            HexcasterBuffs.Init(assetBundle);

            // Skill defs below refer to the "Body", "Weapon", "Weapon2" and "Ward" machines by
            // name, so the machines are created first.
            InitializeEntityStateMachines();
            InitializeSkills();

            // Must come before InitializeSkins: it appends the shield, armour and sigil renderers
            // to baseRendererInfos, which the default skin then copies.
            AddCodeBuiltParts();

            ScaleModel(characterModelObject);
            // The ragdoll is built after the skeleton has been scaled, so it is built on the
            // scaled bones.
            if (HasOwnModel) HexcasterRagdoll.Build(characterModelObject);
            // The display model gets the same skeleton scale as the body model, so the lobby
            // figure matches the in-game size.
            if (displayPrefab && HasOwnModel) ScaleModel(displayPrefab.GetComponentInChildren<CharacterModel>(true)?.gameObject);

            InitializeSkins();
            InitializeCharacterMaster();

            AdditionalBodySetup();

            AddHooks();
        }

        /// <summary>
        /// Scales only the top bone of the skeleton and the MainHurtbox capsule. It returns early
        /// when the model is missing, the fallback model is in use, or the scale is about 1. For
        /// example, a scale of 1.2 turns a capsule radius of 0.5 into 0.6 and a localPosition of
        /// (0, 1, 0) into (0, 1.2, 0).
        /// </summary>
        private void ScaleModel(GameObject model)
        {
            float scale = HexcasterStaticValues.modelSize;
            if (!model || !HasOwnModel || Mathf.Approximately(scale, 1))
            {
                return;
            }

            // scale just the most detailed skinned mesh's root bone, not sibling pieces
            SkinnedMeshRenderer mostDetailed = null;
            // Picks the skinned renderer with the most vertices among those that have a root bone.
            // The first such renderer becomes the candidate, and a later one replaces it only when
            // both meshes exist and its vertex count is strictly higher, so a tie keeps the first.
            foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!smr.rootBone)
                {
                    continue;
                }
                if (!mostDetailed || (smr.sharedMesh && mostDetailed.sharedMesh && smr.sharedMesh.vertexCount > mostDetailed.sharedMesh.vertexCount))
                {
                    mostDetailed = smr;
                }
            }
            Transform bone = mostDetailed ? mostDetailed.rootBone : null;
            // Climbs from the root bone to the ancestor directly under the model transform, so the
            // whole skeleton scales from its top. A chain that never reaches the model logs a
            // warning and leaves everything unscaled.
            while (bone && bone.parent && bone.parent != model.transform)
            {
                bone = bone.parent;
            }
            if (!bone || bone.parent != model.transform)
            {
                Log.Warning("Couldn't find his skeleton to scale");
                return;
            }
            // The scale is multiplied rather than assigned, so any non-unit scale the bone already
            // had is kept.
            bone.localScale *= scale;

            // MainHurtbox sits straight under the model and is positioned in model space
            Transform main = model.transform.Find("MainHurtbox");
            // The hurtbox is not under the skeleton, so its position, radius and height are scaled
            // separately. Without a CapsuleCollider nothing is changed.
            CapsuleCollider mainCap = main ? main.GetComponent<CapsuleCollider>() : null;
            if (mainCap)
            {
                main.localPosition *= scale;
                mainCap.radius *= scale;
                mainCap.height *= scale;
            }
        }

        /// <summary>
        /// Components are added to the prefab, so every spawned body of this survivor carries them.
        /// </summary>
        private void AdditionalBodySetup()
        {
            AddHitboxes();
            SetupItemDisplayAnchors();
            bodyPrefab.AddComponent<HexAnimatorDriver>();
            bodyPrefab.AddComponent<PatronController>();
            bodyPrefab.AddComponent<PatronWhispers>();
            bodyPrefab.AddComponent<HexbreakerShields>();
            bodyPrefab.AddComponent<PatronArmor>();

            // narrow the AimAnimator's yaw range
            AimAnimator anim = characterModelObject.GetComponent<AimAnimator>();
            // Limits aim yaw to 60 degrees either side. A giveupDuration of 0.4 sets how long the
            // aim pose is held after aiming stops.
            if (anim)
            {
                anim.yawRangeMin = -60f;
                anim.yawRangeMax = 60f;
                anim.giveupDuration = 0.4f;
            }
        }

        private void SetupItemDisplayAnchors()
        {
            // Item displays read the prefab model through this static field.
            HexcasterItemDisplays.model = prefabCharacterModel;

            ChildLocator locator = characterModelObject.GetComponent<ChildLocator>();

            // Adds a "Stomach" entry only when the locator has none, so a model that already
            // defines it keeps its own transform.
            if (locator && !locator.FindChild("Stomach"))
            {
                // add a Stomach anchor on the Spine1 bone
                Transform spine = null;
                // Takes the first transform named "Spine1" in hierarchy order, including inactive
                // children. If none exists, no anchor is added.
                foreach (Transform t in characterModelObject.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "Spine1")
                    {
                        spine = t;
                        break;
                    }
                }
                if (spine)
                {
                    // transformPairs is an array, so it is copied to a list, extended and written
                    // back as a new array.
                    var pairs = new System.Collections.Generic.List<ChildLocator.NameTransformPair>(locator.transformPairs);
                    pairs.Add(new ChildLocator.NameTransformPair { name = "Stomach", transform = spine });
                    locator.transformPairs = pairs.ToArray();
                }
            }
        }

        /// <summary>
        /// Every code-built box hangs off AimPivot, 1.2 up from the model origin. Each box is
        /// centred at half its length, so it starts at the pivot and reaches forward. The rapier
        /// box is 11 long centred at 5.5, covering 0 to 11. The sweep is 10.5 deep centred at 4.25,
        /// covering -1 to 9.5, so it reaches slightly behind the pivot.
        /// </summary>
        public void AddHitboxes()
        {
            // This overload takes a child name, so the model must already contain a "SwordHitbox"
            // object.
            Prefabs.SetupHitBoxGroup(characterModelObject, "SwordGroup", "SwordHitbox");

            //pivot the melee hitboxes hang off
            GameObject aimPivot = new GameObject("AimPivot");
            aimPivot.transform.SetParent(characterModelObject.transform, false);
            aimPivot.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            aimPivot.transform.localRotation = Quaternion.identity;

            //long and narrow thrust box
            GameObject rapier = new GameObject("RapierHitbox");
            rapier.transform.SetParent(aimPivot.transform, false);
            rapier.transform.localPosition = new Vector3(0f, 0f, 5.5f);
            rapier.transform.localRotation = Quaternion.identity;
            rapier.transform.localScale = new Vector3(3.0f, 3.0f, 11f);
            Prefabs.SetupHitBoxGroup(characterModelObject, "RapierGroup", rapier.transform);

            //the wide flat one for the backhanded sweep
            GameObject sweep = new GameObject("SweepHitbox");
            sweep.transform.SetParent(aimPivot.transform, false);
            sweep.transform.localPosition = new Vector3(0f, 0f, 4.25f);
            sweep.transform.localRotation = Quaternion.identity;
            sweep.transform.localScale = new Vector3(HexcasterStaticValues.sweepWidth, 4.5f, 10.5f);
            Prefabs.SetupHitBoxGroup(characterModelObject, "SweepGroup", sweep.transform);

            //big to feel like a punch when it lands
            float punchLength = HexcasterStaticValues.hexbreakerReach;
            GameObject punch = new GameObject("PunchHitbox");
            punch.transform.SetParent(aimPivot.transform, false);
            punch.transform.localPosition = new Vector3(0f, 0f, punchLength * 0.5f);
            punch.transform.localScale = new Vector3(4f, 4f, punchLength);
            Prefabs.SetupHitBoxGroup(characterModelObject, "PunchGroup", punch.transform);

            // Same reach as the punch box (0 to 11 forward), but 7 wide and 5 tall instead of 4 by
            // 4.
            float knockLength = HexcasterStaticValues.hexbreakerReach;
            GameObject bash = new GameObject("BashHitbox");
            bash.transform.SetParent(aimPivot.transform, false);
            bash.transform.localPosition = new Vector3(0f, 0f, knockLength * 0.5f);
            bash.transform.localScale = new Vector3(7f, 5f, knockLength);
            Prefabs.SetupHitBoxGroup(characterModelObject, "BashGroup", bash.transform);

            // Builds a 75-degree forward cone out of five boxes under the group name
            // "ShockwavePatronGroup".
            MakeShockwaveHitbox("ShockwavePatronGroup", HexcasterStaticValues.hexbreakerPatronShockwaveLength, HexcasterStaticValues.hexbreakerPatronConeAngle);

            // The trail and glow are added only when the locator finds "SwordModel" and the
            // component is not already there, so running this twice adds no duplicates.
            Transform sword = characterModelObject.GetComponent<ChildLocator>()?.FindChild("SwordModel");
            if (sword && !sword.GetComponent<BladeTrail>()) sword.gameObject.AddComponent<BladeTrail>();
            if (sword && !sword.GetComponent<SwordGlow>()) sword.gameObject.AddComponent<SwordGlow>();
        }

        /// <summary>
        /// Without the survivor's own model nothing is attached, and the renderer list is left
        /// unchanged.
        /// </summary>
        private void AddCodeBuiltParts()
        {
            if (!HasOwnModel)
            {
                return;
            }
            KiteShieldModel.Attach(characterModelObject);
            PatronArmorModel.Attach(characterModelObject);
            HexcasterSkinArt.AttachSigils(characterModelObject);

            // The display model gets the same shield, armour and sigil pieces, so the lobby figure
            // matches the body.
            CharacterModel displayModel = displayPrefab ? displayPrefab.GetComponentInChildren<CharacterModel>(true) : null;
            if (displayModel)
            {
                KiteShieldModel.Attach(displayModel.gameObject);
                PatronArmorModel.Attach(displayModel.gameObject);
                HexcasterSkinArt.AttachSigils(displayModel.gameObject);
            }

            // The renderer list is rebuilt from a copy of the existing entries plus every renderer
            // found under the code-built pieces.
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>(prefabCharacterModel.baseRendererInfos);
            foreach (Transform t in characterModelObject.GetComponentsInChildren<Transform>(true))
            {
                // Pieces are matched by name: "HexbreakerShieldL", "HexbreakerShieldR", any name
                // starting with "PatronArmor_", "HexSigilVisor" and "HexSigilChest". A piece
                // created under a different name would be left out of the list.
                bool gearPiece = t.name == "HexbreakerShieldL" || t.name == "HexbreakerShieldR" || t.name.StartsWith("PatronArmor_");
                bool sigil = t.name == "HexSigilVisor" || t.name == "HexSigilChest";
                if (!gearPiece && !sigil)
                {
                    continue;
                }
                // Every MeshRenderer under a matched piece is registered, inactive ones included.
                // Only the sigil renderers get ignoreOverlays set; the shield and armour renderers
                // receive overlays like the body.
                foreach (MeshRenderer r in t.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // the sigils ignore overlays
                    infos.Add(new CharacterModel.RendererInfo
                    {
                        renderer = r,
                        defaultMaterial = r.sharedMaterial,
                        defaultShadowCastingMode = r.shadowCastingMode,
                        ignoreOverlays = sigil
                    });
                }
            }

            prefabCharacterModel.baseRendererInfos = infos.ToArray();
        }

        /// <summary>
        /// Builds a 128 by 128 icon with no mipmaps. Pixels where x + y &lt; 128 take `from` and
        /// the rest take `to`, which splits the square along its diagonal. Pixels within 20.48 of
        /// (64, 64) take `accent`. For example, (10, 10) gets `from`, (100, 100) gets `to`, and
        /// (70, 60), about 7.2 from the centre, gets `accent`.
        /// </summary>
        private static Sprite MakeSkinIcon(Color from, Color to, Color accent)
        {
            // procedural icon keyed to the skin's body colours and its sigil accent
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            Color[] px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // accent disc in the middle, body halves split diagonally
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(64, 64));
                    Color c = (x + y) < 128 ? from : to;
                    if (dist < 20.48f)
                    {
                        c = accent;
                    }
                    // SetPixels expects the array row by row starting from the bottom row, so the
                    // index is y * 128 + x.
                    px[y * 128 + x] = c;
                }
            }
            tex.SetPixels(px);
            // The pixel changes only reach the GPU after Apply, so the sprite would show stale
            // data without it.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Splits the length into five equal segments. Each box's width is the cone's width at the
        /// segment's far end plus 1.5, but never less than 3. Take length 10 and 75 degrees, so
        /// tan(37.5°) is about 0.767. Segment 0 covers 0 to 2 and is max(3, 4.57) = 4.57 wide.
        /// Segment 4 covers 8 to 10 and is 16.85 wide. Heights are 4 + to * 0.15, giving 4.3 and
        /// 5.5.
        /// </summary>
        private void MakeShockwaveHitbox(string groupName, float length, float coneAngle)
        {
            // a forward cone in five segments, widening along its length
            Transform[] hitboxes = new Transform[5];
            float tan = Mathf.Tan(coneAngle * 0.5f * Mathf.Deg2Rad);
            for (int i = 0; i < 5; i++)
            {
                float from = length * i / 5f;
                float to = length * (i + 1) / 5f;
                float width = Mathf.Max(3f, 2f * to * tan + 1.5f);

                GameObject h = new GameObject(groupName.Replace("Group", "Hitbox") + i);
                h.transform.SetParent(characterModelObject.transform, false);
                // Each box is 0.5 deeper than its segment and shifted 0.5 forward. Segment 0
                // therefore spans 0.25 to 2.75 and segment 1 spans 2.25 to 4.75, so neighbouring
                // boxes overlap by 0.5 and leave no gap. These boxes sit directly under the model,
                // not under AimPivot.
                h.transform.localPosition = new Vector3(0f, 1.2f, (from + to) * 0.5f + 0.5f);
                h.transform.localRotation = Quaternion.identity;
                h.transform.localScale = new Vector3(width, 4f + to * 0.15f, to - from + 0.5f);
                hitboxes[i] = h.transform;
            }
            Prefabs.SetupHitBoxGroup(characterModelObject, groupName, hitboxes);
        }

        /// <summary>
        /// Clears existing machines and adds four. "Body" is the main machine, given
        /// GenericCharacterMain and SpawnTeleporterState. "Weapon", "Weapon2" and "Ward" are
        /// separate machines, so a primary, a secondary or special, and the Agathys ward can each
        /// run a state at the same time.
        /// </summary>
        public override void InitializeEntityStateMachines()
        {
            Prefabs.ClearEntityStateMachines(bodyPrefab);

            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon");
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2");
            Prefabs.AddEntityStateMachine(bodyPrefab, "Ward");
        }

        public override void InitializeSkills()
        {
            // Clears existing slots first, so each family below is created exactly once and slots
            // are created in the order the calls appear.
            Skills.ClearGenericSkills(bodyPrefab);

            AddPassiveDisplay();
            AddPrimarySkills();

            AddSecondarySkills();

            AddUtilitySkills();

            AddSpecialSkills();
            AddPatronVoiceOption();
        }

        /// <summary>
        /// Option is a local helper. It builds a def whose name and description tokens are
        /// HEXCASTER_PREFIX + token + "_NAME" or "_DESCRIPTION", and falls back to the passive icon
        /// when the named icon is missing. The defs have no activation state; they are loadout
        /// choices in the "PatronVoice" family. The static fields expose the three defs to
        /// PatronWhispers.
        /// </summary>
        private void AddPatronVoiceOption()
        {
            SkillDef Option(string name, string token, string icon) => Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = name, skillNameToken = HEXCASTER_PREFIX + token + "_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + token + "_DESCRIPTION",
                skillIcon = HexcasterIcons.Sprite(icon) ?? HexcasterIcons.Sprite("texHexPassive.png")
            });
            GenericSkill slot = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "PatronVoice", "PatronVoice", false);
            PatronWhispers.textDef = Option("HexcasterPatronVoiceText", "PATRONVOICE_TEXT", "texHexVoiceText.png");
            PatronWhispers.voiceDef = Option("HexcasterPatronVoiceVoice", "PATRONVOICE_VOICE", "texHexVoiceVoice.png");
            PatronWhispers.offDef = Option("HexcasterPatronVoiceOff", "PATRONVOICE_OFF", "texHexVoiceOff.png");
            // The defs are added to the family in the order text, voice, off.
            Skills.AddSkillsToFamily(slot.skillFamily, PatronWhispers.textDef, PatronWhispers.voiceDef, PatronWhispers.offDef);
        }

        //skill setup
        private void AddPassiveDisplay()
        {
            //  passive is on the skill locator too, so its where the loadout/stats page reads it from
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = HEXCASTER_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "PASSIVE_DESCRIPTION",
                keywordToken = HEXCASTER_PREFIX + "KEYWORD_PATRON",
                icon = HexcasterIcons.Sprite("texHexPassive.png") ?? assetBundle.LoadAsset<Sprite>("texPassiveIcon")
            };
        }

        /// <summary>
        /// Sets the locator's passive just as AddPassiveDisplay does, but with the
        /// "KEYWORD_STUNNING" keyword. It also creates a separate "PassiveSkill" slot whose family
        /// holds a single def.
        /// </summary>
        private void AddPassiveSkill()
        {
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = HEXCASTER_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "PASSIVE_DESCRIPTION",
                keywordToken = "KEYWORD_STUNNING",
                icon = HexcasterIcons.Sprite("texHexPassive.png") ?? assetBundle.LoadAsset<Sprite>("texPassiveIcon")
            };
            GenericSkill passiveSlot = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "PassiveSkill", false);
            SkillDef passiveSkillDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterPassive",
                skillNameToken = HEXCASTER_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "PASSIVE_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE" },
                skillIcon = HexcasterIcons.Sprite("texHexPassive.png") ?? assetBundle.LoadAsset<Sprite>("texPassiveIcon")
            });

            Skills.AddSkillsToFamily(passiveSlot.skillFamily, passiveSkillDef);
        }

        /// <summary>
        /// Three stepped primaries are built; the family receives Rapier first and then Hexbreaker.
        /// </summary>
        private void AddPrimarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary, false);

            //  stepped primary: three chained swings
            SteppedSkillDef primaryStepped = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            (
                "HexcasterRapier",
                HEXCASTER_PREFIX + "PRIMARY_RAPIER_NAME",
                HEXCASTER_PREFIX + "PRIMARY_RAPIER_DESCRIPTION",
                HexcasterIcons.Sprite("texHexPrimary.png") ?? assetBundle.LoadAsset<Sprite>("texPrimaryIcon"),
                new SerializableEntityStateType(typeof(RapierThrust)),
                "Weapon",
                true
            ));
            // RapierThrust cycles through three steps. stepGraceDuration controls how long after a
            // swing the step index is kept before the next press starts again from the first step.
            primaryStepped.stepCount = 3;
            primaryStepped.keywordTokens = new string[] { "KEYWORD_AGILE", HEXCASTER_PREFIX + "KEYWORD_HEX" };
            primaryStepped.stepGraceDuration = 0.5f;
            // IsHexbladeHit compares the equipped primary against this def. Only the Rapier
            // primary therefore triggers patron arcs from direct hits.
            hexbladeSkillDef = primaryStepped;

            //alternate primary, two steps, built but not added to the family
            SteppedSkillDef lifedrinkerDef = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            (
                "HexcasterLifedrinker",
                HEXCASTER_PREFIX + "PRIMARY_LIFEDRINKER_NAME",
                HEXCASTER_PREFIX + "PRIMARY_LIFEDRINKER_DESCRIPTION",
                HexcasterIcons.Sprite("texHexPrimaryAlt.png") ?? assetBundle.LoadAsset<Sprite>("texPrimaryIcon"),
                new SerializableEntityStateType(typeof(Lifedrinker)),
                "Weapon",
                true
            ));
            lifedrinkerDef.stepCount = 2;
            lifedrinkerDef.keywordTokens = new string[] { HEXCASTER_PREFIX + "KEYWORD_HEX" };
            lifedrinkerDef.stepGraceDuration = 0.6f;

            //  Hexbreaker, three steps
            SteppedSkillDef hexbreakerDef = Skills.CreateSkillDef<SteppedSkillDef>(new SkillDefInfo
            (
                "HexcasterHexbreaker",
                HEXCASTER_PREFIX + "PRIMARY_HEXBREAKER_NAME",
                HEXCASTER_PREFIX + "PRIMARY_HEXBREAKER_DESCRIPTION",
                HexcasterIcons.Sprite("texHexPrimaryAlt2.png") ?? assetBundle.LoadAsset<Sprite>("texPrimaryIcon"),
                new SerializableEntityStateType(typeof(Hexbreaker)),
                "Weapon",
                true
            ));
            hexbreakerDef.stepCount = 3;
            hexbreakerDef.keywordTokens = new string[] { "KEYWORD_AGILE", HEXCASTER_PREFIX + "KEYWORD_HEX" };
            hexbreakerDef.stepGraceDuration = 0.5f;
            // HexbreakerShields reads this def from a static field.
            HexbreakerShields.hexbreakerSkillDef = hexbreakerDef;

            Skills.AddPrimarySkills(bodyPrefab, primaryStepped, hexbreakerDef);
        }

        private void AddSecondarySkills()
        {
            // All three secondaries run on "Weapon2", so they can fire while a primary state is
            // running on "Weapon".
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary, false);

            // Two charges, recharged one at a time every 2 seconds. It does not need a fresh key
            // press, and it neither cancels sprinting nor is cancelled by it.
            SkillDef blast = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterEldritchBlast",
                skillNameToken = HEXCASTER_PREFIX + "SECONDARY_BLAST_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "SECONDARY_BLAST_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE", HEXCASTER_PREFIX + "KEYWORD_HEX" },
                skillIcon = HexcasterIcons.Sprite("texHexSecondary.png") ?? assetBundle.LoadAsset<Sprite>("texSecondaryIcon"),
                activationState = new SerializableEntityStateType(typeof(EldritchBlast)),
                activationStateMachineName = "Weapon2",
                //1 interrupt priority meaning direct inputs can cancel it
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = 2f,
                baseMaxStock = HexcasterStaticValues.eldritchBlastCharges,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = false,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = false
            });

            // mustKeyPress means holding the button does not recast Grasp as soon as its single
            // charge returns.
            SkillDef grasp = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterGraspOfHadar",
                skillNameToken = HEXCASTER_PREFIX + "SECONDARY_GRASP_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "SECONDARY_GRASP_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE", HEXCASTER_PREFIX + "KEYWORD_HEX" },
                skillIcon = HexcasterIcons.Sprite("texHexSecondaryAlt.png") ?? assetBundle.LoadAsset<Sprite>("texSecondaryIcon"),
                activationState = new SerializableEntityStateType(typeof(GraspOfHadar)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = HexcasterStaticValues.graspCooldown,
                baseMaxStock = 1,
                mustKeyPress = true,
                isCombatSkill = true,
                cancelSprintingOnActivation = false
            });

            SkillDef storm = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterEldritchStorm",
                skillNameToken = HEXCASTER_PREFIX + "SECONDARY_STORM_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "SECONDARY_STORM_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE", HEXCASTER_PREFIX + "KEYWORD_HEX" },
                skillIcon = HexcasterIcons.Sprite("texHexSecondaryAlt2.png") ?? assetBundle.LoadAsset<Sprite>("texSecondaryIcon"),
                activationState = new SerializableEntityStateType(typeof(EldritchStorm)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,
                baseRechargeInterval = HexcasterStaticValues.stormCooldown,
                baseMaxStock = 1,
                mustKeyPress = false,
                isCombatSkill = true,
                cancelSprintingOnActivation = false
            });

            // main slot is the blast, the storm and grasp are the other options in the family
            Skills.AddSecondarySkills(bodyPrefab, blast, storm, grasp);
        }

        /// <summary>
        /// Misty Step runs on the "Body" machine at PrioritySkill, holds two charges, requires a
        /// fresh press and forces sprint for the duration of the state.
        /// </summary>
        private void AddUtilitySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility, false);

            SkillDef blinkDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterMistyStep",
                skillNameToken = HEXCASTER_PREFIX + "UTILITY_MISTY_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "UTILITY_MISTY_DESCRIPTION",
                skillIcon = HexcasterIcons.Sprite("texHexUtility.png") ?? assetBundle.LoadAsset<Sprite>("texUtilityIcon"),
                activationState = new SerializableEntityStateType(typeof(MistyStep)),
                activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill,
                baseRechargeInterval = HexcasterStaticValues.mistyStepCooldown,
                baseMaxStock = HexcasterStaticValues.mistyStepCharges,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,
                resetCooldownTimerOnUse = false,
                fullRestockOnAssign = true,
                dontAllowPastMaxStocks = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = false,
                canceledFromSprinting = false,
                cancelSprintingOnActivation = false,
                forceSprintDuringState = true
            });

            // Agathys has its own "Ward" machine and InterruptPriority.Any, so casting it does not
            // depend on what the weapon machines are doing. It is not a combat skill.
            SkillDef agathysDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterArmorOfAgathys",
                skillNameToken = HEXCASTER_PREFIX + "UTILITY_AGATHYS_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "UTILITY_AGATHYS_DESCRIPTION",
                keywordTokens = new string[] { HEXCASTER_PREFIX + "KEYWORD_HEX" },
                skillIcon = HexcasterIcons.Sprite("texHexUtilityAlt.png") ?? assetBundle.LoadAsset<Sprite>("texUtilityIcon"),
                activationState = new SerializableEntityStateType(typeof(ArmorOfAgathys)),
                activationStateMachineName = "Ward",
                interruptPriority = InterruptPriority.Any,
                baseRechargeInterval = HexcasterStaticValues.agathysCooldown,
                baseMaxStock = 1,
                mustKeyPress = true,
                isCombatSkill = false,
                cancelSprintingOnActivation = false
            });

            Skills.AddUtilitySkills(bodyPrefab, blinkDef, agathysDef);
        }

        private void AddSpecialSkills()
        {
            // Only the curse def is placed in the special family. The special runs on "Weapon2",
            // the same machine as the secondaries.
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special, false);

            SkillDef curseDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterHexbladesCurse",
                skillNameToken = HEXCASTER_PREFIX + "SPECIAL_CURSE_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "SPECIAL_CURSE_DESCRIPTION",
                keywordTokens = new string[] { HEXCASTER_PREFIX + "KEYWORD_HEX", HEXCASTER_PREFIX + "KEYWORD_CURSEBRAND" },
                beginSkillCooldownOnSkillEnd = false,
                skillIcon = HexcasterIcons.Sprite("texHexSpecial.png") ?? assetBundle.LoadAsset<Sprite>("texSpecialIcon"),
                activationState = new SerializableEntityStateType(typeof(HexbladesCurse)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = HexcasterStaticValues.curseCooldown,
                isCombatSkill = true,
                mustKeyPress = false
            });

            // Hunger of Hadar is built but not added to the family
            SkillDef hungerFallbackDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterHungerOfHadar",
                skillNameToken = HEXCASTER_PREFIX + "SPECIAL_HUNGER_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "SPECIAL_HUNGER_DESCRIPTION",
                keywordTokens = new string[] { HEXCASTER_PREFIX + "KEYWORD_HEX" },
                skillIcon = HexcasterIcons.Sprite("texHexSpecialAlt.png") ?? assetBundle.LoadAsset<Sprite>("texSpecialIcon"),
                activationState = new SerializableEntityStateType(typeof(HungerOfHadar)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = HexcasterStaticValues.hungerCooldown,
                isCombatSkill = true,
                mustKeyPress = false
            });

            Skills.AddSpecialSkills(bodyPrefab, curseDef);

            // scepter upgrade, registered only when AncientScepter is loaded
            SkillDef scepterDef = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "HexcasterHexbladesDominion",
                skillNameToken = HEXCASTER_PREFIX + "SPECIAL_SCEPTER_NAME",
                skillDescriptionToken = HEXCASTER_PREFIX + "SPECIAL_SCEPTER_DESCRIPTION",
                keywordTokens = new string[] { HEXCASTER_PREFIX + "KEYWORD_HEX", HEXCASTER_PREFIX + "KEYWORD_CURSEBRAND" },
                beginSkillCooldownOnSkillEnd = false,
                skillIcon = HexcasterIcons.Sprite("texHexSpecialScepter.png") ?? curseDef.icon,
                activationState = new SerializableEntityStateType(typeof(HexbladesDominion)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = HexcasterStaticValues.curseCooldown,
                isCombatSkill = true,
                mustKeyPress = false
            });

            // Chainloader.PluginInfos is keyed by plugin GUID. The scepter def is always created
            // but is registered only when that key is present.
            if (Chainloader.PluginInfos.ContainsKey("com.DestroyedClone.AncientScepter"))
            {
                ScepterCompat.Register(scepterDef);
            }
        }

        //Skins for your character.
        public override void InitializeSkins()
        {
            // A single default skin is built and handed to a new ModelSkinController on the prefab
            // model.
            ModelSkinController skinController = prefabCharacterModel.gameObject.AddComponent<ModelSkinController>();
            ChildLocator childLocator = prefabCharacterModel.GetComponent<ChildLocator>();
            CharacterModel.RendererInfo[] baseRendererInfos = prefabCharacterModel.baseRendererInfos;
            List<SkinDef> skins = new List<SkinDef>();

            // the body renderer, whose material gets the skin art
            Renderer model = childLocator.FindChild("Model") ? childLocator.FindChild("Model").GetComponent<Renderer>() : null;
            // With the survivor's own model the icon is generated from three colours; otherwise
            // the bundle sprite "texMainSkin" is used.
            var defaultSkin = Skins.CreateSkinDef("DEFAULT_SKIN",
                    HasOwnModel ? MakeSkinIcon(new Color(0.08f, 0.07f, 0.11f), new Color(0.29f, 0.2f, 0.47f), new Color(0.35f, 1f, 0.4f)) : assetBundle.LoadAsset<Sprite>("texMainSkin"),
                    baseRendererInfos,
                    prefabCharacterModel.gameObject);
            // HasOwnModel is part of the loop condition, so without the survivor's own model the
            // loop runs zero times. Only the body renderer's default material is swapped for the
            // skin-art material, and only when a default material exists.
            for (int i = 0; HasOwnModel && i < defaultSkin.rendererInfos.Length; i++)
            {
                // swap the body renderer's material for the skin art material
                if (defaultSkin.rendererInfos[i].renderer == model && defaultSkin.rendererInfos[i].defaultMaterial)
                {
                    defaultSkin.rendererInfos[i].defaultMaterial = HexcasterSkinArt.BodyMaterial(defaultSkin.rendererInfos[i].defaultMaterial);
                }
            }
            // The default skin turns both sigil objects on whenever it is applied.
            defaultSkin.gameObjectActivations = SigilActivations(childLocator, true);

            // rapier mesh, on the body and on the display prefab
            Transform sword = childLocator.FindChild("SwordModel");
            MeshFilter swordFilter = sword ? sword.GetComponent<MeshFilter>() : null;
            // The static rapier mesh goes to a MeshFilter on the body. The same mesh instance,
            // together with the rapier material, is given to the display prefab's sword, so both
            // show the same blade.
            if (swordFilter)
            {
                Mesh swordMesh = RapierModel.BuildStatic();
                swordFilter.sharedMesh = swordMesh;
                ChildLocator displayLocator = displayPrefab ? displayPrefab.GetComponentInChildren<ChildLocator>() : null;
                Transform displaySword = displayLocator ? displayLocator.FindChild("SwordModel") : null;
                if (displaySword && displaySword.GetComponent<MeshFilter>())
                {
                    displaySword.GetComponent<MeshFilter>().sharedMesh = swordMesh;
                    MeshRenderer displaySwordRenderer = displaySword.GetComponent<MeshRenderer>();
                    if (displaySwordRenderer)
                    {
                        displaySwordRenderer.sharedMaterial = RapierModel.GetMaterial();
                    }
                }
            }
            // If the sword uses a SkinnedMeshRenderer instead, a mesh deformed for that renderer
            // is built. It is recorded as a mesh replacement, so applying the skin restores it.
            // Both this branch and the MeshFilter branch apply if the sword has both components.
            SkinnedMeshRenderer swordBone = sword ? sword.GetComponent<SkinnedMeshRenderer>() : null;
            Mesh swordDeformed = swordBone ? RapierModel.Build(swordBone) : null;
            if (swordDeformed)
            {
                swordBone.sharedMesh = swordDeformed;
                defaultSkin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement { renderer = swordBone, mesh = swordDeformed }
                };
            }

            skins.Add(defaultSkin);

            skinController.skins = skins.ToArray();
        }

        // the sigils belong to the default skin
        private static SkinDef.GameObjectActivation[] SigilActivations(ChildLocator locator, bool on)
        {
            // Searches everything under the locator's object, inactive children included, by name.
            // Each sigil found gets an activation with shouldActivate set to `on`.
            List<SkinDef.GameObjectActivation> activations = new List<SkinDef.GameObjectActivation>();
            foreach (Transform t in locator.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "HexSigilVisor" || t.name == "HexSigilChest")
                {
                    activations.Add(new SkinDef.GameObjectActivation { gameObject = t.gameObject, shouldActivate = on });
                }
            }
            return activations.ToArray();
        }

        public override void InitializeCharacterMaster()
        {
            // Creates the AI master under masterName for the body prefab.
            HexcasterAI.Init(bodyPrefab, masterName);
        }

        private void AddHooks()
        {
            // All handlers are static events or static MonoMod hooks. Each call to this method
            // subscribes them once more.
            RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
            GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;
            // Counts every caster body that starts, whatever controls it; the damage hook uses
            // this count to skip all work when it is zero.
            CharacterBody.onBodyStartGlobal += (CharacterBody b) => { if (IsHexcaster(b)) liveHexcasters++; };
            // Clamped at zero, so a destroy seen without a matching start cannot push the count
            // negative.
            CharacterBody.onBodyDestroyGlobal += (CharacterBody b) => { if (IsHexcaster(b)) liveHexcasters = Mathf.Max(0, liveHexcasters - 1); };
            On.RoR2.CharacterBody.OnBuffFirstStackGained += (orig, self, buffDef) =>
            {
                // orig runs first so the buff is in place before the specter look is applied. The
                // look is applied only when the first stack of specterBuff arrives.
                orig(self, buffDef);
                if (buffDef == HexcasterBuffs.specterBuff) PatronController.ApplySpecterLook(self);
            };
            PatronFavorHud.Hook();
        }

        /// <summary>
        /// Runs in three phases. Before orig, it decides whether Agathys applies and raises damage
        /// against a hexed target. Then orig applies the hit. After orig, it runs retaliation and,
        /// unless the hit was rejected, the lifedrink heal, patron arc, grasp pull, patron
        /// notification, hex extension and hex application.
        /// </summary>
        private void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Fast path: with no caster alive, no damage info or no attacker, the hit goes
            // straight to orig unchanged.
            if (liveHexcasters <= 0 || damageInfo == null || !damageInfo.attacker)
            {
                orig(self, damageInfo);
                return;
            }

            CharacterBody mark = null;
            CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            bool attackerHexcaster = IsHexcaster(attacker);
            // From here on, only hits dealt by a caster or taken by a caster are handled.
            if (!attackerHexcaster && !IsHexcaster(self.body))
            {
                orig(self, damageInfo);
                return;
            }

            // Armor of Agathys retaliates when the warded body still had barrier as the hit came in, damage over time excluded
            bool agathysApplies = attacker
                && self.body
                && self.barrier > 0f
                && self.body.HasBuff(HexcasterBuffs.agathysBuff)
                && (damageInfo.damageType.damageType & DamageType.DoT) == 0;

            // The bonus applies only when a caster hits a target that already carries the hex, and
            // only then is mark set. Every mark-based effect below needs both conditions to hold
            // before the hit. With a bonus of 0.3, a 100 damage hit becomes 130.
            if (attackerHexcaster && self.body && self.body.HasBuff(HexcasterBuffs.hexDebuff))
            {
                mark = attacker;
                damageInfo.damage *= 1f + HexcasterStaticValues.hexDamageBonus;
            }

            // agathysApplies and the bonus have to be decided before this call. orig removes
            // barrier, so checking self.barrier afterwards would miss the hit that breaks the
            // ward.
            orig(self, damageInfo);

            if (damageInfo == null)
            {
                return;
            }

            // Runs even for rejected hits. ArmorOfAgathysHit still ends the buff when the barrier
            // is gone, and it rejects the retaliation itself.
            if (agathysApplies)
            {
                ArmorOfAgathysHit(self, attacker, damageInfo);
            }

            // A rejected hit stops every effect below: no heal, arc, pull, hex extension or hex
            // application.
            if (damageInfo.rejected)
            {
                return;
            }

            // lifedrinker hits on a hexed enemy heal the hexcaster for part of the damage dealt
            if (mark && mark.healthComponent && DamageAPI.HasModdedDamageType(damageInfo, HexcasterDamageTypes.lifedrink))
            {
                // damageInfo.damage already includes the hex bonus. With a heal fraction of 0.1,
                // the 130 damage hit above heals the caster for 13.
                mark.healthComponent.Heal(damageInfo.damage * HexcasterStaticValues.lifedrinkerHealFraction, default(ProcChainMask));
            }

            // Hexblade hits arc to nearby enemies while the Patron buff is up
            if (attackerHexcaster && self.body && attacker.HasBuff(HexcasterBuffs.patronBuff) && IsHexbladeHit(attacker, damageInfo))
            {
                // The arc copies the crit roll of the hit that triggered it.
                ReleasePatronArc(self, attacker, damageInfo.crit);
            }

            // The pull only happens when the target survived the hit; the puller is the attacker,
            // not necessarily a caster.
            if (self.alive && self.body && attacker && DamageAPI.HasModdedDamageType(damageInfo, HexcasterDamageTypes.graspPull))
            {
			GraspPull(self.body, attacker);
            }

            if (mark)
            {
                // The patron controller is told about every hit a caster lands on a hexed target
                // that was not rejected, including killing blows.
                PatronController patron = mark.GetComponent<PatronController>();
                if (patron)
                {
                    patron.OnHitHexedEnemy(damageInfo);
                }
                // primary hits extend the hex they land on
                if (self.alive && (damageInfo.damageType.damageSource & DamageSource.Primary) != 0)
                {
                    ExtendHex(self.body, HexcasterStaticValues.rapierHexExtend);
                }
            }

            // A hit carrying the applyHex damage type hexes the target whatever the attacker is.
            // Because of the else, the cursebrand branch is only reached for hits without that
            // type.
            if (self.alive && self.body && DamageAPI.HasModdedDamageType(damageInfo, HexcasterDamageTypes.applyHex))
            {
                ApplyHex(self.body);
            }
            else if (attackerHexcaster && self.alive && self.body)
            {
                // cursebrand: any damage you deal afflicts the enemy
                CharacterBody hexer = attacker;
                if (hexer.HasBuff(HexcasterBuffs.cursebrandBuff))
                {
                    // If either body lacks a team component, the pair does not count as allies and
                    // the hex is applied.
                    bool ally = self.body.teamComponent && hexer.teamComponent && self.body.teamComponent.teamIndex == hexer.teamComponent.teamIndex;
                    if (!ally)
                    {
                        ApplyHex(self.body);
                    }
                }
            }
        }

        /// <summary>
        /// A hit counts when it carries the patronArc damage type. Otherwise it must come from the
        /// primary damage source, have the attacker's own GameObject as inflictor (which excludes
        /// hits whose inflictor is a separate object), and the equipped primary def must be
        /// hexbladeSkillDef.
        /// </summary>
        private static bool IsHexbladeHit(CharacterBody attacker, DamageInfo damageInfo)
        {
            if (DamageAPI.HasModdedDamageType(damageInfo, HexcasterDamageTypes.patronArc))
            {
                return true;
            }
            // otherwise only direct primary hits from the Hexblade skill count
            if ((damageInfo.damageType.damageSource & DamageSource.Primary) == 0 || damageInfo.inflictor != attacker.gameObject)
            {
                return false;
            }
            GenericSkill slot = attacker.skillLocator ? attacker.skillLocator.primary : null;
            return slot && slot.skillDef == hexbladeSkillDef;
        }

        /// <summary>
        /// Builds a lightning orb starting at the struck enemy. The struck enemy is listed in
        /// bouncedObjects so it cannot be chosen as a target. bouncesRemaining is the configured
        /// bounce count minus one, since the first target uses one hop. With 3 configured bounces
        /// it starts at 2, allowing three enemies in total, and it never goes below 0.
        /// </summary>
        private static void ReleasePatronArc(HealthComponent struck, CharacterBody hexcaster, bool crit)
        {
            LightningOrb orb = new LightningOrb
            {
                origin = struck.body.corePosition,
                damageValue = hexcaster.damage * HexcasterStaticValues.patronArcDamageCoefficient,
                isCrit = crit,
                bouncesRemaining = Mathf.Max(0, HexcasterStaticValues.patronArcBounces - 1),
                teamIndex = hexcaster.teamComponent ? hexcaster.teamComponent.teamIndex : TeamIndex.Player,
                attacker = hexcaster.gameObject,
                inflictor = hexcaster.gameObject,
                // low proc coefficient for the arc
                procCoefficient = 0.3f,
                bouncedObjects = new List<HealthComponent> { struck },
                lightningType = LightningOrb.LightningType.Ukulele,
                damageColorIndex = DamageColorIndex.Bleed,
                // search radius around the struck enemy
                range = 20f,
                // no damage change per bounce
                damageCoefficientPerBounce = 1f,
                damageType = DamageTypeCombo.Generic
            };
            // Looks for the first target within range of the struck enemy. If none is found, no
            // orb is sent and the counter is not incremented.
            HurtBox target = orb.PickNextTarget(struck.body.corePosition);
            // Logs only once per session, whether or not a target was found.
            if (!loggedArc)
            {
                loggedArc = true;
                Log.Info("Patron arc: first Hexblade hit with the Patron out, " + (target ? "arcing to " + target.healthComponent.name : "no other enemy within 20m"));
            }
            if (!target)
            {
                return;
            }
            orb.target = target;
            OrbManager.instance.AddOrb(orb);
            patronArcsReleased++;
        }

        /// <summary>
        /// Runs after orig has applied the hit. It first ends the buff if the hit used up the
        /// barrier, then rejects hits that were rejected, self-inflicted, from a dead attacker or
        /// from a teammate. The rest hex the attacker and deal retaliation damage.
        /// </summary>
        private static void ArmorOfAgathysHit(HealthComponent self, CharacterBody attacker, DamageInfo damageInfo)
        {
            CharacterBody hexcaster = self.body;
            // the barrier is gone, end the buff
            if (self.barrier <= 0f)
            {
                hexcaster.ClearTimedBuffs(HexcasterBuffs.agathysBuff);
            }

            if (damageInfo.rejected || attacker == hexcaster || !attacker.healthComponent || !attacker.healthComponent.alive)
            {
                return;
            }
            if (attacker.teamComponent && hexcaster.teamComponent && attacker.teamComponent.teamIndex == hexcaster.teamComponent.teamIndex)
            {
                return;
            }

            // retaliate at most once per attacker every 0.25s
            float now = Time.fixedTime;
            float lastHit;
            // Throttled per attacker GameObject using fixedTime. A hit at 10.00 retaliates, one at
            // 10.20 is skipped, and one at 10.25 retaliates again, because 0.25 is not below 0.25.
            if (agathysLastHit.TryGetValue(attacker.gameObject, out lastHit) && now - lastHit < HexcasterStaticValues.agathysRetaliateCooldown)
            {
                return;
            }
            // Above 64 entries the whole table is emptied, which keeps it bounded but restarts the
            // throttle for every attacker at once.
            if (agathysLastHit.Count > 64)
            {
                agathysLastHit.Clear();
            }
            agathysLastHit[attacker.gameObject] = now;

            ApplyHex(attacker);

            // GenericUtility with SlowOnHit added, so the retaliation also slows the attacker.
            DamageTypeCombo combo = DamageTypeCombo.GenericUtility;
            combo.damageType |= DamageType.SlowOnHit;
            // Damage is the caster's damage times the retaliation coefficient, times the patron
            // multiplier while patronBuff is active. With damage 12, coefficient 2 and a
            // multiplier of 1.5, that is 36. It rolls its own crit and has a proc coefficient of
            // 0.
            attacker.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = hexcaster.gameObject,
                inflictor = hexcaster.gameObject,
                damage = hexcaster.damage * HexcasterStaticValues.agathysRetaliateCoefficient * (hexcaster.HasBuff(HexcasterBuffs.patronBuff) ? HexcasterStaticValues.agathysPatronMultiplier : 1f),
                crit = hexcaster.RollCrit(),
                // the retaliation doesn't proc items
                procCoefficient = 0f,
                position = attacker.corePosition,
                damageType = combo,
                damageColorIndex = DamageColorIndex.Default,
                procChainMask = default
            });

            if (agathysHitEffect)
            {
                EffectManager.SimpleImpactEffect(agathysHitEffect, attacker.corePosition, Vector3.up, true);
            }
        }

        // the other half of Grasp of Hadar - pulls the target to 3.5m in front of the puller over 0.45s
        private static void GraspPull(CharacterBody victim, CharacterBody puller)
        {
            // No pull when the victim is the puller, is player-controlled, or is too heavy
            // according to GraspOfHadar.
            if (victim == puller || victim.isPlayerControlled || GraspOfHadar.IsTooHeavy(victim))
            {
                return;
            }
            // fromPuller points from the puller to the victim, so the target point is 3.5 from the
            // puller on the victim's side. For a victim 10 east, the target is 3.5 east and the
            // victim must move 6.5 west.
            Vector3 fromPuller = victim.corePosition - puller.corePosition;
            // skip enemies that are already close
            if (fromPuller.magnitude < 4.5f)
            {
                // Victims closer than 4.5 are left alone, so the pull never makes a move of less
                // than 1.
                return;
            }
            Vector3 target = puller.corePosition + fromPuller.normalized * HexcasterStaticValues.graspStopDistance;
            Vector3 delta = target - victim.corePosition;
            if (victim.characterMotor)
            {
                // velocity that covers the gap in 0.45s, with an upward term against gravity
                Vector3 dash = delta / 0.45f;
                // In the example above, delta / 0.45 gives about 14.4 per second west. With a
                // gravity y of -9.81, the upward term adds 0.5 * 9.81 * 0.45, about 2.2. The
                // result is clamped to 80.
                dash.y += 0.5f * -Physics.gravity.y * 0.45f;
                // unground briefly so the motor doesn't snap back to the floor
                victim.characterMotor.Motor.ForceUnground(0.1f);
                victim.characterMotor.velocity = Vector3.ClampMagnitude(dash, 80f);
            }
            else
            {
                // Bodies with no character motor but a Rigidbody get the horizontal-only velocity,
                // clamped to 70 and with no upward term. Bodies with neither are not moved.
                Rigidbody r = victim.GetComponent<Rigidbody>();
                if (r)
                {
                    r.velocity = Vector3.ClampMagnitude(delta / 0.45f, 70f);
                }
            }
        }

        /// <summary>
        /// adds time to a running hex, capped at its full duration
        /// </summary>
        private static void ExtendHex(CharacterBody body, float seconds)
        {
            // Nothing happens for a null body, a zero or negative extension, or a missing timer
            // list.
            if (!body || seconds <= 0f || body.timedBuffs == null)
            {
                return;
            }
            // TimedBuff is assigned through the foreach variable, so it is a reference type and
            // the change lands in the body's list. Every hex entry is extended. With a timer of 2,
            // an extension of 1.5 and a duration of 4, the timer becomes 3.5; a timer of 3.5 is
            // capped at 4.
            foreach (CharacterBody.TimedBuff buff in body.timedBuffs)
            {
                if (buff.buffIndex == HexcasterBuffs.hexDebuff.buffIndex)
                {
                    buff.timer = Mathf.Min(buff.timer + seconds, HexcasterStaticValues.hexDuration);
                }
            }
        }

        /// <summary>
        /// An existing hex is refreshed rather than stacked. The first hex timer found is raised to
        /// at least the full duration and the method returns, so a timer of 1 with a duration of 6
        /// becomes 6, and a timer already above 6 is left as is. A body with the buff but no
        /// matching timed entry falls through and receives a new timed buff.
        /// </summary>
        internal static void ApplyHex(CharacterBody body)
        {
            bool refreshed = body.HasBuff(HexcasterBuffs.hexDebuff) && body.timedBuffs != null;
            if (refreshed)
            {
                foreach (CharacterBody.TimedBuff buff in body.timedBuffs)
                {
                    if (buff.buffIndex == HexcasterBuffs.hexDebuff.buffIndex)
                    {
                        buff.timer = Mathf.Max(buff.timer, HexcasterStaticValues.hexDuration);
                        return;
                    }
                }
            }
            body.AddTimedBuff(HexcasterBuffs.hexDebuff, HexcasterStaticValues.hexDuration);
        }

        private void GlobalEventManager_onCharacterDeathGlobal(DamageReport report)
        {
            // Only deaths of hexed bodies are handled; the killer does not need to be a caster.
            if (!report.victimBody || !report.victimBody.HasBuff(HexcasterBuffs.hexDebuff))
            {
                return;
            }

            // a minion's kill counts for its hexcaster owner, otherwise the nearest hexcaster gets it
            CharacterBody hexer = GetHexcasterOwner(report.attackerBody, report.attackerMaster)
                ?? FindNearestHexcaster(report.victimBody.corePosition);
            // The heal needs a living caster. FindNearestHexcaster only returns living ones, but
            // an owner found through the attacker can be dead.
            if (hexer && hexer.healthComponent && hexer.healthComponent.alive)
            {
                hexer.healthComponent.HealFraction(HexcasterStaticValues.hexKillHealFraction, default(ProcChainMask));
            }

            // The patron controller is notified whenever a caster was found, even if that caster
            // was dead and got no heal.
            PatronController patron = hexer ? hexer.GetComponent<PatronController>() : null;
            if (patron)
            {
                patron.OnHexedEnemyDied(report.victimBody);
            }

            // cursebrand spreads the hex to more nearby enemies on a kill
            int spread = hexer && hexer.HasBuff(HexcasterBuffs.cursebrandBuff)
                ? Mathf.Max(1, HexcasterStaticValues.curseBrandSpreadCount)
                : 1;
            // FindHexSpreadTargets adds to the list without clearing it, so spreadTargets must be
            // empty on entry. It is cleared right after use.
            FindHexSpreadTargets(report.victimBody, spread, spreadTargets);
            foreach (CharacterBody target in spreadTargets)
            {
                ApplyHex(target);
            }
            spreadTargets.Clear();
        }

        // unhexed enemies in the range first, then the hexed ones as fallback so the count isnt wasted
        private static readonly List<CharacterBody> spreadTargets = new List<CharacterBody>();
        /// <summary>
        /// Reusable scratch list, cleared at the start and end of every search, so it holds nothing
        /// between calls.
        /// </summary>
        private static readonly List<CharacterBody> spreadFallbacks = new List<CharacterBody>();
        // last Armor of Agathys retaliation time per attacker
        private static readonly Dictionary<GameObject, float> agathysLastHit = new Dictionary<GameObject, float>();
        /// <summary>
        /// Searches the victim's own team (Monster if the victim has no team component) in every
        /// direction, sorted by distance, without a line-of-sight check. Unhexed bodies are taken
        /// first, in distance order; hexed ones are only kept as fallbacks. With a count of 3 and
        /// neighbours in the order A (hexed), B, C (hexed), D, the result is B, D, then A.
        /// </summary>
        private static void FindHexSpreadTargets(CharacterBody victim, int count, List<CharacterBody> results)
        {
            TeamMask enemies = TeamMask.none;
            enemies.AddTeam(victim.teamComponent ? victim.teamComponent.teamIndex : TeamIndex.Monster);
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = victim.corePosition,
                // with a 180 degree angle filter the search covers every direction
                searchDirection = Vector3.up,
                maxDistanceFilter = HexcasterStaticValues.hexSpreadRange,
                maxAngleFilter = 180f,
                teamMaskFilter = enemies,
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false
            };
            // FilterOutGameObject works on the candidate list, so it has to come after
            // RefreshCandidates.
            search.RefreshCandidates();
            search.FilterOutGameObject(victim.gameObject);

            spreadFallbacks.Clear();
            foreach (HurtBox hurtBox in search.GetResults())
            {
                // Stops as soon as enough unhexed bodies have been found; later hurtboxes are not
                // examined.
                if (results.Count >= count)
                {
                    break;
                }
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive)
                {
                    continue;
                }
                CharacterBody body = hurtBox.healthComponent.body;
                // A body can have several hurtboxes, so bodies already in either list are skipped
                // and each body is counted once.
                if (!body || body == victim || results.Contains(body) || spreadFallbacks.Contains(body))
                {
                    continue;
                }
                if (!body.HasBuff(HexcasterBuffs.hexDebuff))
                {
                    results.Add(body);
                }
                else
                {
                    spreadFallbacks.Add(body);
                }
            }
            // Remaining slots are filled with already-hexed bodies in distance order, which
            // refreshes their hex instead of leaving the count unused.
            for (int i = 0; i < spreadFallbacks.Count && results.Count < count; i++)
            {
                results.Add(spreadFallbacks[i]);
            }
            spreadFallbacks.Clear();
        }

        /// <summary>
        /// Called for every body whose stats are recalculated; all the work is delegated to
        /// PatronController.ApplySpecterStats.
        /// </summary>
        private void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            PatronController.ApplySpecterStats(sender, args);
        }
    }
}
