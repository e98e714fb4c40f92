using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    /// <summary>
    /// Live homing target acquisition for projectiles. On the server, while the projectile has no
    /// target, it searches every <see cref="searchInterval"/> seconds within <see cref="range"/> and
    /// <see cref="maxAngle"/> of its heading, in line of sight, and takes the first hexed enemy nearest
    /// its heading. A target is dropped once it dies or loses its hex.
    /// </summary>
    [RequireComponent(typeof(ProjectileTargetComponent))]
    public class HexHomingTargetFinder : MonoBehaviour
    {
        public float range = 40f;
        public float maxAngle = 60f;
        public float searchInterval = 0.1f;

        private ProjectileTargetComponent targetComponent;
        private TeamFilter teamFilter;
        private float searchTimer;

        private void Awake()
        {
            targetComponent = GetComponent<ProjectileTargetComponent>();
            // This component is optional; without it the search targets every team except neutral.
            teamFilter = GetComponent<TeamFilter>();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;

            // The target is re-checked every step, so a target that dies or loses its hex is
            // released and a new search can start.
            if (targetComponent.target && !IsHexed(targetComponent.target.GetComponent<HurtBox>()))
                targetComponent.target = null;

            searchTimer -= Time.fixedDeltaTime;
            // The timer keeps counting down while a target is held, so a search runs on the first
            // step after the target is lost.
            if (targetComponent.target || searchTimer > 0f)
                return;

            searchTimer = searchInterval;

            var search = new BullseyeSearch
            {
                searchOrigin = transform.position,
                searchDirection = transform.forward,
                maxDistanceFilter = range,
                maxAngleFilter = maxAngle
            };
            search.teamMaskFilter = teamFilter ? TeamMask.GetEnemyTeams(teamFilter.teamIndex) : TeamMask.allButNeutral;
            // Sorting by angle makes the first hexed result the one closest to the projectile's
            // heading, not the closest in distance.
            search.sortMode = BullseyeSearch.SortMode.Angle;
            search.filterByLoS = true;
            search.RefreshCandidates();

            foreach (var hurtBox in search.GetResults())
            {
                // Unhexed enemies are skipped, so a projectile with no hexed foe in its cone flies
                // straight.
                if (IsHexed(hurtBox))
                {
                    targetComponent.target = hurtBox.transform;
                    return;
                }
            }
        }

        /// <summary>A live body carrying Hexcaster's hex debuff.</summary>
        private static bool IsHexed(HurtBox hurtBox)
        {
            var healthComponent = hurtBox ? hurtBox.healthComponent : null;
            return healthComponent && healthComponent.alive && healthComponent.body &&
                healthComponent.body.HasBuff(HexcasterBuffs.hexDebuff);
        }
    }
}
