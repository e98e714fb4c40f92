/*
 * Deals the Hexcaster's lingering area damage on the server. Init records the owner and starts the
 * duration, then each FixedUpdate counts down three timers. A one-second timer spawns a visual
 * pulse scaled to the zone's radius. A half-second timer runs Tick, which finds every living enemy
 * inside the radius and hexes, slows and damages each one once. The component destroys its own
 * object as soon as it is not on the server, the owner is gone or the duration runs out.
 */
using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.Components;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components {
    /// <summary>A damaging zone under the Hexcaster. Runs on the server only.</summary>
    public class HungerOfHadarZone : MonoBehaviour {
        public static GameObject pulseEffect;
        /// <summary>
        /// Bodies already hit in the current tick, so a body with several hurt boxes in range takes
        /// only one hit per tick.
        /// </summary>
        private readonly HashSet<HealthComponent> done = new HashSet<HealthComponent>();
        private CharacterBody owner;
        private float timeLeft, tickTimer, effectTimer;

        public void Init(CharacterBody ownerBody) {
            owner = ownerBody;
            timeLeft = HexcasterStaticValues.hungerDuration;
            tickTimer = 0f;
            effectTimer = 0f;
        }

        void FixedUpdate() {
            if (!NetworkServer.active || !owner || timeLeft <= 0f) {
                Destroy(gameObject);
                return;
            }
            float dt = Time.fixedDeltaTime;
            timeLeft -= dt;
            tickTimer -= dt;
            effectTimer -= dt;
            // A soft pulse once a second, so the area reads as alive.
            if (effectTimer <= 0f) {
                effectTimer += 1f;
                if (pulseEffect) {
                    EffectManager.SpawnEffect(pulseEffect, new EffectData {
                        origin = transform.position,
                        scale = HexcasterStaticValues.hungerRadius
                    }, true);
                }
            }
            // The tick timer starts at zero after Init, so the first tick lands on the first
            // FixedUpdate. Adding 0.5 instead of resetting keeps any overshoot, so ticks stay at
            // two a second.
            if (tickTimer <= 0f) {
                tickTimer += HexcasterStaticValues.hungerInterval;
                Tick();
            }
        }

        void Tick() {
            var search = new BullseyeSearch {
                searchOrigin = transform.position,
                searchDirection = Vector3.up,
                maxDistanceFilter = HexcasterStaticValues.hungerRadius,
                maxAngleFilter = 180f,
                teamMaskFilter = TeamMask.GetEnemyTeams(owner.teamComponent
                    ? owner.teamComponent.teamIndex : TeamIndex.Player),
                sortMode = BullseyeSearch.SortMode.None,
                filterByLoS = false
            };
            // The search is unsorted and skips line of sight, so walls do not shield enemies
            // inside the radius.
            search.RefreshCandidates();
            // The per-second damage is halved because there are two ticks a second. With owner
            // damage 12 and a factor of 2, each tick deals 12.
            float tickDamage = owner.damage * HexcasterStaticValues.hungerDamagePerSecond
                * HexcasterStaticValues.hungerInterval;
            done.Clear();
            foreach (HurtBox hb in search.GetResults()) {
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive
                    || !done.Add(hb.healthComponent)) continue;
                CharacterBody victim = hb.healthComponent.body;
                if (!victim) continue;
                HexcasterSurvivor.ApplyHex(victim);
                // 0.75 seconds outlasts the half-second tick interval, so an enemy that stays
                // inside is slowed without gaps.
                victim.AddTimedBuff(RoR2Content.Buffs.Slow50, 0.75f);
                DamageTypeCombo damageType = DamageTypeCombo.GenericSpecial;
                damageType.damageType |= DamageType.DoT;
                hb.healthComponent.TakeDamage(new DamageInfo {
                    attacker = owner.gameObject,
                    inflictor = gameObject,
                    damage = tickDamage,
                    crit = owner.RollCrit(),
                    procCoefficient = 0.25f,
                    position = victim.corePosition,
                    damageType = damageType,
                    damageColorIndex = DamageColorIndex.Void
                });
            }
        }
    }
}
