/*
 * Runs only on the server, once per physics step, and keeps the ProjectileTargetComponent's target
 * valid. It first checks the target it already holds and clears it if that target no longer
 * qualifies. When no target is held and the timer has run out, it searches a cone ahead of the
 * projectile. A hexed enemy from that search is taken first. A living enemy is taken only as a
 * fallback in anyEnemy mode. Awake must cache the components before FixedUpdate reads them.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // Points a projectile's target at a hexed enemy found ahead of it,
    // preferring the enemy closest to its forward direction.
    [RequireComponent(typeof(ProjectileTargetComponent))]
    public class HexHomingTargetFinder : MonoBehaviour
    {
        // If set, any living enemy is used as a fallback when no hexed enemy is found,
        // and the current target is kept while it lives. Otherwise only hexed enemies
        // are targeted, and the target is dropped once it is no longer hexed.
        public bool anyEnemy;

        public float range = HexcasterStaticValues.eldritchHomingRange;
        public float maxAngle = HexcasterStaticValues.eldritchHomingAngle;
        public float searchInterval = 0.1f;

        private ProjectileTargetComponent targetComponent;
        private TeamFilter teamFilter;

        /// <summary>
        /// Counts down every step, even while a target is held. Once a target is dropped, a search
        /// can run at once if the interval has already passed. With searchInterval 0.1 and
        /// fixedDeltaTime 0.02, searches run at most every fifth step.
        /// </summary>
        private float searchTimer;

        private Transform cachedTarget;
        private HurtBox cachedHurtBox;

        private void Awake()
        {
            targetComponent = GetComponent<ProjectileTargetComponent>();
            teamFilter = GetComponent<TeamFilter>();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;

            if (targetComponent.target)
            {
                // GetComponent is called only when the target transform changes, not on every
                // step.
                if (targetComponent.target != cachedTarget)
                {
                    cachedTarget = targetComponent.target;
                    cachedHurtBox = cachedTarget.GetComponent<HurtBox>();
                }

                bool valid = anyEnemy ? IsAlive(cachedHurtBox) : IsHexed(cachedHurtBox);
                if (!valid)
                    targetComponent.target = null;
            }

            searchTimer -= Time.fixedDeltaTime;
            if (targetComponent.target || searchTimer > 0f)
                return;

            searchTimer = searchInterval;

            // Without a TeamFilter, every team except neutral counts as an enemy.
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = transform.position,
                searchDirection = transform.forward,
                maxDistanceFilter = range,
                maxAngleFilter = maxAngle,
                teamMaskFilter = teamFilter
                    ? TeamMask.GetEnemyTeams(teamFilter.teamIndex)
                    : TeamMask.allButNeutral,
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = true
            };
            search.RefreshCandidates();

            HurtBox fallback = null;
            // Results are sorted by angle, so the first hexed hit is the one nearest the forward
            // direction. The first living hit is kept and is used only if no hit in the whole list
            // is hexed.
            foreach (HurtBox hurtBox in search.GetResults())
            {
                if (IsHexed(hurtBox))
                {
                    targetComponent.target = hurtBox.transform;
                    return;
                }
                if (anyEnemy && !fallback && IsAlive(hurtBox))
                    fallback = hurtBox;
            }

            if (fallback)
                targetComponent.target = fallback.transform;
        }

        private static bool IsAlive(HurtBox hurtBox)
        {
            return hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive;
        }

        private static bool IsHexed(HurtBox hurtBox)
        {
            return hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive
                && hurtBox.healthComponent.body
                && hurtBox.healthComponent.body.HasBuff(HexcasterBuffs.hexDebuff);
        }
    }
}
