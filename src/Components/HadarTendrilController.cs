using System.Collections.Generic;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    /// <summary>
    /// Drives a Hadar activation's tendril lashes: one immediate burst of up to
    /// <see cref="HexcasterStaticValues.hadarInitialTargets"/> targets that also stuns, then repeating
    /// lashes of up to <see cref="HexcasterStaticValues.hadarTargetsPerLash"/> targets, paced by attack speed.
    /// Each lash picks the nearest distinct enemies in range and line of sight, sends each a
    /// <see cref="HadarTendrilOrb"/> and hexes it. Ends after <see cref="HexcasterStaticValues.hadarDuration"/>.
    /// Server-only.
    /// </summary>
    public class HadarTendrilController : MonoBehaviour
    {
        private CharacterBody body;
        private float timeLeft;
        private float lashTimer;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>Restarts the duration and fires the opening burst; runs on the server.</summary>
        public void Activate()
        {
            timeLeft = HexcasterStaticValues.hadarDuration;
            // The first repeating lash comes one base interval after the burst, with no
            // attack-speed scaling; later intervals are scaled.
            lashTimer = HexcasterStaticValues.hadarLashInterval;

            // the activation burst stuns its targets
            Lash(HexcasterStaticValues.hadarInitialTargets, HexcasterStaticValues.hadarInitialDamageCoefficient, stun: true);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || timeLeft <= 0f)
                return;

            timeLeft -= Time.fixedDeltaTime;
            lashTimer -= Time.fixedDeltaTime;

            if (lashTimer <= 0f)
            {
                // For example, with an interval of 1 and attack speed 2, lashes fire every 0.5s;
                // the 0.1 floor caps the interval at ten times its base value.
                lashTimer = HexcasterStaticValues.hadarLashInterval / Mathf.Max(0.1f, body.attackSpeed);
                Lash(HexcasterStaticValues.hadarTargetsPerLash, HexcasterStaticValues.hadarLashDamageCoefficient, stun: false);
            }
        }

        /// <summary>Orbs the nearest <paramref name="maxTargets"/> distinct enemies in range with lightning tendrils.</summary>
        private void Lash(int maxTargets, float damageCoefficient, bool stun)
        {
            if (!body.healthComponent || !body.healthComponent.alive)
                return;

            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;

            var search = new BullseyeSearch
            {
                searchOrigin = body.corePosition,
                searchDirection = Vector3.up,
                maxDistanceFilter = HexcasterStaticValues.hadarRadius,
                maxAngleFilter = 180f,
                teamMaskFilter = TeamMask.GetEnemyTeams(team),
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = true // don't zap through walls
            };
            search.RefreshCandidates();
            // Keeps the caster's own hurtboxes out of the results.
            search.FilterOutGameObject(gameObject);

            DamageTypeCombo damageType = DamageTypeCombo.GenericSpecial;

            if (stun)
                damageType.damageType |= DamageType.Stun1s;

            // Counts health components rather than hurtboxes, so a multi-hurtbox enemy uses up
            // only one target slot.
            var chosen = new HashSet<HealthComponent>();

            foreach (var result in search.GetResults())
            {
                // Results are sorted by distance, so stopping here keeps the nearest targets.
                if (chosen.Count >= maxTargets)
                    break;

                if (!result || !result.healthComponent || !result.healthComponent.alive || !chosen.Add(result.healthComponent))
                    continue;

                OrbManager.instance.AddOrb(new HadarTendrilOrb
                {
                    origin = body.corePosition,
                    target = result,
                    damageValue = body.damage * damageCoefficient,
                    isCrit = body.RollCrit(),
                    teamIndex = team,
                    attacker = gameObject,
                    procCoefficient = HexcasterStaticValues.hadarProcCoefficient, // Items proc partially
                    damageType = damageType,
                    damageColorIndex = DamageColorIndex.Default
                });

                CharacterBody target = result.healthComponent.body;
                if (target)
                    HexcasterSurvivor.ApplyHex(target);
            }
        }
    }
}
