/*
 * Runs a damage zone at a fixed point for a set time once Init has given it an owner. FixedUpdate
 * counts down three timers: the zone's lifetime, a one-second visual pulse and a half-second
 * damage tick. Each tick searches for hurt boxes of enemy teams within the radius. It then hexes,
 * slows and damages each target, once per health component. The object destroys itself when its
 * time runs out, when the owner is gone, or wherever NetworkServer is not active.
 */
using HexcasterMod.Survivors.Hexcaster;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components {
    // A static hungry circle that keeps eating what walks into it.
    public class HungerOfHadarZone : MonoBehaviour {
        public static GameObject pulseEffect;

        private CharacterBody owner;
        private float timeLeft;
        private float tickTimer;
        private float effectTimer;

        public void Init(CharacterBody ownerBody)
        {
            owner = ownerBody;
            timeLeft = HexcasterStaticValues.hungerDuration;
            tickTimer = 0f;
            effectTimer = 0f;
        }

        private void FixedUpdate()
        {
            // Init must run before the first FixedUpdate; without it owner is null and timeLeft is
            // zero, so the zone deletes itself at once.
            if (!NetworkServer.active || !owner || timeLeft <= 0f) {
                Destroy(gameObject);
                return;
            }

            float dt = Time.fixedDeltaTime;
            timeLeft -= dt;
            tickTimer -= dt;
            effectTimer -= dt;

            if (effectTimer <= 0f) {
                // Adding to the timer instead of resetting it keeps the cadence steady when a
                // frame overshoots; both timers start at zero, so the first pulse and tick come on
                // the first frame.
                effectTimer += 1f;
                if (pulseEffect) EffectManager.SpawnEffect(pulseEffect, new EffectData { origin = transform.position, scale = HexcasterStaticValues.hungerRadius }, true);
            }

            if (tickTimer <= 0f) {
                tickTimer += 0.5f;
                Tick();
            }
        }

        private void Tick()
        {
            BullseyeSearch search = new BullseyeSearch {
                searchOrigin = transform.position,
                searchDirection = Vector3.up,
                maxDistanceFilter = HexcasterStaticValues.hungerRadius,
                maxAngleFilter = 180f,
            };
            // An owner without a team component is treated as the player team when picking
            // enemies.
            search.teamMaskFilter = TeamMask.GetEnemyTeams(owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player);
            search.sortMode = BullseyeSearch.SortMode.None;
            search.filterByLoS = false;
            search.RefreshCandidates();

            // Per-second damage, ticked twice a second.
            float tickDamage = owner.damage * HexcasterStaticValues.hungerDamagePerSecond * 0.5f;
            // One body can have several hurt boxes; this reused set makes each health component
            // take one hit per tick, e.g. 12 owner damage and a coefficient of 2 gives 12 per tick
            // and 24 per second.
            done.Clear();
            foreach (HurtBox hurtBox in search.GetResults()) {
                HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                if (!health || !health.alive || !done.Add(health)) continue;
                CharacterBody body = health.body;
                if (!body) continue;

                HexcasterSurvivor.ApplyHex(body);
                body.AddTimedBuff(RoR2Content.Buffs.Slow50, 0.75f);
                DamageTypeCombo type = DamageTypeCombo.GenericSpecial;
                type.damageType |= DamageType.BypassBlock;
                health.TakeDamage(new DamageInfo {
                    attacker = owner.gameObject,
                    inflictor = gameObject,
                    damage = tickDamage,
                    crit = owner.RollCrit(),
                    procCoefficient = 0.25f,
                    position = body.corePosition,
                    damageType = type,
                    procChainMask = new ProcChainMask(),
                    damageColorIndex = DamageColorIndex.Void,
                });
            }
        }

        private readonly HashSet<HealthComponent> done = new HashSet<HealthComponent>();
    }
}
