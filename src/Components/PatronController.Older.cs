using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.Content;
using HexcasterMod.Survivors.Hexcaster.SkillStates;
using RoR2;
using RoR2.UI;
using R2API;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // The Patron. Hexing things feeds your Favor; when it fills, the Patron is summoned and its
    // blade (PatronBlade) flies and strikes on its own. Favor drains when you stop earning it.
    //
    // Killing a hexed monster raises it as a temporary specter. Only the newest few are kept, and
    // summoning the Patron spends them all to make it stronger.
    public class PatronController : MonoBehaviour
    {
        // Monsters that are never raised as specters.
        public static readonly HashSet<string> specterBlacklist = new HashSet<string>
        {
            "BrotherBody", "BrotherHurtBody", "BrotherGlassBody", // Mithrix
            "MiniVoidRaidCrabBodyBase", "MiniVoidRaidCrabBodyPhase1", "MiniVoidRaidCrabBodyPhase2",
            "MiniVoidRaidCrabBodyPhase3", "VoidRaidCrabBody", "VoidRaidCrabJointBody", // Voidling
            "ScavLunar1Body", "ScavLunar2Body", "ScavLunar3Body", "ScavLunar4Body", // Twisted Scavengers
            "FalseSonBossBody", "FalseSonBossBodyLunarShard", "FalseSonBossBodyBrokenLunarShard", // False Son
            "ArtifactShellBody", "TitanGoldBody", "SuperRoboBallBossBody", // scripted bosses
            "ShopkeeperBody", "VoidInfestorBody", // not hostile monsters
            "AffixEarthHealerBody", "UrchinTurretBody" // stationary or tethered
        };

        CharacterBody body;
        float favor;
        float lastFavorGainTime = -999f;
        readonly List<CharacterMaster> specters = new List<CharacterMaster>();
        float patronDamageMult = 1f;
        PatronBlade blade;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public bool PatronActive => body && body.HasBuff(HexcasterBuffs.patronBuff);

        /// <summary>
        /// Reads the synced buff stack count rather than the favor field, which only the server
        /// updates. Clients and the HUD therefore see the same value: 0 to 100 stacks maps to 0 to
        /// 1.
        /// </summary>
        public float FavorFraction => body ? body.GetBuffCount(HexcasterBuffs.favorBuff) / 100f : 0f;

        public void AddFavor(float amount)
        {
            // Favor is server-only state. Zero or negative amounts are ignored, and so is anything
            // earned while the Patron is out.
            if (!NetworkServer.active || amount <= 0f || PatronActive) return;
            // While the Patron is out, nothing refills Favor.
            favor = Mathf.Min(100f, favor + amount);
            lastFavorGainTime = Time.time;
            // Sync before summoning so the stack count reaches 100 even if only for a moment.
            // SummonPatron then resets it to 0.
            SyncFavor();
            if (favor >= 100f) SummonPatron();
        }

        // Hits on hexed enemies earn Favor by the skill slot that landed them.
        public void OnHitHexedEnemy(DamageInfo damageInfo)
        {
            if (((ulong)damageInfo.damageType.damageType & (1UL << 26)) != 0) return; // this damage flag earns no Favor
            var source = damageInfo.damageType.damageSource;
            if ((source & DamageSource.Primary) != 0)
                AddFavor(HexcasterStaticValues.favorPerPrimaryHit);
            else if ((source & DamageSource.Secondary) != 0)
                AddFavor(HexcasterStaticValues.favorPerSecondaryHit);
            else if ((source & DamageSource.Special) != 0)
                AddFavor(HexcasterStaticValues.favorPerSpecialHit);
        }

        void SyncFavor()
        {
            // Floors, so 99.7 favor shows as 99 stacks. The bar only reads full at exactly 100,
            // the same point that triggers the summon.
            int rounded = Mathf.FloorToInt(favor);
            if (body.GetBuffCount(HexcasterBuffs.favorBuff) != rounded)
                body.SetBuffCount(HexcasterBuffs.favorBuff.buffIndex, rounded);
        }

        // Banks a hexed kill: extends your Patron if one's on the field, and builds your Favor.
        public void OnHexedEnemyDied(CharacterBody victim)
        {
            if (!NetworkServer.active || !victim) return;
            // PatronActive is checked before AddFavor. A kill during the Patron only extends it,
            // because AddFavor does nothing then. A kill that fills Favor summons but does not
            // also extend.
            if (PatronActive)
            {
                float grant = victim.isChampion ? HexcasterStaticValues.patronTimePerBossKill
                            : victim.isElite    ? HexcasterStaticValues.patronTimePerEliteKill
                            : HexcasterStaticValues.patronTimePerKill;
                ExtendPatron(grant);
            }
            if (victim.isChampion)      AddFavor(HexcasterStaticValues.favorPerBossKill);
            else if (victim.isElite)    AddFavor(HexcasterStaticValues.favorPerEliteKill);
            else                        AddFavor(HexcasterStaticValues.favorPerKill);

            // Raising a specter doesn't depend on the Patron: every kill remembers someone.
            RaiseSpecter(victim);
        }

        void RaiseSpecter(CharacterBody victim)
        {
            if (HexcasterStaticValues.specterMax <= 0) return;

            var victimMaster = victim.master;
            // Specters are skipped, so a specter's kill can never raise another specter.
            if (!victimMaster || victim.HasBuff(HexcasterBuffs.specterBuff)) return; // no summons chaining kills into summons
            if (specterBlacklist.Contains(BodyCatalog.GetBodyName(victim.bodyIndex))) return;

            bool isBoss = victim.isChampion;
            if (isBoss && !HexcasterStaticValues.specterAllowBosses) return;

            var masterPrefab = MasterCatalog.GetMasterPrefab(victimMaster.masterIndex);
            if (!masterPrefab) return;

            float lifetime = isBoss ? HexcasterStaticValues.specterBossDuration : HexcasterStaticValues.specterDuration;
            var eliteEquipment = victim.inventory ? victim.inventory.currentEquipmentIndex : EquipmentIndex.None;
            // Elite status is copied only when the victim has an equipment to give. Otherwise the
            // specter spawns as a plain monster.
            bool copyElite = victim.isElite && eliteEquipment != EquipmentIndex.None;

            CharacterMaster specter = null;
            // If Perform throws, specter stays null and the early return below ends the raise.
            try
            {
                specter = new MasterSummon
                {
                    masterPrefab = masterPrefab,
                    position = victim.footPosition,
                    rotation = victim.transform.rotation,
                    summonerBodyObject = gameObject,
                    ignoreTeamMemberLimit = true, // specters don't count against the team limit
                    useAmbientLevel = true,
                    teamIndexOverride = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                    preSpawnSetupCallback = m =>
                    {
                        // A memory, not a permanent resident.
                        m.gameObject.AddComponent<MasterSuicideOnTimer>().lifeTimer = lifetime;
                        // Runs before the spawn finishes, so the timer and equipment are in place
                        // from the specter's first frame.
                        if (copyElite && m.inventory) m.inventory.SetEquipmentIndex(eliteEquipment);
                    }
                }.Perform();
            }
            catch (Exception e)
            {
                Log.Warning("Couldn't raise a specter from " + victim.name + ": " + e.Message);
            }
            if (!specter) return;

            var specterBody = specter.GetBody();
            if (specterBody)
            {
                // The buff uses the same lifetime as the suicide timer, so the stat and look
                // changes last as long as the specter does.
                specterBody.AddTimedBuff(HexcasterBuffs.specterBuff, lifetime);
                if (isBoss) specterBody.AddTimedBuff(HexcasterBuffs.specterBossBuff, lifetime);
                Puff(specterBody.corePosition);
            }

            specters.Add(specter);
            // Prune first so dead specters don't count against specterMax. Otherwise a living
            // specter could be killed to make room for a dead one.
            PruneSpecters();
            // FIFO: only the most recent few are kept. The others go back to the dead.
            while (specters.Count > HexcasterStaticValues.specterMax)
            {
                // Index 0 is the oldest. With a max of 3 and a fourth raised, the first one raised
                // is killed.
                KillSpecter(specters[0]);
                specters.RemoveAt(0);
            }
        }

        void PruneSpecters()
        {
            specters.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent || !m.GetBody().healthComponent.alive);
        }

        void KillSpecter(CharacterMaster specter)
        {
            if (!specter) return;
            var specterBody = specter.GetBody();
            if (specterBody) Puff(specterBody.corePosition);
            specter.TrueKill();
        }

        // Ownership is recorded by the master, not the prefab, so any monster can be yours.
        public bool OwnsSpecter(CharacterBody candidate)
        {
            // Compares against the owner's master, so ownership holds whatever monster the specter
            // copies.
            return candidate
                && candidate.HasBuff(HexcasterBuffs.specterBuff)
                && candidate.master
                && candidate.master.minionOwnership
                && candidate.master.minionOwnership.ownerMaster == body.master;
        }

        void SummonPatron()
        {
            // Only living specters are spent and counted.
            PruneSpecters();
            int count = specters.Count;
            foreach (var specter in specters) KillSpecter(specter);
            specters.Clear();

            // Each specter spent makes the Patron hit harder and last longer.
            patronDamageMult = 1f + HexcasterStaticValues.patronDamagePerSpecter * count;
            float duration = HexcasterStaticValues.patronDuration + HexcasterStaticValues.patronDurationPerSpecter * count;

            // Favor is cleared when the Patron arrives. AddFavor refuses to refill it until the
            // buff ends.
            favor = 0f;
            SyncFavor();

            body.AddTimedBuff(HexcasterBuffs.patronBuff, duration);
            Util.PlaySound("HenryBombExplosion", gameObject);
            Puff(body.corePosition + Vector3.up);
            if (count > 0) Log.Info($"Patron manifested, consuming {count} specter(s): x{patronDamageMult} damage, {duration}s");
        }

        // Kills while the Patron is out lengthen it, up to its cap. It never shortens it.
        void ExtendPatron(float seconds)
        {
            // Zero or negative seconds are ignored, so an extension never shortens the Patron.
            if (seconds <= 0f || body.timedBuffs == null) return;
            foreach (var buff in body.timedBuffs)
            {
                if (buff.buffIndex == HexcasterBuffs.patronBuff.buffIndex)
                    buff.timer = Mathf.Min(buff.timer + seconds, Mathf.Max(buff.timer, HexcasterStaticValues.patronMaxDuration));
            }
        }

        // Called by the blade at the bottom of its dive, on the server (the blade moves itself,
        // but damage belongs to the body that earned it). The hex rides in the damage type, so
        // procs and hex reactions all resolve server-side.
        public void PatronStrike(Vector3 position)
        {
            if (!NetworkServer.active || !body) return;

            var attack = new BlastAttack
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
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            // The hex travels as a modded damage type on the blast, so hits resolve through the
            // normal server damage path.
            DamageAPI.AddModdedDamageType(attack, HexcasterDamageTypes.applyHex);
            attack.Fire();

            if (HexcasterAssets.swordHitImpactEffect)
                EffectManager.SpawnEffect(HexcasterAssets.swordHitImpactEffect, new EffectData
                {
                    origin = position,
                    scale = 4f
                }, true);
            Puff(position);
        }

        static void Puff(Vector3 position)
        {
            if (MistyStep.blinkEffect)
                EffectManager.SpawnEffect(MistyStep.blinkEffect, new EffectData { origin = position, rotation = Quaternion.identity }, true);
        }

        void FixedUpdate()
        {
            if (!body) return;

            // Favor drains whenever you are not the Patron: spend it promptly or lose it.
            if (NetworkServer.active && !PatronActive && favor > 0f && Time.time - lastFavorGainTime > HexcasterStaticValues.favorDrainDelay)
            {
                favor = Mathf.Max(0f, favor - HexcasterStaticValues.favorDrainRate * Time.fixedDeltaTime);
                SyncFavor();
            }

            // This runs on every peer, so each one builds its own blade from the synced buff. Only
            // the server's blade deals damage.
            bool patron = PatronActive && body.healthComponent && body.healthComponent.alive;
            if (patron && !blade)
            {
                blade = new GameObject("HexcasterPatronBlade").AddComponent<PatronBlade>();
                blade.Init(this, body);
            }
            else if (!patron && blade)
            {
                blade.Dismiss();
                blade = null;
            }
        }

        void OnDestroy()
        {
            // Removes the blade even if the body is destroyed mid-Patron, because the blade is not
            // parented to it.
            if (blade) blade.Dismiss();
        }

        // Specters keep only a fraction of the original's health and damage; boss specters use
        // their own fraction.
        internal static void ApplySpecterStats(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!sender.HasBuff(HexcasterBuffs.specterBuff)) return;
            float fraction = sender.HasBuff(HexcasterBuffs.specterBossBuff)
                ? HexcasterStaticValues.specterBossStatFraction
                : HexcasterStaticValues.specterStatFraction;
            // Stat changes are additive multipliers. A fraction of 0.5 adds −0.5, which halves
            // health and damage.
            args.healthMultAdd += fraction - 1f;
            args.damageMultAdd += fraction - 1f;
        }

        static Material ghostMaterial;

        // Lays the game's ghost overlay over a specter's model; its own materials stay untouched.
        internal static void ApplySpecterLook(CharacterBody specterBody)
        {
            try
            {
                var model = specterBody.modelLocator && specterBody.modelLocator.modelTransform
                    ? specterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                // Looked up once and cached. It falls back to loading the legacy resource if
                // CharacterModel has none.
                if (!ghostMaterial)
                    ghostMaterial = CharacterModel.ghostMaterial ? CharacterModel.ghostMaterial : LegacyResourcesAPI.Load<Material>("Materials/matGhostEffect");
                if (!model || !ghostMaterial) return;

                var overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
                overlay.duration = 600f;
                overlay.animateShaderAlpha = false;
                // Holds the overlay alpha at 1 for its whole duration instead of fading it.
                overlay.alphaCurve = AnimationCurve.Constant(0f, 1f, 1f);
                overlay.destroyComponentOnEnd = true;
                overlay.originalMaterial = ghostMaterial;
                overlay.inspectorCharacterModel = model;
            }
            catch (Exception e)
            {
                Log.Warning("Specter overlay failed: " + e.Message);
            }
        }
    }
}
