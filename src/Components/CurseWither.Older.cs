/*
 * Runs a damage aura on the server. Activate starts a fixed duration and schedules the first tick
 * half a second later. Every 0.5 s of fixed time, FixedUpdate calls Tick, which searches around
 * the owner and damages each hexed enemy once. The aura stops when the duration runs out or the
 * owner is dead.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    /// <summary>
    /// While active, periodically damages enemies within range that carry the hex debuff.
    /// Runs on the server only; the damage has no proc coefficient. Starts its own duration
    /// on activation.
    /// </summary>
    public class CurseWither : MonoBehaviour
    {
        private CharacterBody body;
        /// <summary>
        /// Starts at zero, so FixedUpdate does nothing until Activate is called.
        /// </summary>
        private float timeLeft;
        private float tickTimer;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void Activate()
        {
            timeLeft = HexcasterStaticValues.curseWitherDuration;
            tickTimer = 0.5f;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || timeLeft <= 0f)
                return;

            timeLeft -= Time.fixedDeltaTime;
            tickTimer -= Time.fixedDeltaTime;

            if (tickTimer > 0f)
                return;

            // Adding the interval instead of resetting it keeps the cadence: a timer at -0.01
            // becomes 0.49.
            tickTimer += 0.5f;

            Tick();
        }

        private void Tick()
        {
            if (!body.healthComponent || !body.healthComponent.alive)
            {
                // Zeroing the duration ends the aura once its owner is dead.
                timeLeft = 0f;
                return;
            }

            // An angle filter of 180° around any direction covers a full sphere, and line of sight
            // is not checked, so walls don't block it.
            var search = new BullseyeSearch
            {
                searchOrigin = body.corePosition,
                searchDirection = Vector3.up,
                maxDistanceFilter = HexcasterStaticValues.curseWitherRange,
                maxAngleFilter = 180f,
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player),
                sortMode = BullseyeSearch.SortMode.None,
                filterByLoS = false
            };
            search.RefreshCandidates();

            // Halved because ticks come twice per second; body damage 12 with a coefficient of 2
            // gives 12 per tick.
            float tickDamage = body.damage * HexcasterStaticValues.curseWitherDamagePerSecond * 0.5f;

            // One body can yield several hurt boxes; this set limits each health component to one
            // hit per tick.
            var hit = new HashSet<HealthComponent>();

            foreach (var hurtBox in search.GetResults())
            {
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive)
                    continue;

                CharacterBody victim = hurtBox.healthComponent.body;

                // Add runs only for hexed victims, so an unhexed body never takes a slot in the
                // set.
                if (!victim || !victim.HasBuff(HexcasterBuffs.hexDebuff) || !hit.Add(hurtBox.healthComponent))
                    continue;

                DamageTypeCombo damageTypes = DamageTypeCombo.GenericSpecial;
                damageTypes.damageType |= DamageType.DoT;

                hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = tickDamage,
                    crit = false,
                    procCoefficient = 0f, // never proc-chain: this is a direct aura, not a skill hit
                    position = victim.corePosition,
                    damageType = damageTypes,
                    damageColorIndex = DamageColorIndex.Fragile,
                    procChainMask = default(ProcChainMask)
                });
            }
        }
    }
}
