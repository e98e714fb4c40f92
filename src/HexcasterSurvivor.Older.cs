/*
 * Builds a playable survivor on top of SurvivorBase: it picks model assets from the bundle, sets
 * up the body prefab's hitboxes, entity state machines, four skill slots and a default skin, then
 * registers global hooks for the hex mechanic. InitializeCharacter drives the setup in a fixed
 * order, and most steps read bodyPrefab, characterModelObject, prefabCharacterModel or
 * displayPrefab, which are only read after base.InitializeCharacter has run. At run time the hooks
 * tie damage and deaths together. A Hexcaster hitting a hexed target deals bonus damage, primary
 * hits lengthen the hex, and certain hits apply it. When a hexed enemy dies, a Hexcaster who
 * landed the kill is healed, a PatronController is told about it, and the hex spreads to nearby
 * enemies.
 */
using HexcasterMod.Modules;
using HexcasterMod.Modules.Characters;
using EntityStates;
using HexcasterMod.Survivors.Hexcaster.Components;
using HexcasterMod.Survivors.Hexcaster.SkillStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    public class HexcasterSurvivor : SurvivorBase<HexcasterSurvivor>
    {
        /// <summary>
        /// Prefix that every language token this class assigns is built from, e.g.
        /// PELBELIA_HEXCASTER_ plus NAME gives PELBELIA_HEXCASTER_NAME.
        /// </summary>
        public const string HEXCASTER_PREFIX = "PELBELIA_HEXCASTER_";

        public override string assetBundleName => "hexcasterbundle";
        public override string bodyName => "HexcasterBody";
        public override string masterName => "HexcasterMonsterMaster";

        /// <summary>
        /// Cached result of the bundle lookup; null means not yet checked, so the asset load
        /// happens at most once after the bundle is set.
        /// </summary>
        private bool? hasOwnModel;

        // Uses the custom mdlHexcaster from the bundle when present;
        // falls back to mdlHenry otherwise.
        private bool HasOwnModel
        {
            get
            {
                // While the bundle is still null nothing is cached, so a later read after the
                // bundle loads still performs the check instead of locking in false.
                if (!hasOwnModel.HasValue && assetBundle != null)
                {
                    hasOwnModel = assetBundle.LoadAsset<GameObject>("mdlHexcaster") != null;
                }
                return hasOwnModel ?? false;
            }
        }

        /// <summary>
        /// Both prefab names switch together on HasOwnModel, so the body model and the display
        /// prefab come from the same set.
        /// </summary>
        public override string modelPrefabName => HasOwnModel ? "mdlHexcaster" : "mdlHenry";
        public override string displayPrefabName => HasOwnModel ? "HexcasterDisplay" : "HenryDisplay";

        public override string survivorTokenPrefix => HEXCASTER_PREFIX;

        public override BodyInfo bodyInfo
        {
            get
            {
                // The portrait is always texHenryIcon, whichever model is used; move speed comes
                // from HexcasterStaticValues, the same value InitializeCharacter later writes back
                // onto the prefab's baseMoveSpeed.
                BodyInfo defaultBodyInfo = new BodyInfo
                {
                    bodyName = bodyName,
                    bodyNameToken = HexcasterSurvivor.HEXCASTER_PREFIX + "NAME",
                    subtitleNameToken = HexcasterSurvivor.HEXCASTER_PREFIX + "SUBTITLE",

                    characterPortrait = assetBundle.LoadAsset<Texture>("texHenryIcon"),
                    bodyColor = Color.white,
                    sortPosition = 100,

                    crosshair = Modules.Asset.LoadCrosshair("Standard"),
                    podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),

                    maxHealth = 110f,
                    healthRegen = 1.5f,
                    armor = 0f,

                    jumpCount = 1,
                    moveSpeed = HexcasterMod.Survivors.Hexcaster.HexcasterStaticValues.moveSpeed
                };
                return defaultBodyInfo;
            }
        }

        /// <summary>
        /// The custom model gets two entries, each with a material from RapierModel or
        /// matHexcaster; the fallback lists three children (SwordModel, GunModel, Model) and only
        /// the sword gets a material.
        /// </summary>
        public override CustomRendererInfo[] customRendererInfos => HasOwnModel
            ? new CustomRendererInfo[]
            {
                new CustomRendererInfo { childName = "SwordModel", material = RapierModel.GetMaterial() },
                new CustomRendererInfo { childName = "Model", material = Modules.Materials.LoadMaterial(assetBundle, "matHexcaster") },
            }
            : new CustomRendererInfo[]
            {
                new CustomRendererInfo { childName = "SwordModel", material = RapierModel.GetMaterial() },
                new CustomRendererInfo { childName = "GunModel" },
                new CustomRendererInfo { childName = "Model" },
            };

        public override UnlockableDef characterUnlockableDef => HexcasterUnlockables.characterUnlockableDef;

        /// <summary>
        /// A new HexcasterItemDisplays instance is created on every read of this property.
        /// </summary>
        public override ItemDisplaysBase itemDisplays => new HexcasterItemDisplays();

        public override AssetBundle assetBundle { get; protected set; }

        public override GameObject bodyPrefab { get; protected set; }
        public override CharacterBody prefabCharacterBody { get; protected set; }
        public override GameObject characterModelObject { get; protected set; }
        public override CharacterModel prefabCharacterModel { get; protected set; }
        public override GameObject displayPrefab { get; protected set; }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Order matters: HexcasterUnlockables.Init runs first so characterUnlockableDef is filled
        /// before the base setup, and every later step reads the prefabs, so it must stay after
        /// base.InitializeCharacter.
        /// </summary>
        public override void InitializeCharacter()
        {
            HexcasterUnlockables.Init();

            base.InitializeCharacter();

            HexcasterConfig.Init();

            // Reapply the custom move speed after the config pass.
            CharacterBody hexBodyStats = bodyPrefab.GetComponent<CharacterBody>();
            if (hexBodyStats) hexBodyStats.baseMoveSpeed = HexcasterStaticValues.moveSpeed;

            // Give the display prefab a portal intro when the custom model is in use.
            if (displayPrefab && HasOwnModel
                && !displayPrefab.GetComponent<HexcasterMod.Survivors.Hexcaster.Components.HexPortalIntro>())
            {
                // The GetComponent check keeps a repeated setup from adding a second
                // HexPortalIntro.
                displayPrefab.AddComponent<HexcasterMod.Survivors.Hexcaster.Components.HexPortalIntro>();
            }

            HexcasterDamageTypes.Init();
            HexcasterStates.Init();
            HexcasterTokens.Init();

            // Buffs must exist before AddHooks at the end, because the hooks compare against
            // HexcasterBuffs fields on every damage event and death.
            HexcasterAssets.Init(assetBundle);
            HexcasterBuffs.Init(assetBundle);

            // State machines are created before skills, because the skill defs name the Body,
            // Weapon and Weapon2 machines as their activation machines.
            InitializeEntityStateMachines();
            InitializeSkills();
            InitializeSkins();
            InitializeCharacterMaster();

            AdditionalBodySetup();

            // Hooks subscribe with +=, so InitializeCharacter must run only once or every handler
            // would fire twice.
            AddHooks();
        }

        private void AdditionalBodySetup()
        {
            AddHitboxes();
            // Components added to the prefab are copied onto every spawned Hexcaster;
            // PatronController is the one the damage and death hooks look up.
            bodyPrefab.AddComponent<HexcasterWeaponComponent>();
            bodyPrefab.AddComponent<HexAnimatorDriver>();
            bodyPrefab.AddComponent<PatronController>();

            // torso twist while shooting
            AimAnimator aimAnimator = characterModelObject.GetComponent<AimAnimator>();
            if (aimAnimator)
            {
                aimAnimator.yawRangeMin = -60f;
                aimAnimator.yawRangeMax = 60f;
                aimAnimator.giveupDuration = 0.4f;
            }
        }

        public void AddHitboxes()
        {
            // generic sword hitbox
            Prefabs.SetupHitBoxGroup(characterModelObject, "SwordGroup", new string[]
            {
                "SwordHitbox"
            });

            // aim pivot that the thrust and sweep hitboxes hang from
            var aimPivot = new GameObject("AimPivot");
            // worldPositionStays false makes the local position and rotation set below relative to
            // the model root rather than the world.
            aimPivot.transform.SetParent(characterModelObject.transform, false);
            // The pivot sits 1.2 units above the model root, and both hitboxes below hang from it,
            // so their forward offsets start at that height.
            aimPivot.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            aimPivot.transform.localRotation = Quaternion.identity;

            // narrow thrust hitbox straight ahead along the aim line
            var rapierHit = new GameObject("RapierHitbox");
            rapierHit.transform.SetParent(aimPivot.transform, false);
            rapierHit.transform.localPosition = new Vector3(0f, 0f, 4.5f);
            rapierHit.transform.localRotation = Quaternion.identity;
            // Centred 4.5 ahead with depth 9, the thrust box runs from the pivot to 9 units
            // forward (4.5 ± 4.5), 3 units wide and tall.
            rapierHit.transform.localScale = new Vector3(3f, 3f, 9f);
            Prefabs.SetupHitBoxGroup(characterModelObject, "RapierGroup", new Transform[] { rapierHit.transform });

            // wide horizontal sweep in front of the body
            var sweepHit = new GameObject("SweepHitbox");
            sweepHit.transform.SetParent(aimPivot.transform, false);
            sweepHit.transform.localPosition = new Vector3(0f, 0f, 3.25f);
            sweepHit.transform.localRotation = Quaternion.identity;
            // Centred 3.25 ahead with depth 8.5, the sweep box reaches from 1 unit behind the
            // pivot to 7.5 units forward (3.25 ± 4.25), 13 wide and 4.5 tall.
            sweepHit.transform.localScale = new Vector3(13f, 4.5f, 8.5f);
            Prefabs.SetupHitBoxGroup(characterModelObject, "SweepGroup", new Transform[] { sweepHit.transform });

            // swing trail on the SwordModel, attached at the prefab level
            ChildLocator cl = characterModelObject.GetComponent<ChildLocator>();
            // A missing ChildLocator or SwordModel child skips the trail instead of throwing; the
            // GetComponent check prevents a second BladeTrail.
            Transform swordModel = cl ? cl.FindChild("SwordModel") : null;
            if (swordModel && !swordModel.GetComponent<BladeTrail>())
            {
                swordModel.gameObject.AddComponent<BladeTrail>();
            }
        }

        public override void InitializeEntityStateMachines()
        {
            // Existing machines are removed first so only these three remain: Weapon runs the
            // primary, Weapon2 runs the secondary and special, and Body runs MistyStep as well as
            // normal movement.
            Prefabs.ClearEntityStateMachines(bodyPrefab);
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon");
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2");
        }

        public override void InitializeSkills()
        {
            // Generic skills are cleared first so the four slots below are rebuilt from scratch.
            Modules.Skills.ClearGenericSkills(bodyPrefab);

            // AddPassiveDisplay only fills the SkillLocator passive entry shown in the UI; it
            // creates no GenericSkill slot.
            AddPassiveDisplay();
            AddPrimarySkills();
            AddSecondarySkills();
            AddUtilitySkills();
            AddSpecialSkills();
        }

        private void AddPassiveDisplay()
        {
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = HexcasterSurvivor.HEXCASTER_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = HexcasterSurvivor.HEXCASTER_PREFIX + "PASSIVE_DESCRIPTION",
                keywordToken = HexcasterSurvivor.HEXCASTER_PREFIX + "KEYWORD_PATRON",
                icon = assetBundle.LoadAsset<Sprite>("texPassiveIcon")
            };
        }

        /// <summary>
        /// Fills the same passive entry with a different keyword, and also creates a PassiveSkill
        /// generic slot holding a HexcasterPassive def.
        /// </summary>
        private void AddPassiveSkill()
        {
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = HexcasterSurvivor.HEXCASTER_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = HexcasterSurvivor.HEXCASTER_PREFIX + "PASSIVE_DESCRIPTION",
                keywordToken = "KEYWORD_STUNNING",
                icon = assetBundle.LoadAsset<Sprite>("texPassiveIcon")
            };

            GenericSkill passiveGenericSkill = Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "PassiveSkill");
            SkillDef passiveSkillDef = Modules.Skills.CreateSkillDef(new Modules.SkillDefInfo
            {
                skillName = "HexcasterPassive",
                skillNameToken = HexcasterSurvivor.HEXCASTER_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = HexcasterSurvivor.HEXCASTER_PREFIX + "PASSIVE_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE" },
                skillIcon = assetBundle.LoadAsset<Sprite>("texPassiveIcon"),
            });

            Modules.Skills.AddSkillsToFamily(passiveGenericSkill.skillFamily, passiveSkillDef);
        }

        private void AddPrimarySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary);
            SteppedSkillDef rapier = Modules.Skills.CreateSkillDef<SteppedSkillDef>(new Modules.SkillDefInfo(
                "HexcasterRapier",
                HexcasterSurvivor.HEXCASTER_PREFIX + "PRIMARY_RAPIER_NAME",
                HexcasterSurvivor.HEXCASTER_PREFIX + "PRIMARY_RAPIER_DESCRIPTION",
                assetBundle.LoadAsset<Sprite>("texPrimaryIcon"),
                new EntityStates.SerializableEntityStateType(typeof(RapierThrust)),
                "Weapon", true));
            // A stepped def cycles its step index 0, 1, 2 and back to 0; if more than 0.5 s passes
            // between uses, the combo restarts at step 0.
            rapier.stepCount = 3;
            rapier.stepGraceDuration = 0.5f;
            Modules.Skills.AddPrimarySkills(bodyPrefab, rapier);
        }

        private void AddSecondarySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary);
            // Two-second cooldown with one charge; mustKeyPress false lets a held key refire, and
            // running on Weapon2 keeps it separate from the rapier on Weapon.
            SkillDef blast = Modules.Skills.CreateSkillDef(new Modules.SkillDefInfo
            {
                skillName = "HexcasterEldritchBlast",
                skillNameToken = HexcasterSurvivor.HEXCASTER_PREFIX + "SECONDARY_BLAST_NAME",
                skillDescriptionToken = HexcasterSurvivor.HEXCASTER_PREFIX + "SECONDARY_BLAST_DESCRIPTION",
                keywordTokens = new string[] { "KEYWORD_AGILE" },
                skillIcon = assetBundle.LoadAsset<Sprite>("texSecondaryIcon"),

                activationState = new SerializableEntityStateType(typeof(EldritchBlast)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = 2f,
                baseMaxStock = 1,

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
                forceSprintDuringState = false,
            });
            Modules.Skills.AddSecondarySkills(bodyPrefab, blast);
        }

        private void AddUtilitySkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility);
            // Two charges that recharge one at a time over mistyStepCooldown; mustKeyPress true
            // needs a fresh press per use, and on the Body machine at PrioritySkill it takes over
            // from the movement state, with sprint forced while it runs.
            SkillDef misty = Modules.Skills.CreateSkillDef(new Modules.SkillDefInfo
            {
                skillName = "HexcasterMistyStep",
                skillNameToken = HexcasterSurvivor.HEXCASTER_PREFIX + "UTILITY_MISTY_NAME",
                skillDescriptionToken = HexcasterSurvivor.HEXCASTER_PREFIX + "UTILITY_MISTY_DESCRIPTION",
                skillIcon = assetBundle.LoadAsset<Sprite>("texUtilityIcon"),

                activationState = new SerializableEntityStateType(typeof(MistyStep)),
                activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill,

                baseRechargeInterval = HexcasterStaticValues.mistyStepCooldown,
                baseMaxStock = 2,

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
                forceSprintDuringState = true,
            });
            Modules.Skills.AddUtilitySkills(bodyPrefab, misty);
        }

        private void AddSpecialSkills()
        {
            Modules.Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special);
            // The cursebrand keyword matches the buff the damage hook checks: while the caster has
            // it, any hit from them hexes enemies, and hex deaths spread further.
            SkillDef curse = Modules.Skills.CreateSkillDef(new Modules.SkillDefInfo
            {
                skillName = "HexcasterHexbladesCurse",
                skillNameToken = HexcasterSurvivor.HEXCASTER_PREFIX + "SPECIAL_CURSE_NAME",
                skillDescriptionToken = HexcasterSurvivor.HEXCASTER_PREFIX + "SPECIAL_CURSE_DESCRIPTION",
                keywordTokens = new string[] {
                    HexcasterSurvivor.HEXCASTER_PREFIX + "KEYWORD_HEX",
                    HexcasterSurvivor.HEXCASTER_PREFIX + "KEYWORD_CURSEBRAND"
                },
                beginSkillCooldownOnSkillEnd = false,
                skillIcon = assetBundle.LoadAsset<Sprite>("texSpecialIcon"),
                activationState = new SerializableEntityStateType(typeof(HexbladesCurse)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,
                baseMaxStock = 1,
                baseRechargeInterval = HexcasterStaticValues.curseCooldown,
                isCombatSkill = true,
                mustKeyPress = false,
            });
            Modules.Skills.AddSpecialSkills(bodyPrefab, curse);
        }

        public override void InitializeSkins()
        {
            ModelSkinController skinController = prefabCharacterModel.gameObject.AddComponent<ModelSkinController>();
            ChildLocator childLocator = prefabCharacterModel.GetComponent<ChildLocator>();

            CharacterModel.RendererInfo[] defaultRendererinfos = prefabCharacterModel.baseRendererInfos;

            System.Collections.Generic.List<SkinDef> skins = new System.Collections.Generic.List<SkinDef>();

            SkinDef defaultSkin = Modules.Skins.CreateSkinDef("DEFAULT_SKIN",
                assetBundle.LoadAsset<Sprite>("texMainSkin"),
                defaultRendererinfos,
                prefabCharacterModel.gameObject);

            // swap the static rapier mesh onto the SwordModel's mesh filter
            Transform swordT = childLocator.FindChild("SwordModel");
            MeshFilter swordFilter = swordT ? swordT.GetComponent<MeshFilter>() : null;
            // Two sword setups are handled: a plain MeshFilter gets the static rapier mesh here,
            // while a SkinnedMeshRenderer below gets a built mesh plus a skin replacement.
            if (swordFilter)
            {
                Mesh rapierMesh = RapierModel.BuildStatic();
                swordFilter.sharedMesh = rapierMesh;

                // the display prefab gets the same rapier mesh and material
                ChildLocator classicLocator = displayPrefab ? displayPrefab.GetComponentInChildren<ChildLocator>() : null;
                Transform classicSwordT = classicLocator ? classicLocator.FindChild("SwordModel") : null;
                if (classicSwordT && classicSwordT.GetComponent<MeshFilter>())
                {
                    classicSwordT.GetComponent<MeshFilter>().sharedMesh = rapierMesh;
                    var classicMeshRend = classicSwordT.GetComponent<MeshRenderer>();
                    if (classicMeshRend)
                    {
                        classicMeshRend.sharedMaterial = RapierModel.GetMaterial();
                    }
                }
            }

            SkinnedMeshRenderer swordRend = swordT ? swordT.GetComponent<SkinnedMeshRenderer>() : null;
            Mesh rapier = swordRend ? RapierModel.Build(swordRend) : null;
            // Build can yield null, in which case the sword keeps its original mesh and the skin
            // gets no replacement; when it succeeds, the replacement is recorded so applying the
            // skin keeps the rapier mesh.
            if (rapier)
            {
                swordRend.sharedMesh = rapier;
                defaultSkin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement { renderer = swordRend, mesh = rapier }
                };
            }
            skins.Add(defaultSkin);

            skinController.skins = skins.ToArray();
        }

        public override void InitializeCharacterMaster()
        {
            HexcasterAI.Init(bodyPrefab, masterName);
        }

        #region hooks
        private void AddHooks()
        {
            // The detour wraps the original call, so the handler can change damageInfo before it
            // and react to the outcome after.
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;

            RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
            GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;

            // apply the specter look when the specter buff is first gained
            On.RoR2.CharacterBody.OnBuffFirstStackGained += (orig, self, buffDef) =>
            {
                // orig runs first so the buff is already registered on the body when the specter
                // look is applied.
                orig(self, buffDef);
                if (buffDef == HexcasterBuffs.specterBuff)
                {
                    HexcasterMod.Survivors.Hexcaster.Components.PatronController.ApplySpecterLook(self);
                }
            };

            // patron favor HUD
            HexcasterMod.Survivors.Hexcaster.Components.PatronFavorHud.Hook();
        }

        // Resolves the Hexcaster body behind a damage event: the attacker itself if it
        // IS the Hexcaster, or the minion's owner when the kill came through one.
        private static RoR2.CharacterBody GetHexcasterOwner(RoR2.CharacterBody attacker, RoR2.CharacterMaster attackerMaster)
        {
            // Example: a minion owned by a Hexcaster fails the first check, its minionOwnership
            // gives the owner master, and that master's body is returned; a minion of any other
            // survivor, or one with no owner, yields null.
            if (IsHexcaster(attacker)) return attacker;
            RoR2.CharacterMaster owner = attackerMaster && attackerMaster.minionOwnership ? attackerMaster.minionOwnership.ownerMaster : null;
            RoR2.CharacterBody ownerBody = owner ? owner.GetBody() : null;
            return IsHexcaster(ownerBody) ? ownerBody : null;
        }

        // Nearest live Hexcaster to a position -- kill attribution when the killer
        // can't be traced back to one.
        private static RoR2.CharacterBody FindNearestHexcaster(UnityEngine.Vector3 position)
        {
            RoR2.CharacterBody best = null;
            // Squared distances avoid a square root; on a tie the first body in the list is kept,
            // and null is returned when no live Hexcaster exists.
            float bestSqr = float.MaxValue;
            foreach (RoR2.CharacterBody body in RoR2.CharacterBody.readOnlyInstancesList)
            {
                if (!IsHexcaster(body) || !body.healthComponent || !body.healthComponent.alive) continue;
                float sqr = (body.corePosition - position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = body; }
            }
            return best;
        }

        private static bool IsHexcaster(RoR2.CharacterBody body)
        {
            // A null or destroyed body fails the Unity truthiness check before the index lookup,
            // which is redone by name on every call.
            return body && body.bodyIndex == RoR2.BodyCatalog.FindBodyIndex("HexcasterBody");
        }

        // Hex handling on the damage event itself: bonus damage against hexed
        // targets, hex refresh on rapier hits, and hex application on hit.
        private void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, RoR2.HealthComponent self, RoR2.DamageInfo damageInfo)
        {
            // damage is modified BEFORE orig so reported and actual damage agree
            RoR2.CharacterBody attackerBody = null;
            // The bonus needs the victim to already carry hexDebuff and the attacker object to be
            // a Hexcaster itself, so minion damage gets none; if hexDamageBonus were 0.25, a
            // 100-damage hit would become 125.
            if (damageInfo != null && damageInfo.attacker && self.body && self.body.HasBuff(HexcasterBuffs.hexDebuff))
            {
                RoR2.CharacterBody hitter = damageInfo.attacker.GetComponent<RoR2.CharacterBody>();
                if (IsHexcaster(hitter))
                {
                    // attackerBody is set only when the bonus was applied, so the patron callback
                    // and hex extension after orig run only for those hits.
                    attackerBody = hitter;
                    damageInfo.damage *= 1f + HexcasterStaticValues.hexDamageBonus;
                }
            }

            orig(self, damageInfo);
            // Rejected hits skip every hex effect below, including the patron callback and any hex
            // application.
            if (damageInfo == null || damageInfo.rejected) return;

            if (attackerBody)
            {
                Components.PatronController controller = attackerBody.GetComponent<Components.PatronController>();
                if (controller) controller.OnHitHexedEnemy(damageInfo);

                // primary-skill hits extend the hex duration
                if (self.alive && (damageInfo.damageType.damageSource & DamageSource.Primary) != DamageSource.NoneSpecified)
                {
                    ExtendHex(self.body, HexcasterStaticValues.rapierHexExtend);
                }
            }

            // on-hit hex apply for enemies
            if (self.alive && self.body && DamageAPI.HasModdedDamageType(damageInfo, HexcasterDamageTypes.applyHex))
            {
                ApplyHex(self.body);
                // Returning here means a hit carrying applyHex never also goes through the
                // cursebrand path below.
                return;
            }

            // cursebrand on-hit hex apply (any damage source)
            if (self.alive && self.body && damageInfo.attacker)
            {
                RoR2.CharacterBody attacker = damageInfo.attacker.GetComponent<RoR2.CharacterBody>();
                if (attacker && attacker.HasBuff(HexcasterBuffs.cursebrandBuff) && IsHexcaster(attacker))
                {
                    // The hex is applied when either side has no TeamComponent or the teams
                    // differ, so a cursebranded Hexcaster does not hex its own team.
                    if (!self.body.teamComponent || !attacker.teamComponent
                        || self.body.teamComponent.teamIndex != attacker.teamComponent.teamIndex)
                    {
                        ApplyHex(self.body);
                    }
                }
            }
        }

        // Extends the remaining hex-debuff duration, clamped to the full hex duration.
        private static void ExtendHex(RoR2.CharacterBody body, float seconds)
        {
            // Only existing hex stacks are lengthened; a body without the debuff is left alone.
            // Example: timer 3 s plus 1.5 s with hexDuration 4 gives min(4.5, 4) = 4.
            if (!body || seconds <= 0f || body.timedBuffs == null) return;
            foreach (RoR2.CharacterBody.TimedBuff stack in body.timedBuffs)
            {
                if (stack.buffIndex != HexcasterBuffs.hexDebuff.buffIndex) continue;
                stack.timer = Mathf.Min(stack.timer + seconds, HexcasterStaticValues.hexDuration);
            }
        }

        internal static void ApplyHex(RoR2.CharacterBody body)
        {
            // replace prior hex stacks with a single fresh full-duration one
            body.ClearTimedBuffs(HexcasterBuffs.hexDebuff);
            body.AddTimedBuff(HexcasterBuffs.hexDebuff, HexcasterStaticValues.hexDuration);
        }

        private void GlobalEventManager_onCharacterDeathGlobal(RoR2.DamageReport report)
        {
            // Only deaths of hexed victims go on, and everything below relies on victimBody being
            // present.
            if (!report.victimBody || !report.victimBody.HasBuff(HexcasterBuffs.hexDebuff)) return;

            // a hex kill heals the Hexcaster who landed it by a fraction of max health
            if (IsHexcaster(report.attackerBody) && report.attackerBody.healthComponent)
            {
                // Only a Hexcaster who is the direct attacker is healed; kills by its minions
                // still reach the patron and spread steps but heal no one.
                report.attackerBody.healthComponent.HealFraction(
                    HexcasterStaticValues.hexKillHealFraction,
                    default(RoR2.ProcChainMask));
            }

            // resolve to the Hexcaster who owns the kill
            RoR2.CharacterBody hexcaster = GetHexcasterOwner(report.attackerBody, report.attackerMaster)
                ?? FindNearestHexcaster(report.victimBody.corePosition);
            Components.PatronController controller = hexcaster
                ? hexcaster.GetComponent<Components.PatronController>()
                : null;
            if (controller) controller.OnHexedEnemyDied(report.victimBody);

            // the hex spreads to nearby enemies; cursebrand spreads it to more of them
            int spreadCount = (hexcaster && hexcaster.HasBuff(HexcasterBuffs.cursebrandBuff))
                ? Mathf.Max(1, HexcasterStaticValues.curseBrandSpreadCount) : 1;
            // alreadyHit stops later rounds from choosing a body hexed in an earlier round; the
            // loop ends early when no candidate is left.
            var alreadyHit = new System.Collections.Generic.HashSet<RoR2.CharacterBody>();
            for (int i = 0; i < spreadCount; i++)
            {
                RoR2.CharacterBody spreadTarget = FindHexSpreadTarget(report.victimBody, alreadyHit);
                if (!spreadTarget) break;
                alreadyHit.Add(spreadTarget);
                ApplyHex(spreadTarget);
            }
        }

        // Locates the nearest living enemy to spread a hex to. An unhexed target is
        // preferred over one that already has the debuff; failing that it falls back
        // to a hexed enemy. Bodies in exclude are skipped.
        private static RoR2.CharacterBody FindHexSpreadTarget(RoR2.CharacterBody victim, System.Collections.Generic.HashSet<RoR2.CharacterBody> exclude = null)
        {
            RoR2.TeamMask enemyMask = RoR2.TeamMask.none;
            // The mask holds the victim's own team, so the hex spreads to the victim's allies; a
            // victim without a TeamComponent is treated as Monster.
            enemyMask.AddTeam(victim.teamComponent ? victim.teamComponent.teamIndex : RoR2.TeamIndex.Monster);

            // With a 180-degree angle the direction does not matter and the search covers a full
            // sphere of hexSpreadRange around the victim, ignoring line of sight and sorting
            // nearest first.
            var search = new RoR2.BullseyeSearch
            {
                searchOrigin = victim.corePosition,
                searchDirection = Vector3.up,
                maxDistanceFilter = HexcasterStaticValues.hexSpreadRange,
                maxAngleFilter = 180f,
                teamMaskFilter = enemyMask,
                sortMode = RoR2.BullseyeSearch.SortMode.Distance,
                filterByLoS = false
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(victim.gameObject);

            RoR2.CharacterBody fallback = null;
            foreach (RoR2.HurtBox hurtBox in search.GetResults())
            {
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                RoR2.CharacterBody candidate = hurtBox.healthComponent.body;
                if (!candidate || candidate == victim) continue;
                if (exclude != null && exclude.Contains(candidate)) continue;
                // Because results are sorted by distance, the first unhexed candidate is the
                // nearest one; a hexed fallback has its hex reset to full duration when ApplyHex
                // runs on it.
                if (!candidate.HasBuff(HexcasterBuffs.hexDebuff)) return candidate;
                if (!fallback) fallback = candidate;
            }
            return fallback;
        }

        private void RecalculateStatsAPI_GetStatCoefficients(RoR2.CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // armor +300 while the armor buff is active
            if (sender.HasBuff(HexcasterBuffs.armorBuff)) args.armorAdd += 300f;

            // specter stat changes from the patron system
            Components.PatronController.ApplySpecterStats(sender, args);
        }

        #endregion
    }
}
