// Stand-in for the game's own content (game not available here): the placeholder assets the mod loads by path or key, built as prefab assets.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace RoR2
{
    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp;
        }
        public static class Buffs
        {
            public static BuffDef Slow50;
            public static BuffDef Slow60;
        }
    }

    internal static class GameContent
    {
        private static readonly Dictionary<string, UnityEngine.Object> legacy = new Dictionary<string, UnityEngine.Object>();

        internal static UnityEngine.Object LoadLegacy(string path) => legacy.TryGetValue(path, out UnityEngine.Object o) ? o : null;

        // the game's content is there before any mod loads
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Build()
        {
            Shader standard = Shader.Find("Hopoo Games/Deferred/Standard");
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", standard);
            Material ghost = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matGhostEffect" };
            legacy["Materials/matGhostEffect"] = ghost;
            CharacterModel.ghostMaterial = ghost;
            foreach (string key in new[] { "RoR2/Base/Common/VFX/matGenericTrail.mat", "RoR2/Base/Common/VFX/matGenericFlash.mat", "RoR2/Base/Nullifier/matNullifierBeamCore.mat" })
                Addressables.Register(key, CloudMaterial(key));

            // Only these buffs exist in this catalog, each with a blank 4 by 4 icon. Slow50 and
            // Slow60 get no address, so here they are reached only through RoR2Content.Buffs,
            // unlike the game.
            RoR2Content.Buffs.Slow50 = Buff("bdSlow50", null, true);
            RoR2Content.Buffs.Slow60 = Buff("bdSlow60", null, true);
            Buff("bdDeathMark", "RoR2/Base/DeathMark/bdDeathMark.asset", true);
            Buff("bdMercExpose", "RoR2/Base/Merc/bdMercExpose.asset", true);
            Buff("bdEliteIce", "RoR2/Base/EliteIce/bdEliteIce.asset", false);
            Buff("bdArmorBoost", "RoR2/Base/Common/bdArmorBoost.asset", false);
            Buff("bdEntangle", "RoR2/Base/Treebot/bdEntangle.asset", true);

            // Only BoostHp and the six items below are made, so the item catalog holds seven
            // entries here, far fewer than the game's.
            RoR2Content.Items.BoostHp = Item("BoostHp", false);
            // Each entry pairs an item name with the bone its display hangs on. All six share one
            // small placeholder offset and scale, so these rules do not match the game's
            // placement.
            var displayed = new[] { "Syringe:UpperArmR", "Hoof:CalfL", "Crowbar:Chest", "Bear:Stomach", "Medkit:Pelvis", "Feather:Head" };
            var rules = new ItemDisplayRuleSet.KeyAssetRuleGroup[displayed.Length];
            for (int i = 0; i < displayed.Length; i++)
            {
                string[] parts = displayed[i].Split(':');
                ItemDef item = Item(parts[0], true);
                rules[i] = new ItemDisplayRuleSet.KeyAssetRuleGroup
                {
                    keyAsset = item,
                    displayRuleGroup = new DisplayRuleGroup
                    {
                        rules = new[] { new ItemDisplayRule { ruleType = ItemDisplayRuleType.ParentedPrefab, followerPrefab = item.pickupModelPrefab, childName = parts[1],
                            localPos = new Vector3(0f, 0.1f, 0.1f), localAngles = Vector3.zero, localScale = Vector3.one * 0.2f } }
                    }
                };
            }

            GameObject commando = Body("CommandoBody", "COMMANDO_BODY_NAME", 110f, 12f, rules);
            GameObject lemurian = Body("LemurianBody", "LEMURIAN_BODY_NAME", 80f, 11f, null);
            legacy["Prefabs/CharacterBodies/CommandoBody"] = commando;
            legacy["Prefabs/CharacterMasters/CommandoMonsterMaster"] = Master("CommandoMonsterMaster", commando);
            Master("LemurianMaster", lemurian);
            Master("BrotherMaster", Body("BrotherBody", "BROTHER_BODY_NAME", 1000f, 16f, null));
            Master("BrotherHurtMaster", Body("BrotherHurtBody", "BROTHERHURT_BODY_NAME", 1400f, 16f, null));
            SurvivorDef commandoSurvivor = ScriptableObject.CreateInstance<SurvivorDef>();
            commandoSurvivor.name = commandoSurvivor.cachedName = "Commando";
            commandoSurvivor.bodyPrefab = commando;
            commandoSurvivor.displayNameToken = "COMMANDO_BODY_NAME";
            SurvivorCatalog.Add(commandoSurvivor);
            Language.strings["COMMANDO_BODY_NAME"] = "Commando";
            Language.strings["LEMURIAN_BODY_NAME"] = "Lemurian";
            Language.strings["BROTHER_BODY_NAME"] = Language.strings["BROTHERHURT_BODY_NAME"] = "Mithrix";

            legacy["Prefabs/NetworkedObjects/SurvivorPod"] = Asset("SurvivorPod", typeof(NetworkIdentity));
            legacy["Prefabs/Crosshair/StandardCrosshair"] = Asset("StandardCrosshair");

            // Just these five scenes are catalogued, against many in the game. The part before
            // each colon becomes the name token and the part after becomes the scene name, e.g.
            // "Commencement:moon2" gives name moon2, token Commencement.
            foreach (string key in new[] { "Title:title", "Lobby:lobby", "Titanic Plains:golemplains", "Distant Roost:blackbeach", "Commencement:moon2" })
            {
                SceneDef scene = ScriptableObject.CreateInstance<SceneDef>();
                scene.name = scene.cachedName = key.Substring(key.IndexOf(':') + 1);
                scene.nameToken = key.Substring(0, key.IndexOf(':'));
                SceneCatalog.Add(scene);
            }

            // Each effect is a bare object with a particle child and a light, not the game's art.
            // Its name is the last path segment, e.g. ImpBlinkEffect.
            foreach (string key in new[]
            {
                "Merc/OmniImpactVFXSlashMerc", "Loader/OmniImpactVFXLoader", "LunarSkillReplacements/MuzzleflashLunarNeedle",
                "ImpBoss/ImpVoidspikeExplosion", "Vagrant/VagrantNovaExplosion", "Nullifier/NullifierDeathBombExplosion",
                "Imp/ImpBlinkEffect", "Loader/LoaderGroundSlam", "Golem/TracerGolem", "Mage/MageIceExplosion",
                "EliteIce/AffixWhiteImpactEffect", "Nullifier/NullifierExplosion", "Common/VFX/FireEffect",
            }) Addressables.Register("RoR2/Base/" + key + ".prefab", Effect(key));
            foreach (string key in new[] { "VoidSurvivor/VoidSurvivorMegaBlasterExplosionSmall", "VoidSurvivor/VoidSurvivorMegaBlasterExplosion", "VoidSurvivor/VoidBlinkMuzzleflash", "VoidSurvivor/VoidSurvivorBeamTracer" })
                Addressables.Register("RoR2/DLC1/" + key + ".prefab", Effect(key));

            // the shop portal: what the lobby intro strips (network identity, collider, effect) and what it keeps (the ring, the particles)
            GameObject shopPortal = Asset("PortalShop", typeof(NetworkIdentity), typeof(SphereCollider), typeof(EffectComponent));
            GameObject ring = Child(shopPortal.transform, "Ring", new Vector3(0f, 2f, 0f), typeof(MeshFilter), typeof(MeshRenderer));
            // blank art: a ring 4 m across, upright and facing along Z
            ring.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "meshRing", bounds = new Bounds(Vector3.zero, new Vector3(4f, 4f, 0f)) };
            ring.GetComponent<MeshRenderer>().sharedMaterial = CloudMaterial("matPortalShopRing");
            Particles(shopPortal.transform, "PortalShop");
            Addressables.Register("RoR2/Base/PortalShop/PortalShop.prefab", shopPortal);

            GameObject needleGhost = Asset("LunarNeedleGhost", typeof(ProjectileGhostController));
            Particles(needleGhost.transform, "LunarNeedleGhost");
            Addressables.Register("RoR2/Base/LunarSkillReplacements/LunarNeedleGhost.prefab", needleGhost);

            // The bolt carries the projectile components, but of their settings only the blast
            // radius is set, to 4. Its ghost is an empty object with no particles.
            GameObject bolt = Asset("MageLightningboltBasic", typeof(NetworkIdentity), typeof(Rigidbody), typeof(SphereCollider), typeof(ProjectileController),
                typeof(ProjectileDamage), typeof(ProjectileSimple), typeof(ProjectileDirectionalTargetFinder), typeof(ProjectileImpactExplosion), typeof(TeamFilter));
            bolt.GetComponent<ProjectileController>().ghostPrefab = Asset("MageLightningboltGhost", typeof(ProjectileGhostController));
            bolt.GetComponent<ProjectileImpactExplosion>().blastRadius = 4f;
            Addressables.Register("RoR2/Base/Mage/MageLightningboltBasic.prefab", bolt);
        }

        private static GameObject Asset(string name, params Type[] components)
        {
            var go = new GameObject(name) { isAsset = true };
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        private static GameObject Child(Transform parent, string name, Vector3 localPosition, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        private static Material CloudMaterial(string key)
        {
            string name = key.Substring(key.LastIndexOf('/') + 1).Replace(".mat", "");
            return new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = name };
        }

        private static BuffDef Buff(string name, string address, bool isDebuff)
        {
            BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.isDebuff = isDebuff;
            Texture2D icon = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            def.iconSprite = Sprite.Create(icon, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            BuffCatalog.Add(def);
            if (address != null) Addressables.Register(address, def);
            return def;
        }

        private static ItemDef Item(string name, bool display)
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            if (display)
            {
                def.pickupModelPrefab = Asset("Display" + name, typeof(MeshFilter), typeof(MeshRenderer));
                def.pickupModelPrefab.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "mat" + name };
            }
            ItemCatalog.Add(def);
            return def;
        }

        private static GameObject Effect(string key)
        {
            GameObject effect = Asset(key.Substring(key.LastIndexOf('/') + 1), typeof(EffectComponent));
            Particles(effect.transform, effect.name);
            effect.AddComponent<Light>();
            return effect;
        }

        private static void Particles(Transform parent, string name)
        {
            GameObject particles = Child(parent, "Particles", Vector3.zero, typeof(ParticleSystem));
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = CloudMaterial("mat" + name + "Particles");
        }

        // a humanoid with the bones item displays hang on: name, parent, local position
        private static readonly string[,] bones =
        {
            { "Base", "", "0,0,0" }, { "Pelvis", "Base", "0,1,0" }, { "Stomach", "Pelvis", "0,0.25,0" }, { "Chest", "Stomach", "0,0.25,0" },
            { "Head", "Chest", "0,0.35,0" }, { "UpperArmL", "Chest", "-0.25,0.2,0" }, { "LowerArmL", "UpperArmL", "0,-0.3,0" }, { "HandL", "LowerArmL", "0,-0.28,0" },
            { "UpperArmR", "Chest", "0.25,0.2,0" }, { "LowerArmR", "UpperArmR", "0,-0.3,0" }, { "HandR", "LowerArmR", "0,-0.28,0" },
            { "ThighL", "Pelvis", "-0.12,-0.05,0" }, { "CalfL", "ThighL", "0,-0.45,0" }, { "FootL", "CalfL", "0,-0.45,0" },
            { "ThighR", "Pelvis", "0.12,-0.05,0" }, { "CalfR", "ThighR", "0,-0.45,0" }, { "FootR", "CalfR", "0,-0.45,0" },
            { "GunL", "HandL", "0,-0.1,0.1" }, { "GunR", "HandR", "0,-0.1,0.1" }, { "MuzzleLeft", "GunL", "0,0,0.3" }, { "MuzzleRight", "GunR", "0,0,0.3" },
        };

        private static GameObject Body(string name, string token, float health, float damage, ItemDisplayRuleSet.KeyAssetRuleGroup[] displayRules)
        {
            GameObject body = Asset(name, typeof(NetworkIdentity), typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(KinematicCharacterMotor),
                typeof(CharacterMotor), typeof(CharacterDirection), typeof(InputBankTest), typeof(SkillLocator), typeof(NetworkStateMachine), typeof(CharacterDeathBehavior),
                typeof(SetStateOnHurt), typeof(ModelLocator), typeof(CapsuleCollider));
            CharacterBody characterBody = body.GetComponent<CharacterBody>();
            characterBody.baseNameToken = token;
            characterBody.baseMaxHealth = health;
            characterBody.levelMaxHealth = health * 0.3f;
            characterBody.baseDamage = damage;
            characterBody.levelDamage = damage * 0.2f;
            characterBody.RecalculateStats();

            EntityStateMachine main = body.AddComponent<EntityStateMachine>();
            main.customName = "Body";
            main.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            EntityStateMachine weapon = body.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            body.GetComponent<NetworkStateMachine>().stateMachines = new[] { main, weapon };
            body.GetComponent<CharacterDeathBehavior>().deathStateMachine = main;
            body.GetComponent<CharacterDeathBehavior>().idleStateMachine = new[] { weapon };
            body.GetComponent<SetStateOnHurt>().targetStateMachine = main;
            body.GetComponent<SetStateOnHurt>().idleStateMachine = new[] { weapon };

            GameObject modelBase = Child(body.transform, "ModelBase", Vector3.zero);
            // The model's Animator gets no controller and the skinned renderer below gets no mesh,
            // unlike the game's bodies.
            GameObject model = Child(modelBase.transform, "mdl" + name.Replace("Body", ""), Vector3.zero, typeof(Animator), typeof(ChildLocator), typeof(CharacterModel),
                typeof(HurtBoxGroup), typeof(AimAnimator));
            ModelLocator modelLocator = body.GetComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase.transform;
            body.GetComponent<CharacterDirection>().targetTransform = modelBase.transform;
            body.GetComponent<CharacterDirection>().modelAnimator = model.GetComponent<Animator>();

            var pairs = new List<ChildLocator.NameTransformPair>();
            var found = new Dictionary<string, Transform> { { "", model.transform } };
            for (int i = 0; i < bones.GetLength(0); i++)
            {
                string[] p = bones[i, 2].Split(',');
                Transform bone = Child(found[bones[i, 1]], bones[i, 0], new Vector3(float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture))).transform;
                found[bones[i, 0]] = bone;
                pairs.Add(new ChildLocator.NameTransformPair { name = bones[i, 0], transform = bone });
            }
            model.GetComponent<ChildLocator>().transformPairs = pairs.ToArray();

            GameObject mesh = Child(model.transform, name.Replace("Body", "Mesh"), Vector3.zero, typeof(SkinnedMeshRenderer));
            SkinnedMeshRenderer renderer = mesh.GetComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "mat" + name.Replace("Body", "") };
            renderer.rootBone = found["Base"];
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            characterModel.body = characterBody;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial } };

            GameObject hurtBoxObject = Child(model.transform, "MainHurtbox", new Vector3(0f, 1.2f, 0f), typeof(CapsuleCollider), typeof(HurtBox));
            HurtBox hurtBox = hurtBoxObject.GetComponent<HurtBox>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true;
            hurtBox.hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
            hurtBox.indexInGroup = 0;
            hurtBox.hurtBoxGroup.hurtBoxes = new[] { hurtBox };
            hurtBox.hurtBoxGroup.mainHurtBox = hurtBox;
            hurtBox.hurtBoxGroup.bullseyeCount = 1;

            RagdollController ragdoll = model.AddComponent<RagdollController>();
            var ragdollBones = new List<Transform>();
            PhysicMaterial ragdollMaterial = new PhysicMaterial { name = "physmatRagdoll" };
            foreach (string b in new[] { "Pelvis", "Chest", "Head", "UpperArmL", "UpperArmR", "ThighL", "ThighR" })
            {
                found[b].gameObject.AddComponent<Rigidbody>().isKinematic = true;
                Collider collider = found[b].gameObject.AddComponent<SphereCollider>();
                collider.sharedMaterial = ragdollMaterial;
                collider.enabled = false;
                ragdollBones.Add(found[b]);
            }
            ragdoll.bones = ragdollBones.ToArray();

            if (displayRules != null)
            {
                characterModel.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                characterModel.itemDisplayRuleSet.name = "idrs" + name.Replace("Body", "");
                characterModel.itemDisplayRuleSet.keyAssetRuleGroups = displayRules;
            }
            BodyCatalog.Add(body);
            return body;
        }

        private static GameObject Master(string name, GameObject bodyPrefab)
        {
            GameObject master = Asset(name, typeof(NetworkIdentity), typeof(CharacterMaster), typeof(Inventory), typeof(MinionOwnership), typeof(BaseAI));
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            // Each master gets a single chase driver with no skill slot, so it has no driver that
            // picks a skill, unlike the game's masters, which carry several drivers.
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = "Chase";
            driver.skillSlot = SkillSlot.None;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            MasterCatalog.Add(master);
            return master;
        }
    }
}
