/*
 * Deals periodic damage around its body on the server: Activate opens a window of
 * curseWitherDuration, and FixedUpdate runs Tick every 0.5 s until the window closes or the owner
 * dies. Each Tick finds enemies within curseWitherRange, skips any without the hex debuff, and
 * damages each remaining health component once.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // Server-side wither: for a while after activation, hexed enemies in range take damage
    // every half second.
    public class CurseWither : MonoBehaviour
    {
        private CharacterBody body;
        private float damageMultiplier = 1f;
        private float timeLeft;
        private float tickTimer;
        /// <summary>
        /// Health components already hit this tick, so a target with several hurtboxes is damaged
        /// once per tick.
        /// </summary>
        private readonly HashSet<HealthComponent> done = new HashSet<HealthComponent>();

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// A new call restarts the window and replaces the multiplier rather than adding to it; the
        /// first tick comes 0.5 s later.
        /// </summary>
        public void Activate(float multiplier = 1f)
        {
            damageMultiplier = multiplier;
            timeLeft = HexcasterStaticValues.curseWitherDuration;
            tickTimer = HexcasterStaticValues.curseWitherInterval;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || timeLeft <= 0f)
                return;

            timeLeft -= Time.fixedDeltaTime;
            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0f)
                return;

            // Adding the interval instead of resetting it carries any overshoot into the next
            // wait, keeping ticks on a 0.5 s grid.
            tickTimer += HexcasterStaticValues.curseWitherInterval;
            Tick();
        }

        private void Tick()
        {
            if (!body.healthComponent || !body.healthComponent.alive)
            {
                // A dead owner closes the window at once.
                timeLeft = 0f;
                return;
            }

            // A 180-degree cone covers the whole sphere and line of sight is off, so walls do not
            // block the wither.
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

            // One tick's damage: body damage 12, coefficient 1 and multiplier 1 give 6 per tick,
            // or 12 per second.
            float tickDamage = body.damage * HexcasterStaticValues.curseWitherDamagePerSecond * HexcasterStaticValues.curseWitherInterval * damageMultiplier;
            done.Clear();
            foreach (HurtBox hurtBox in search.GetResults())
            {
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive)
                    continue;
                CharacterBody target = hurtBox.healthComponent.body;
                if (!target || !target.HasBuff(HexcasterBuffs.hexDebuff) || !done.Add(hurtBox.healthComponent))
                    continue; // only hexed targets, once each

                var damageType = DamageTypeCombo.GenericSpecial; // flagged as damage over time
                damageType.damageType |= DamageType.DoT;
                // The DoT flag marks the hit as damage over time, and proc coefficient 0 gives it
                // no proc chance.
                hurtBox.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    damage = tickDamage,
                    crit = false,
                    procCoefficient = 0f,
                    position = target.corePosition,
                    damageType = damageType,
                    damageColorIndex = DamageColorIndex.Fragile
                });
            }
        }
    }
}
