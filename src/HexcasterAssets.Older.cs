/*
 * Builds the survivor's effect and projectile prefabs from an asset bundle and from base-game
 * addressable prefabs, and publishes them through static fields. Init stores the bundle and
 * registers a network sound event. It then runs CreateEffects before CreateProjectiles, and that
 * order matters because the bomb's explosion reads bombExplosionEffect. Building the Eldritch
 * Blast also fills static effect fields on other skill classes, so those fields stay unset until
 * Init has run. Speed and the Hex damage type are read from HexcasterStaticValues and
 * HexcasterDamageTypes at build time, so their Init methods need to run first.
 */
using HexcasterMod.Modules;
using HexcasterMod.Survivors.Hexcaster.Components;
using HexcasterMod.Survivors.Hexcaster.SkillStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterAssets
    {
        public static GameObject swordSwingEffect;
        public static GameObject swordHitImpactEffect;
        public static GameObject bombExplosionEffect;

        public static NetworkSoundEventDef swordHitSoundEvent;

        public static GameObject bombProjectilePrefab;
        public static GameObject eldritchBlastProjectilePrefab;

        /// <summary>
        /// Kept so the Create methods can load from the bundle passed to Init, which must set it
        /// before anything else runs.
        /// </summary>
        private static AssetBundle _assetBundle;

        public static void Init(AssetBundle assetBundle)
        {
            _assetBundle = assetBundle;

            swordHitSoundEvent = Content.CreateAndAddNetworkSoundEventDef("HenrySwordHit");

            CreateEffects();
            CreateProjectiles();
        }

        private static void CreateEffects()
        {
            CreateBombExplosionEffect();

            swordSwingEffect = Asset.LoadEffect(_assetBundle, "HenrySwordSwingEffect", true);
            swordHitImpactEffect = Asset.LoadEffect(_assetBundle, "ImpactHenrySlash", "", false);

            // Recolor runs only when loading produced an object, so a missing asset leaves the
            // field empty instead of failing here.
            if (swordSwingEffect) EffectRecolor.Recolor(swordSwingEffect);
            if (swordHitImpactEffect) EffectRecolor.Recolor(swordHitImpactEffect);
        }

        private static void CreateBombExplosionEffect()
        {
            bombExplosionEffect = Asset.LoadEffect(_assetBundle, "BombExplosionEffect", "HenryBombExplosion", false);
            // If the effect failed to load there is nothing to attach a shake to, and the bomb
            // later gets an empty impactEffect.
            if (!bombExplosionEffect) return;

            ShakeEmitter shakeEmitter = bombExplosionEffect.AddComponent<ShakeEmitter>();
            // The shake lasts 0.5 s and its amplitude decays over that time; it is felt within 200
            // m whatever the effect's scale, as a 40 Hz wave of amplitude 1.
            shakeEmitter.amplitudeTimeDecay = true;
            shakeEmitter.duration = 0.5f;
            shakeEmitter.radius = 200f;
            shakeEmitter.scaleShakeRadiusWithLocalScale = false;

            shakeEmitter.wave = new Wave
            {
                amplitude = 1f,
                frequency = 40f,
                cycleOffset = 0f
            };
        }

        private static void CreateProjectiles()
        {
            CreateBombProjectile();
            Content.AddProjectilePrefab(bombProjectilePrefab);

            // the eldritch blast: a clone of the game's mage lightning bolt
            CreateEldritchBlastProjectile();
            Content.AddProjectilePrefab(eldritchBlastProjectilePrefab);
        }

        private static void CreateBombProjectile()
        {
            bombProjectilePrefab = Asset.CloneProjectilePrefab("CommandoGrenadeProjectile", "HexcasterBombProjectile");

            // The grenade's own explosion component is replaced with a fresh one, so only the
            // values set below differ from a new component's defaults.
            GameObject.Destroy(bombProjectilePrefab.GetComponent<ProjectileImpactExplosion>());

            ProjectileImpactExplosion bombImpact = bombProjectilePrefab.AddComponent<ProjectileImpactExplosion>();

            bombImpact.blastRadius = 16f;
            bombImpact.blastDamageCoefficient = 1f;
            // With no falloff, every target inside the 16 m radius takes the full 1x coefficient,
            // with no reduction toward the edge.
            bombImpact.falloffModel = BlastAttack.FalloffModel.None;
            bombImpact.destroyOnEnemy = true;
            bombImpact.lifetime = 12f;
            bombImpact.impactEffect = bombExplosionEffect;
            bombImpact.lifetimeExpiredSound = Content.CreateAndAddNetworkSoundEventDef("HenryBombExplosion");
            // After an impact the fuse drops to 0.1 s, so the bomb bursts almost at once instead
            // of waiting out its 12 s lifetime.
            bombImpact.timerAfterImpact = true;
            bombImpact.lifetimeAfterImpact = 0.1f;

            ProjectileController bombController = bombProjectilePrefab.GetComponent<ProjectileController>();

            // The ghost is swapped only when the bundle contains that asset; otherwise the cloned
            // grenade keeps its own ghost.
            if (_assetBundle.LoadAsset<GameObject>("HenryBombGhost") != null)
                bombController.ghostPrefab = Asset.CreateProjectileGhostPrefab(_assetBundle, "HenryBombGhost");

            bombController.startSound = "";
        }

        // a clone of the game's mage lightning bolt, with our speed, homing and visuals
        static void CreateEldritchBlastProjectile()
        {
            // WaitForCompletion blocks until the base-game prefab has loaded, so the clone is made
            // synchronously during Init.
            eldritchBlastProjectilePrefab = PrefabAPI.InstantiateClone(
                Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mage/MageLightningboltBasic.prefab").WaitForCompletion(),
                "HexcasterEldritchBlastProjectile");

            var simple = eldritchBlastProjectilePrefab.GetComponent<ProjectileSimple>();
            if (simple)
            {
                // The speed is copied once from HexcasterStaticValues, and later changes don't
                // reach the prefab. At the config's 300 m/s cap, the 3 s lifetime gives a reach of
                // 900 m.
                simple.desiredForwardSpeed = HexcasterStaticValues.eldritchBlastSpeed;
                simple.lifetime = 3f;
                simple.updateAfterFiring = true;
            }

            // swap the inherited target finder for our own homing
            var finder = eldritchBlastProjectilePrefab.GetComponent<ProjectileDirectionalTargetFinder>();
            // DestroyImmediate removes the inherited finder at once, so it is already gone while
            // the homing components are added.
            if (finder) GameObject.DestroyImmediate(finder);

            // ProjectileSteerTowardTarget steers toward the target held by a
            // ProjectileTargetComponent, so one is ensured before the steerer is set up.
            if (!eldritchBlastProjectilePrefab.GetComponent<ProjectileTargetComponent>()) eldritchBlastProjectilePrefab.AddComponent<ProjectileTargetComponent>();

            var steer = eldritchBlastProjectilePrefab.GetComponent<ProjectileSteerTowardTarget>();
            if (!steer) steer = eldritchBlastProjectilePrefab.AddComponent<ProjectileSteerTowardTarget>();
            // The bolt turns up to 540 degrees per second, and with yAxisOnly off it can also turn
            // up and down.
            steer.rotationSpeed = 540f;
            steer.yAxisOnly = false;

            eldritchBlastProjectilePrefab.AddComponent<HexHomingTargetFinder>();

            // hits apply Hex
            eldritchBlastProjectilePrefab.AddComponent<R2API.DamageAPI.ModdedDamageTypeHolderComponent>().Add(HexcasterDamageTypes.applyHex);

            // hide the inherited visuals and use our own ghost
            EldritchBlastVisuals.HideOriginalVisuals(eldritchBlastProjectilePrefab);
            var blastController = eldritchBlastProjectilePrefab.GetComponent<ProjectileController>();
            if (blastController) EldritchBlastVisuals.ForceGhost(blastController, EldritchBlastVisuals.CreateGhost());

            // the impact uses a recoloured void spike explosion
            var slamEffect = EffectRecolor.CloneAndRecolor(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ImpBoss/ImpVoidspikeExplosion.prefab").WaitForCompletion(),
                "HexcasterEldritchBlastImpact", true);

            // When the bolt explodes on impact, the recoloured effect plays as the explosion and
            // the plain impact effect is cleared.
            var impact = eldritchBlastProjectilePrefab.GetComponent<ProjectileImpactExplosion>();
            if (impact)
            {
                impact.impactEffect = null;
                impact.explosionEffect = slamEffect;
            }

            var single = eldritchBlastProjectilePrefab.GetComponent<ProjectileSingleTargetImpact>();
            // The single-target impact gets the effect only when no impact explosion exists, so
            // one hit doesn't show it twice; with both components present, this field is set to
            // null.
            if (single) single.impactEffect = impact ? null : slamEffect;

            var voidSpikeExplosion = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ImpBoss/ImpVoidspikeExplosion.prefab").WaitForCompletion();

            // The curse reuses the same effect object as the bolt's impact, not a separate clone.
            HexbladesCurse.markEffect = slamEffect;

            // the curse-burst reuses the game's Vagrant nova
            HexbladesCurse.eruptionEffect = EffectRecolor.CloneAndRecolor(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantNovaExplosion.prefab").WaitForCompletion() ?? voidSpikeExplosion, "HexcasterCurseEruption", true);

            // Misty Step: the imp's blink effect
            MistyStep.blinkEffect = EffectRecolor.CloneAndRecolor(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Imp/ImpBlinkEffect.prefab").WaitForCompletion(), "HexcasterMistyStepEffect", true);

            // Hadar's tendril: the entangle orb effect
            HadarTendrilOrb.orbEffect = EffectRecolor.CloneAndRecolor(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Treebot/EntangleOrbEffect.prefab").WaitForCompletion(), "HexcasterTendrilOrbEffect", true);
        }
    }
}
