// Stand-in for the game's RoR2.Projectile (game not available here): projectile components as data.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public GameObject owner;
        public float procCoefficient = 1f;
        public int catalogIndex = -1;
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
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public float rotationSpeed;
        public bool yAxisOnly;
    }

    public class ProjectileDirectionalTargetFinder : MonoBehaviour { }

    public class ProjectileGhostController : MonoBehaviour { }

    public class ProjectileSingleTargetImpact : MonoBehaviour
    {
        public GameObject impactEffect;
    }

    public class ProjectileImpactExplosion : MonoBehaviour
    {
        public GameObject impactEffect;
        public GameObject explosionEffect;
        public float blastRadius;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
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
        public static ProjectileManager instance;

        private void Awake() { instance = this; }

        public void FireProjectile(FireProjectileInfo fireProjectileInfo) { }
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
