/*
 * Builds every visual effect and projectile the survivor uses from the game's addressable prefabs
 * and the mod's asset bundle, and recolours most of them. Init stores the bundle, registers two
 * impact sounds, then runs CreateEffects before CreateProjectiles. CreateProjectiles builds the
 * main bolt first, because the Patron and storm bolts are clones of it and inherit everything
 * already set on it. The same pass hands finished effects to static fields on the skill states,
 * the survivor and the hunger zone. Loads that fail usually drop to a fallback effect, and at
 * worst leave a field null.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterAssets
    {
        public static GameObject swordHitImpactEffect;
        public static GameObject shieldHitImpactEffect;
        public static GameObject eldritchMuzzleEffect;

        public static NetworkSoundEventDef swordHitSoundEvent;
        public static NetworkSoundEventDef shieldHitSoundEvent;

        public static GameObject eldritchBlastProjectilePrefab;
        public static GameObject eldritchBlastPatronProjectilePrefab;
        public static GameObject eldritchStormProjectilePrefab;

        private static AssetBundle _assetBundle;

        public static void Init(AssetBundle assetBundle)
        {
            // Stored first because CreateEffects reads the bundle through this field.
            _assetBundle = assetBundle;

            swordHitSoundEvent = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_merc_sword_impact");
            shieldHitSoundEvent = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_loader_m1_impact");

            CreateEffects();
            CreateProjectiles();
        }

        private static void CreateEffects()
        {
            // May be null when the bundle lacks the prefab, and the recolour is skipped then.
            GameObject impactFlash = Modules.Asset.LoadEffect(_assetBundle, "ImpactHenrySlash");
            if (impactFlash)
            {
                EffectRecolor.Recolor(impactFlash);
            }

            // Each fallback is the effect built just before it, so a failed shield effect becomes
            // the sword effect, and a failed sword effect becomes the bundle's flash.
            swordHitImpactEffect = GreenEffect("RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab",
                "HexcasterSwordImpact", impactFlash);
            shieldHitImpactEffect = GreenEffect("RoR2/Base/Loader/OmniImpactVFXLoader.prefab",
                "HexcasterShieldImpact", swordHitImpactEffect);

            eldritchMuzzleEffect = GreenEffect("RoR2/Base/LunarSkillReplacements/MuzzleflashLunarNeedle.prefab",
                "HexcasterEldritchMuzzle");
        }

        /// <summary>
        /// Loads an effect and returns a recoloured copy, or the fallback when it isn't a spawnable effect.
        /// </summary>
        private static GameObject GreenEffect(string address, string name, GameObject fallback = null)
        {
            // Load returns null instead of throwing, so a missing address lands in the warning
            // branch.
            GameObject effect = Load(address);
            if (!effect || !effect.GetComponent<EffectComponent>())
            {
                Log.Warning($"{address} isn't a spawnable effect, using the fallback for {name}");

                return fallback;
            }

            // A failed clone also returns the fallback, which may itself be null.
            return EffectRecolor.CloneAndRecolor(effect, name, true) ?? fallback;
        }

        private static void CreateProjectiles()
        {
            // The main bolt is built and registered before CreateBlastVariants clones it.
            CreateEldritchBlastProjectile();

            Modules.Content.AddProjectilePrefab(eldritchBlastProjectilePrefab);

            CreateBlastVariants();
        }

        /// <summary>The bolt, with its own target finder in place of the lightning one.</summary>
        private static void CreateEldritchBlastProjectile()
        {
            // The Mage's basic lightning bolt is the starting point, and its extra components are
            // then removed, replaced or retuned below.
            eldritchBlastProjectilePrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageLightningboltBasic.prefab").WaitForCompletion(),
                "HexcasterEldritchBlastProjectile");

            ProjectileSimple simple = eldritchBlastProjectilePrefab.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = HexcasterStaticValues.eldritchBlastSpeed;
                simple.lifetime = 3f;
                // Applied to the main bolt, and the clones keep it because they don't reset it.
                simple.updateAfterFiring = true;
            }

            ProjectileDirectionalTargetFinder lightning = eldritchBlastProjectilePrefab.GetComponent<ProjectileDirectionalTargetFinder>();
            if (lightning)
            {
                // Destroyed immediately rather than at the end of the frame, so the component is
                // already gone when this prefab is cloned for the variants.
                UnityEngine.Object.DestroyImmediate(lightning);
            }

            // Added only when absent, so the prefab never carries two target components.
            if (!eldritchBlastProjectilePrefab.GetComponent<ProjectileTargetComponent>())
            {
                eldritchBlastProjectilePrefab.AddComponent<ProjectileTargetComponent>();
            }

            ProjectileSteerTowardTarget steering = eldritchBlastProjectilePrefab.GetComponent<ProjectileSteerTowardTarget>();
            if (!steering)
            {
                steering = eldritchBlastProjectilePrefab.AddComponent<ProjectileSteerTowardTarget>();
            }

            // The storm clone later lowers this to 360, so its bolt turns more slowly.
            steering.rotationSpeed = HexcasterStaticValues.eldritchHomingTurnSpeed;
            steering.yAxisOnly = false;

            // Both the target finder and the applyHex damage type are copied into the Patron and
            // storm clones.
            eldritchBlastProjectilePrefab.AddComponent<HexcasterMod.Survivors.Hexcaster.Components.HexHomingTargetFinder>();
            eldritchBlastProjectilePrefab.AddComponent<DamageAPI.ModdedDamageTypeHolderComponent>().Add(HexcasterDamageTypes.applyHex);

            // the needle ghost makes it read as a lunar needle rather than a lightning bolt
            EldritchBlastVisuals.HideOriginalVisuals(eldritchBlastProjectilePrefab);
            ProjectileController visuals = eldritchBlastProjectilePrefab.GetComponent<ProjectileController>();
            if (visuals)
            {
                // The Patron clone keeps this ghost. When the needle prefab can't load,
                // NeedleGhost returns null and the generic ghost is used instead.
                EldritchBlastVisuals.ForceGhost(visuals, NeedleGhost("HexcasterEldritchBlastGhost", 1.6f) ?? EldritchBlastVisuals.CreateGhost());
            }

            // This one recoloured voidspike serves as the fallback burst, the curse mark, and the
            // hit and shockwave effect for the alternate skills.
            GameObject voidspike = EffectRecolor.CloneAndRecolor(
                Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ImpBoss/ImpVoidspikeExplosion.prefab").WaitForCompletion(),
                "HexcasterEldritchBlastImpact", true);
            GameObject blastImpact = GreenEffect("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosionSmall.prefab",
                "HexcasterEldritchBlastBurst", voidspike);

            ProjectileImpactExplosion impactExplosion = eldritchBlastProjectilePrefab.GetComponent<ProjectileImpactExplosion>();
            if (impactExplosion)
            {
                // The burst plays as the explosion effect only, not as the impact effect as well.
                impactExplosion.impactEffect = null;
                impactExplosion.explosionEffect = blastImpact;
            }

            ProjectileSingleTargetImpact singleTargetImpact = eldritchBlastProjectilePrefab.GetComponent<ProjectileSingleTargetImpact>();
            if (singleTargetImpact)
            {
                // blastImpact goes to this component only when there is no explosion component, so
                // a hit never spawns the burst twice.
                singleTargetImpact.impactEffect = impactExplosion ? null : blastImpact;
            }

            GameObject fallbackEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ImpBoss/ImpVoidspikeExplosion.prefab")
                .WaitForCompletion();
            SkillStates.HexbladesCurse.markEffect = voidspike;
            // Falls back to the plain voidspike prefab when the nova load gives null, and the
            // result is then recoloured.
            SkillStates.HexbladesCurse.eruptionEffect = EffectRecolor.CloneAndRecolor(
                Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantNovaExplosion.prefab").WaitForCompletion() ?? fallbackEffect,
                "HexcasterCurseEruption", true);
            // No fallback is given here, so this field stays null when the prefab isn't a
            // spawnable effect.
            SkillStates.HexbladesCurse.coreEffect = GreenEffect("RoR2/Base/Nullifier/NullifierDeathBombExplosion.prefab", "HexcasterCurseCore");

            SkillStates.MistyStep.blinkEffect = EffectRecolor.CloneAndRecolor(
                Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Imp/ImpBlinkEffect.prefab").WaitForCompletion(),
                "HexcasterMistyStepEffect", true);
            // When the void muzzleflash isn't usable, the recoloured imp blink is reused.
            SkillStates.MistyStep.stepEffect = GreenEffect("RoR2/DLC1/VoidSurvivor/VoidBlinkMuzzleflash.prefab", "HexcasterMistyStepVoid", SkillStates.MistyStep.blinkEffect);

            SkillStates.Hexbreaker.slamEffect = GreenEffect("RoR2/Base/Loader/LoaderGroundSlam.prefab", "HexcasterShieldSlam");
            // Must run after eruptionEffect is set above, because the hunger pulse falls back to
            // it.
            CreateAlternateSkillEffects(voidspike);
        }

        /// <summary>A recoloured lunar needle ghost at the given scale, lit when it carries no light of its own.</summary>
        private static GameObject NeedleGhost(string name, float scale)
        {
            GameObject original = Load("RoR2/Base/LunarSkillReplacements/LunarNeedleGhost.prefab");
            if (!original)
            {
                return null;
            }

            // The false argument skips network registration, so the ghost stays a local visual.
            GameObject ghost = PrefabAPI.InstantiateClone(original, name, false);
            EffectRecolor.Recolor(ghost);
            // Scales relative to the prefab, so the main bolt's 1.6 makes it 60% larger and the
            // storm's 0.8 makes it 20% smaller.
            ghost.transform.localScale *= scale;
            if (!ghost.GetComponent<Light>())
            {
                Light light = ghost.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = EffectRecolor.green;
                // The range follows the scale, so the main ghost gets 5 × 1.6 = 8 and the storm
                // ghost gets 5 × 0.8 = 4.
                light.range = 5f * scale;
                light.intensity = 3f;
            }

            return ghost;
        }

        /// <summary>The other two bolts: the Patron's bigger, and the storm's faster and homing on any enemy.</summary>
        private static void CreateBlastVariants()
        {
            // Cloned after every change to the main bolt, so it shares the main bolt's speed,
            // homing, hex damage type and ghost.
            eldritchBlastPatronProjectilePrefab = PrefabAPI.InstantiateClone(eldritchBlastProjectilePrefab, "HexcasterEldritchBlastPatronProjectile");
            ProjectileImpactExplosion patronExplosion = eldritchBlastPatronProjectilePrefab.GetComponent<ProjectileImpactExplosion>();
            if (patronExplosion)
            {
                // Scaled, then floored at 8. With a radius of 2 and a multiplier of 3, 6 is raised
                // to 8. With a radius of 4, the result of 12 is kept.
                patronExplosion.blastRadius = Mathf.Max(patronExplosion.blastRadius * HexcasterStaticValues.patronBlastRadiusMultiplier, HexcasterStaticValues.patronBlastMinRadius);
                // With no falloff, targets at the edge of the blast take the same damage as those
                // at its centre.
                patronExplosion.falloffModel = BlastAttack.FalloffModel.None;
                // The bolt's own burst, inherited from the clone, is the fallback.
                patronExplosion.explosionEffect = GreenEffect("RoR2/DLC1/VoidSurvivor/VoidSurvivorMegaBlasterExplosion.prefab",
                    "HexcasterEldritchBlastBigBurst", patronExplosion.explosionEffect);
            }

            Modules.Content.AddProjectilePrefab(eldritchBlastPatronProjectilePrefab);

            // the storm's bolt: a clone of the main one, faster, chasing any enemy inside its wide cone
            eldritchStormProjectilePrefab = PrefabAPI.InstantiateClone(eldritchBlastProjectilePrefab, "HexcasterEldritchStormProjectile");

            ProjectileSimple stormSimple = eldritchStormProjectilePrefab.GetComponent<ProjectileSimple>();
            if (stormSimple)
            {
                // Only the speed and lifetime change, and the steering settings carried over from
                // the main bolt still apply.
                stormSimple.desiredForwardSpeed = 75f;
                stormSimple.lifetime = 2.5f;
            }

            HexcasterMod.Survivors.Hexcaster.Components.HexHomingTargetFinder storm = eldritchStormProjectilePrefab.GetComponent<HexcasterMod.Survivors.Hexcaster.Components.HexHomingTargetFinder>();
            if (storm)
            {
                storm.anyEnemy = true;
                storm.range = 35f;
                storm.maxAngle = 100f;
            }

            ProjectileSteerTowardTarget steer = eldritchStormProjectilePrefab.GetComponent<ProjectileSteerTowardTarget>();
            if (steer)
            {
                steer.rotationSpeed = 360f;
            }

            ProjectileImpactExplosion stormExplosion = eldritchStormProjectilePrefab.GetComponent<ProjectileImpactExplosion>();
            if (stormExplosion)
            {
                // Halved with a floor of 1, so a radius of 3 becomes 1.5 and a radius of 1 becomes
                // 1 rather than 0.5.
                stormExplosion.blastRadius = Mathf.Max(1f, stormExplosion.blastRadius * 0.5f);
            }

            ProjectileController stormController = eldritchStormProjectilePrefab.GetComponent<ProjectileController>();
            if (stormController)
            {
                stormController.procCoefficient = 0.3f;
            }

            GameObject stormGhost = NeedleGhost("HexcasterEldritchStormGhost", 0.8f);
            // When either part is missing, the storm bolt keeps the main bolt's ghost from the
            // clone.
            if (stormController && stormGhost)
            {
                EldritchBlastVisuals.ForceGhost(stormController, stormGhost);
            }

            Modules.Content.AddProjectilePrefab(eldritchStormProjectilePrefab);
        }

        private static GameObject Load(string address)
        {
            try
            {
                // Any exception is logged and turned into null, so callers can chain fallbacks
                // with ??.
                return Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            }
            catch (Exception error)
            {
                Log.Warning($"Couldn't load {address}: {error.Message}");
                return null;
            }
        }

        /// <summary>Hands the alternate skills their effects, recoloured where they are cloned.</summary>
        private static void CreateAlternateSkillEffects(GameObject blastImpactEffect)
        {
            SkillStates.GraspOfHadar.tracerEffect = EffectRecolor.CloneAndRecolor(
                Load("RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab") ?? Load("RoR2/Base/Golem/TracerGolem.prefab"),
                "HexcasterGraspTracer", true);
            SkillStates.GraspOfHadar.hitEffect = blastImpactEffect;
            SkillStates.Hexbreaker.shockwaveEffect = blastImpactEffect;

            GameObject agathysFrost = Load("RoR2/Base/ElementalRings/IceRingExplosion.prefab") ?? Load("RoR2/Base/Mage/MageIceExplosion.prefab");
            // Set only on success, so castEffect keeps its earlier value when neither prefab
            // loads.
            if (agathysFrost)
            {
                SkillStates.ArmorOfAgathys.castEffect = agathysFrost;
            }

            // This effect isn't recoloured, and the frost explosion stands in when it can't load.
            HexcasterSurvivor.agathysHitEffect = Load("RoR2/Base/EliteIce/AffixWhiteImpactEffect.prefab") ?? agathysFrost;

            // The recoloured nullifier explosion is used when it loads, and otherwise the curse
            // eruption takes its place.
            Components.HungerOfHadarZone.pulseEffect = EffectRecolor.CloneAndRecolor(
                Load("RoR2/Base/Nullifier/NullifierExplosion.prefab"), "HexcasterHungerPulse", true)
                    ?? SkillStates.HexbladesCurse.eruptionEffect;
        }
    }
}
