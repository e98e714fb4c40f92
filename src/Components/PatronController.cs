/*
 * Runs the patron mechanic on the character's own body. Callers report hexed hits and kills; on
 * the server these add favor, raise specters and, once favor reaches the bar maximum, consume the
 * tracked specters and grant the timed patron buff. Favor is a server-only float mirrored into the
 * favor buff's stack count, so clients see both the bar and the patron state only through buffs.
 * FixedUpdate then creates or dismisses the PatronBlade on every machine from that buff, and
 * PatronStrike deals the hex-applying blast using the damage multiplier fixed at summon time. The
 * static members act on any body carrying the specter buff, giving it scaled stats and a recolored
 * ghost material that the nested SpecterLook keeps in place.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // Hexcaster's patron — hexes fuel a companion sword.
    //
    // Hits and kills on hexed enemies fill a favor bar, and hexed kills rise as
    // specters: friendly copies of the slain enemy that live for a short while.
    // When the bar is full the specters are consumed to summon the patron's blade;
    // each consumed specter adds damage and duration. Kills while the patron is out
    // extend it, up to a cap. The blade's strikes apply hex.
    public class PatronController : MonoBehaviour
    {
        private CharacterBody body;
        /// <summary>
        /// Authoritative only on the server; on clients this field stays at zero and the bar is
        /// read from the favor buff instead.
        /// </summary>
        private float favor;
        // Server time of the last favor gain; the bar drains once it has been idle long enough.
        private float lastFavorGainTime = -999f;

        /// <summary>
        /// Exists only while the patron buff is on a living body; created and dismissed by
        /// FixedUpdate.
        /// </summary>
        private PatronBlade blade;

        // Specters past the maximum cull the oldest one.
        private readonly List<CharacterMaster> specters = new List<CharacterMaster>();
        /// <summary>
        /// Set once per summon from the number of consumed specters and read by every PatronStrike
        /// until the next summon.
        /// </summary>
        private float patronDamageMult = 1f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Derived from the synced buff, so it gives the same answer on clients as on the server.
        /// </summary>
        public bool PatronActive => body && body.HasBuff(HexcasterBuffs.patronBuff);

        // 0..1 — the favor bar, read from the favor buff's stack count.
        public float FavorFraction => body ? body.GetBuffCount(HexcasterBuffs.favorBuff) / HexcasterStaticValues.favorMax : 0f;

        // 0..1 the bar should be drawn at, plus the time left on the buff (seconds,
        // -1 while the bar is filling toward a summon).
        public float DisplayFraction(out float remaining)
        {
            remaining = -1f;
            if (!PatronActive) return FavorFraction;
            foreach (CharacterBody.TimedBuff timedBuff in body.timedBuffs)
            {
                // Only the patron buff's own timed entry counts, and only while its timer is still
                // running.
                if (timedBuff.buffIndex == HexcasterBuffs.patronBuff.buffIndex && timedBuff.timer > 0f)
                {
                    remaining = timedBuff.timer;
                    // ExtendPatron raises the timer but not totalDuration, so the ratio can pass 1
                    // and is clamped; the 0.1 floor avoids dividing by zero.
                    return Mathf.Clamp01(timedBuff.timer / Mathf.Max(0.1f, timedBuff.totalDuration));
                }
            }

            // Reached when the buff is present but no running timed entry was found, so the bar is
            // drawn full.
            return 1f;
        }

        public void AddFavor(float amount)
        {
            // Server only: the count syncs to clients, so every machine builds from it.
            // Once the patron is out the bar is spent — it refills for the next one.
            if (!NetworkServer.active || amount <= 0f || PatronActive) return;
            favor = Mathf.Min(HexcasterStaticValues.favorMax, favor + amount);
            lastFavorGainTime = Time.time;
            SyncFavor();
            // Example: favor at 95 plus a 10-point gain is capped at 100, which triggers the
            // summon in the same call.
            if (favor >= HexcasterStaticValues.favorMax) SummonPatron();
        }

        // A hit on a hexed enemy: primary, secondary and special skills each fill the bar
        // by their own amount. Damage over time doesn't count.
        public void OnHitHexedEnemy(DamageInfo damageInfo)
        {
            // Any hit flagged as damage over time is ignored before the source is looked at.
            if ((damageInfo.damageType.damageType & DamageType.DoT) != 0) return;
            DamageSource source = damageInfo.damageType.damageSource;
            // The checks run in order and return early, so a hit carrying more than one source
            // flag is counted once, by the first match.
            if ((source & DamageSource.Primary) != 0)
            {
                AddFavor(HexcasterStaticValues.favorPerPrimaryHit);
                return;
            }

            if ((source & DamageSource.Secondary) != 0)
            {
                // Scaled by the hit's proc coefficient clamped to 0..1, so a 0.5 coefficient gives
                // half the secondary amount.
                AddFavor(HexcasterStaticValues.favorPerSecondaryHit * Mathf.Clamp01(damageInfo.procCoefficient));
                return;
            }

            if ((source & DamageSource.Special) != 0)
                AddFavor(HexcasterStaticValues.favorPerSpecialHit);
        }

        // The favor buff's stack count is how the bar gets onto clients — buff counts
        // are one of the few CharacterBody fields that go on the wire. Written only on
        // change, on the server.
        private void SyncFavor()
        {
            // Floors the float, so 42.7 favor shows as 42 stacks, which FavorFraction reads as
            // 0.42.
            int count = Mathf.FloorToInt(favor);
            if (body.GetBuffCount(HexcasterBuffs.favorBuff) != count) body.SetBuffCount(HexcasterBuffs.favorBuff.buffIndex, count);
        }

        // A killed hex: a kill extends an out patron, fills the bar toward the next
        // one, and raises a specter.
        public void OnHexedEnemyDied(CharacterBody victim)
        {
            if (!NetworkServer.active || !victim) return;
            // Extension is applied before AddFavor, which is a no-op while the patron is out.
            if (PatronActive)
            {
                float extension = victim.isChampion ? HexcasterStaticValues.patronTimePerBossKill
                    : victim.isElite ? HexcasterStaticValues.patronTimePerEliteKill : HexcasterStaticValues.patronTimePerKill;
                ExtendPatron(extension);
            }

            // Bosses are checked before elites, so an elite boss gives the boss amount.
            if (victim.isChampion) AddFavor(HexcasterStaticValues.favorPerBossKill);
            else if (victim.isElite) AddFavor(HexcasterStaticValues.favorPerEliteKill);
            else AddFavor(HexcasterStaticValues.favorPerKill);

            // Runs after AddFavor, so if this kill filled the bar the new specter is raised after
            // the summon consumed the old ones and counts toward the next patron.
            RaiseSpecter(victim);
        }

        // A specter for the bar: a friendly minion spawned from the victim's own
        // master prefab, refused for bosses and for the bodies listed here. An elite
        // keeps its elite equipment, and the specter is marked with the specter buff.
        public static readonly HashSet<string> specterBlacklist = new HashSet<string>
        {
            "BrotherBody", "BrotherHurtBody", "BrotherGlassBody",
            "MiniVoidRaidCrabBodyBase", "MiniVoidRaidCrabBodyPhase1",
            "MiniVoidRaidCrabBodyPhase2", "MiniVoidRaidCrabBodyPhase3",
            "VoidRaidCrabBody", "VoidRaidCrabJointBody",
            "ScavLunar1Body", "ScavLunar2Body", "ScavLunar3Body", "ScavLunar4Body",
            "FalseSonBossBody", "FalseSonBossBodyLunarShard", "FalseSonBossBodyBrokenLunarShard",
            "ArtifactShellBody", "TitanGoldBody", "SuperRoboBallBossBody",
            "ShopkeeperBody", "VoidInfestorBody", "AffixEarthHealerBody", "UrchinTurretBody",
        };

        private void RaiseSpecter(CharacterBody victim)
        {
            // A maximum of zero or below turns specters off.
            if (HexcasterStaticValues.specterMax <= 0) return;
            CharacterMaster source = victim.master;
            // A victim that is already a specter never raises another one, so specters cannot
            // chain.
            if (!source || victim.HasBuff(HexcasterBuffs.specterBuff)) return;
            if (specterBlacklist.Contains(BodyCatalog.GetBodyName(victim.bodyIndex))) return;
            // Bosses are refused here even when their body name is not on the blacklist.
            if (victim.isChampion || victim.isBoss) return;

            GameObject prefab = MasterCatalog.GetMasterPrefab(source.masterIndex);
            if (!prefab) return;

            float lifetime = HexcasterStaticValues.specterDuration;
            EquipmentIndex eliteEquipment = victim.inventory ? victim.inventory.currentEquipmentIndex : EquipmentIndex.None;
            // The equipment is only copied when the victim is elite and actually has one.
            bool copyElite = victim.isElite && eliteEquipment != EquipmentIndex.None;

            CharacterMaster specter = null;
            try
            {
                specter = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = victim.footPosition,
                    rotation = victim.transform.rotation,
                    summonerBodyObject = gameObject,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true,
                    teamIndexOverride = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                    preSpawnSetupCallback = master =>
                    {
                        // The lifetime and elite flag are captured in locals so this callback, run
                        // before the spawn, still has them.
                        master.gameObject.AddComponent<MasterSuicideOnTimer>().lifeTimer = lifetime;
                        if (copyElite && master.inventory) master.inventory.SetEquipmentIndex(eliteEquipment);
                    },
                }.Perform();
            }
            catch (System.Exception exception)
            {
                Log.Warning($"Couldn't raise a specter from {victim.name}: {exception.Message}");
                return;
            }

            // Perform can return null, in which case nothing is tracked.
            if (!specter) return;
            CharacterBody specterBody = specter.GetBody();
            if (specterBody)
            {
                specterBody.AddTimedBuff(HexcasterBuffs.specterBuff, lifetime);
                Puff(specterBody.corePosition);
            }

            // New specters go to the end, so index 0 is always the oldest one still tracked.
            specters.Add(specter);
            PruneSpecters();
            // Dead entries are pruned first so only living specters count; if the maximum is 3 and
            // a fourth is raised, the oldest is killed and removed.
            while (specters.Count > HexcasterStaticValues.specterMax)
            {
                KillSpecter(specters[0]);
                specters.RemoveAt(0);
            }
        }

        private void PruneSpecters()
        {
            // Drops masters that are gone, have no body, no health component, or whose body is
            // dead.
            specters.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent || !m.GetBody().healthComponent.alive);
        }

        private void KillSpecter(CharacterMaster specter)
        {
            if (!specter) return;
            CharacterBody specterBody = specter.GetBody();
            if (specterBody) Puff(specterBody.corePosition);
            specter.TrueKill();
        }

        // Whether the candidate is one of this character's specters.
        public bool OwnsSpecter(CharacterBody candidate)
        {
            // Requires both the specter buff and a minion ownership pointing at this body's
            // master, so other players' specters do not match.
            return candidate && candidate.HasBuff(HexcasterBuffs.specterBuff)
                   && candidate.master && candidate.master.minionOwnership
                   && candidate.master.minionOwnership.ownerMaster == body.master;
        }

        private void SummonPatron()
        {
            // Pruning first means only specters still alive add damage and duration.
            PruneSpecters();
            int consumed = specters.Count;
            foreach (CharacterMaster specter in specters) KillSpecter(specter);
            specters.Clear();

            // Each consumed specter buys the sword damage and seconds of life.
            patronDamageMult = 1f + (HexcasterStaticValues.patronDamagePerSpecter) * consumed;
            // For example, if each specter added 0.1 damage and 2 seconds, consuming 3 would give
            // a 1.3 multiplier and the base duration plus 6 seconds.
            float duration = HexcasterStaticValues.patronDuration + HexcasterStaticValues.patronDurationPerSpecter * consumed;

            // Cleared before the buff is added; AddFavor then ignores gains until the patron buff
            // runs out.
            favor = 0f;
            SyncFavor();
            body.AddTimedBuff(HexcasterBuffs.patronBuff, duration);
            RoR2.Util.PlaySound("Play_loader_R_variant_slam", gameObject);
            Puff(body.corePosition + Vector3.up);
            if (consumed > 0)
                Log.Info($"Patron manifested, consuming {consumed} specter(s): x{patronDamageMult} damage, {duration}s");
        }

        // Extend the summon as far as the cap allows.
        private void ExtendPatron(float seconds)
        {
            // The timer only grows toward the cap and is never cut back: with a timer of 8, a gain
            // of 3 and a cap of 10 it becomes 10, while a timer of 12 already past the cap stays
            // at 12.
            if (seconds <= 0f || body.timedBuffs == null) return;
            foreach (CharacterBody.TimedBuff timedBuff in body.timedBuffs)
                if (timedBuff.buffIndex == HexcasterBuffs.patronBuff.buffIndex)
                    timedBuff.timer = Mathf.Min(timedBuff.timer + seconds, Mathf.Max(timedBuff.timer, HexcasterStaticValues.patronMaxDuration));
        }

        // The sweep: a crit-capable, hex-applying blast around a point near the sword,
        // with an impact effect and the mist burst.
        public void PatronStrike(Vector3 position)
        {
            if (!NetworkServer.active || !body) return;

            // Damage is the body's damage times the patron coefficient times the multiplier fixed
            // at the last summon, with no falloff across the radius and a fresh crit roll per
            // strike.
            var blast = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                position = position,
                radius = HexcasterStaticValues.patronStrikeRadius,
                baseDamage = body.damage * HexcasterStaticValues.patronDamageCoefficient * patronDamageMult,
                crit = body.RollCrit(),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                baseForce = 800f,
                damageType = DamageTypeCombo.GenericSpecial,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            };
            // The applyHex modded damage type is what makes the blade's hits spread hex.
            R2API.DamageAPI.AddModdedDamageType(blast, HexcasterDamageTypes.applyHex);
            blast.Fire();

            if (HexcasterAssets.swordHitImpactEffect)
            {
                EffectManager.SpawnEffect(
                    HexcasterAssets.swordHitImpactEffect,
                    new EffectData { origin = position, scale = 4f },
                    transmit: true);
            }

            Puff(position);
        }

        // The familiar mist burst — misty step's own effect, in a new place.
        private static void Puff(Vector3 position)
        {
            // Spawned with transmit set, so the server's call also shows the effect on clients;
            // silently skipped when the effect has not been loaded.
            if (SkillStates.MistyStep.blinkEffect)
                EffectManager.SpawnEffect(SkillStates.MistyStep.blinkEffect,
                    new EffectData { origin = position, rotation = Quaternion.identity }, transmit: true);
        }

        private void FixedUpdate()
        {
            if (!body) return;

            // Drain runs only on the server, while no patron is out, and only after
            // favorDrainDelay seconds without a gain.
            if (NetworkServer.active && !PatronActive && favor > 0f && Time.time - lastFavorGainTime > HexcasterStaticValues.favorDrainDelay)
            {
                favor = Mathf.Max(0f, favor - HexcasterStaticValues.favorDrainRate * Time.fixedDeltaTime);
                SyncFavor();
            }

            // Evaluated on every machine from the synced buff, so each client builds and removes
            // its own blade.
            bool active = PatronActive && body.healthComponent && body.healthComponent.alive;
            if (active && !blade)
            {
                // The blade lives on a new root object rather than under this body, so it is not
                // destroyed with the body on its own.
                blade = new GameObject("HexcasterPatronBlade").AddComponent<PatronBlade>();
                blade.Init(this, body);
            }
            else if (!active && blade)
            {
                blade.Dismiss();
                blade = null;
            }
        }

        private void OnDestroy()
        {
            // Without this, a blade outlives its owner because it is not parented to it.
            if (blade) blade.Dismiss();
        }

        // Specters' health and damage scale by the specter stat fraction.
        internal static void ApplySpecterStats(CharacterBody sender, R2API.RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!sender.HasBuff(HexcasterBuffs.specterBuff)) return;
            float f = HexcasterStaticValues.specterStatFraction;
            // The multipliers are added to, so with a fraction of 0.5 each gets -0.5, halving
            // health and damage when nothing else changes them.
            args.healthMultAdd += f - 1f;
            args.damageMultAdd += f - 1f;
        }

        // ---- the look: ghost material ---------------

        private static Material specterMaterial;

        private static Material GetSpecterMaterial()
        {
            // Built once and shared by every specter; SpecterLook reads this same static field.
            if (specterMaterial) return specterMaterial;
            // Falls back to loading the ghost effect material by path when the model's static one
            // is not set; with neither, null is returned and no look is applied.
            Material source = CharacterModel.ghostMaterial ? CharacterModel.ghostMaterial : LegacyResourcesAPI.Load<Material>("Materials/matGhostEffect");
            if (!source) return null;
            specterMaterial = EffectRecolor.RecolorMaterial(source, EffectRecolor.green);
            specterMaterial.name = "matHexcasterSpecter";
            // Opacity scales the alpha of whichever tint properties the shader has, and the alpha
            // boost below, by the same clamped factor.
            float opacity = Mathf.Clamp01(HexcasterStaticValues.specterOpacity);
            foreach (string property in new[] { "_TintColor", "_Color" })
            {
                if (specterMaterial.HasProperty(property))
                {
                    Color color = specterMaterial.GetColor(property);
                    color.a *= opacity;
                    specterMaterial.SetColor(property, color);
                }
            }

            if (specterMaterial.HasProperty("_AlphaBoost"))
                specterMaterial.SetFloat("_AlphaBoost", specterMaterial.GetFloat("_AlphaBoost") * opacity);
            return specterMaterial;
        }

        // Puts the specter look on a specter body's model, once.
        internal static void ApplySpecterLook(CharacterBody specterBody)
        {
            try
            {
                CharacterModel model = specterBody.modelLocator && specterBody.modelLocator.modelTransform
                    ? specterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                if (!model || !GetSpecterMaterial()) return;
                // The material is checked first because SpecterLook does nothing without it, and
                // the component check keeps one per model.
                if (!model.GetComponent<SpecterLook>()) model.gameObject.AddComponent<SpecterLook>();
            }
            catch (System.Exception exception)
            {
                Log.Warning($"Specter look failed: {exception.Message}");
            }
        }

        // ---- the look, part two: keeping the material applied ---------------------

        private class SpecterLook : MonoBehaviour
        {
            private CharacterModel model;
            private Renderer[] meshes;
            private float age;
            private float nextCheck;

            private void Awake()
            {
                model = GetComponent<CharacterModel>();
                // Recolor the model's effects first; the material itself is re-applied
                // in LateUpdate, every frame at first and then every half second.
                try { EffectRecolor.Recolor(gameObject); } catch (System.Exception e) { Log.Warning($"Specter tint failed: {e.Message}"); }
                var list = new System.Collections.Generic.List<Renderer>();
                // Collected once at Awake, keeping only mesh and skinned mesh renderers so
                // particle and line renderers keep their own materials.
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                    if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) list.Add(renderer);
                meshes = list.ToArray();
            }

            private void LateUpdate()
            {
                Material desired = specterMaterial;
                if (!model || !desired) return;
                // For the first 2 seconds the material is enforced every frame, afterwards at most
                // every half second.
                age += Time.deltaTime;
                if (age > 2f)
                {
                    if (Time.time < nextCheck) return;
                    nextCheck = Time.time + 0.5f;
                }

                // The model's default materials, re-applied when the overlays are cleared.
                if (model.baseRendererInfos != null)
                {
                    // Overwriting the default materials in baseRendererInfos makes the model's own
                    // material refresh put the ghost material back instead of the original.
                    CharacterModel.RendererInfo[] infos = model.baseRendererInfos;
                    bool changed = false;
                    for (int i = 0; i < infos.Length; i++)
                    {
                        Renderer renderer = infos[i].renderer;
                        if (!renderer || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                        if (infos[i].defaultMaterial != desired)
                        {
                            // Shadows are turned off along with the material change.
                            infos[i].defaultMaterial = desired;
                            infos[i].defaultShadowCastingMode = ShadowCastingMode.Off;
                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        model.baseRendererInfos = infos;
                        // Marks the model so it reapplies its renderer materials.
                        model.materialsDirty = true;
                    }
                }

                // And any renderer still carrying the wrong material directly.
                foreach (Renderer renderer in meshes)
                {
                    // Every material slot is replaced, so multi-material meshes end up entirely
                    // ghosted.
                    if (!renderer || renderer.sharedMaterial == desired) continue;
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++) materials[i] = desired;
                    renderer.sharedMaterials = materials;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
        }
    }
}
