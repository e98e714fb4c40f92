// Stand-in for the game's RoR2.Projectile (game not available here): projectiles that fly, steer, hit hurt boxes and deal their damage.
using System.Collections.Generic;
using R2API;
using UnityEngine;

namespace RoR2.Projectile
{
    // Watches the path the projectile moved along each tick, and what its sphere already overlaps where
    // it was, as its own collider would touch it; the first live hurt box of another team there is hit
    // by the impact components, then the projectile goes.
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public GameObject owner;
        public float procCoefficient = 1f;
        public int catalogIndex = -1;
        private Vector3 lastPosition;

        internal TeamIndex teamIndex { get { TeamFilter filter = GetComponent<TeamFilter>(); return filter ? filter.teamIndex : TeamIndex.None; } }

        private void Start()
        {
            lastPosition = transform.position;
            // The ghost is parented to the projectile here; the game spawns it as a separate
            // object that a ProjectileGhostController keeps on the projectile.
            if (ghostPrefab) Instantiate(ghostPrefab, transform);
        }

        private void FixedUpdate()
        {
            Vector3 path = transform.position - lastPosition;
            Vector3 from = lastPosition;
            lastPosition = transform.position;
            // The fixed 0.5 radius is used whatever the projectile's collider size; the game
            // relies on the projectile's own physics collisions.
            foreach (Collider overlapped in Physics.OverlapSphere(from, 0.5f, ~0, QueryTriggerInteraction.Collide))
                if (Hit(overlapped, overlapped.bounds.ClosestPoint(from))) return;
            if (path.sqrMagnitude < 1e-8f) return;
            foreach (RaycastHit hit in Physics.SphereCastAll(new Ray(from, path.normalized), 0.5f, path.magnitude, ~0, QueryTriggerInteraction.Collide))
                if (Hit(hit.collider, hit.point)) return;
        }

        private bool Hit(Collider collider, Vector3 point)
        {
            HurtBox hurtBox = collider.GetComponent<HurtBox>();
            // Only live hurt boxes of another team stop the projectile here; walls and ground are
            // passed through, where in the game an impact with the world can also detonate or
            // destroy it.
            if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive || hurtBox.teamIndex == teamIndex
                || hurtBox.healthComponent.gameObject == owner) return false;
            transform.position = point;
            ProjectileSingleTargetImpact single = GetComponent<ProjectileSingleTargetImpact>();
            if (single) single.Impact(hurtBox);
            ProjectileImpactExplosion explosion = GetComponent<ProjectileImpactExplosion>();
            if (explosion) explosion.Detonate();
            Destroy(gameObject);
            return true;
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool updateAfterFiring;
        private float stopwatch;

        private void FixedUpdate()
        {
            // Moves the transform directly and ignores updateAfterFiring; the game sets the
            // rigidbody's velocity, every tick only when updateAfterFiring is set.
            transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            stopwatch += Time.fixedDeltaTime;
            // Lifetime end destroys without detonating here; the game's ProjectileImpactExplosion
            // has its own lifetime timer that explodes.
            if (stopwatch >= lifetime) Destroy(gameObject);
        }
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    // turns the projectile toward its target at rotationSpeed degrees a second
    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public float rotationSpeed;
        public bool yAxisOnly;

        private void FixedUpdate()
        {
            ProjectileTargetComponent targetComponent = GetComponent<ProjectileTargetComponent>();
            if (!targetComponent || !targetComponent.target) return;
            Vector3 wanted = targetComponent.target.position - transform.position;
            if (yAxisOnly) wanted.y = 0f;
            float angle = Vector3.Angle(transform.forward, wanted);
            if (wanted.sqrMagnitude < 1e-6f || angle < 1e-3f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Util.QuaternionSafeLookRotation(wanted), Mathf.Min(1f, rotationSpeed * Time.fixedDeltaTime / angle));
        }
    }

    /// <summary>
    /// Empty in this stub, so a projectile's target comes only from FireProjectileInfo.target; the
    /// game's finder searches ahead for one.
    /// </summary>
    public class ProjectileDirectionalTargetFinder : MonoBehaviour { }

    /// <summary>
    /// Empty here; see the ghost in ProjectileController.Start.
    /// </summary>
    public class ProjectileGhostController : MonoBehaviour { }

    public class ProjectileSingleTargetImpact : MonoBehaviour
    {
        public GameObject impactEffect;

        internal void Impact(HurtBox hurtBox)
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
            var damageInfo = new DamageInfo
            {
                damage = projectileDamage.damage,
                crit = projectileDamage.crit,
                attacker = controller.owner,
                inflictor = gameObject,
                position = transform.position,
                force = transform.forward * projectileDamage.force,
                procCoefficient = controller.procCoefficient,
                damageType = projectileDamage.damageType,
                damageColorIndex = projectileDamage.damageColorIndex,
            };
            DamageAPI.CopyModdedDamageTypes(GetComponent<DamageAPI.ModdedDamageTypeHolderComponent>(), damageInfo);
            hurtBox.healthComponent.TakeDamage(damageInfo);
            EffectManager.SimpleImpactEffect(impactEffect, transform.position, -transform.forward, true);
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject impactEffect;
        public GameObject explosionEffect;
        public float blastRadius;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;

        internal void Detonate()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
            var blastAttack = new BlastAttack
            {
                attacker = controller.owner,
                inflictor = gameObject,
                teamIndex = controller.teamIndex,
                position = transform.position,
                radius = blastRadius,
                falloffModel = falloffModel,
                baseDamage = projectileDamage.damage,
                baseForce = projectileDamage.force,
                crit = projectileDamage.crit,
                procCoefficient = controller.procCoefficient,
                damageType = projectileDamage.damageType,
                damageColorIndex = projectileDamage.damageColorIndex,
            };
            DamageAPI.CopyModdedDamageTypes(GetComponent<DamageAPI.ModdedDamageTypeHolderComponent>(), blastAttack);
            blastAttack.Fire();
            EffectManager.SimpleImpactEffect(impactEffect, transform.position, -transform.forward, true);
            EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = transform.position, scale = blastRadius }, true);
        }
    }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager _instance;
        public static ProjectileManager instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("ProjectileManager");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<ProjectileManager>();
                }
                return _instance;
            }
        }

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            GameObject projectile = Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller) controller.owner = fireProjectileInfo.owner;
            TeamFilter teamFilter = projectile.GetComponent<TeamFilter>();
            TeamComponent ownerTeam = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<TeamComponent>() : null;
            if (teamFilter && ownerTeam) teamFilter.teamIndex = ownerTeam.teamIndex;
            ProjectileDamage projectileDamage = projectile.GetComponent<ProjectileDamage>();
            if (projectileDamage)
            {
                projectileDamage.damage = fireProjectileInfo.damage;
                projectileDamage.crit = fireProjectileInfo.crit;
                projectileDamage.force = fireProjectileInfo.force;
                if (fireProjectileInfo.damageTypeOverride.HasValue) projectileDamage.damageType = fireProjectileInfo.damageTypeOverride.Value;
            }
            ProjectileTargetComponent targetComponent = projectile.GetComponent<ProjectileTargetComponent>();
            if (targetComponent && fireProjectileInfo.target) targetComponent.target = fireProjectileInfo.target.transform;
        }
    }

    public static class ProjectileCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();

        public static int projectilePrefabCount => prefabs.Count;
        public static GameObject GetProjectilePrefab(int projectileIndex) => prefabs[projectileIndex];

        internal static void Add(IEnumerable<GameObject> projectilePrefabs)
        {
            foreach (GameObject prefab in projectilePrefabs)
            {
                ProjectileController controller = prefab.GetComponent<ProjectileController>();
                if (controller) controller.catalogIndex = prefabs.Count;
                prefabs.Add(prefab);
            }
        }
    }
}
