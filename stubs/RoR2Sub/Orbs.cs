// Stand-in for the game's RoR2.Orbs (game not available here): orbs fly for their duration on the OrbManager, then deliver.
using System.Collections.Generic;
using R2API;
using UnityEngine;

namespace RoR2.Orbs
{
    public class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float age;

        public virtual void Begin() { }
        public virtual void OnArrival() { }

        internal static void Strike(object orb, HurtBox target, float damage, GameObject attacker, GameObject inflictor, bool crit, float procCoefficient,
            DamageColorIndex color, DamageTypeCombo damageType)
        {
            if (!target || !target.healthComponent) return;
            var damageInfo = new DamageInfo
            {
                damage = damage, attacker = attacker, inflictor = inflictor, crit = crit, procCoefficient = procCoefficient,
                damageColorIndex = color, damageType = damageType, position = target.transform.position,
            };
            DamageAPI.CopyModdedDamageTypes(orb, damageInfo);
            target.healthComponent.TakeDamage(damageInfo);
        }
    }

    public class GenericDamageOrb : Orb
    {
        public float speed = 60f;
        public float damageValue;
        public GameObject attacker;
        public TeamIndex teamIndex;
        public bool isCrit;
        public float procCoefficient = 0.2f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        public override void Begin()
        {
            duration = target ? Vector3.Distance(origin, target.transform.position) / speed : 0f;
            if (target) EffectManager.SpawnEffect(GetOrbEffect(), new EffectData { origin = target.transform.position, start = origin }, true);
        }
        public virtual GameObject GetOrbEffect() => null;
        public override void OnArrival() => Strike(this, target, damageValue, attacker, null, isCrit, procCoefficient, damageColorIndex, damageType);
    }

    // hits its target, then jumps to the nearest enemy not yet struck while bounces remain
    public class LightningOrb : Orb
    {
        public enum LightningType { Ukulele, Tesla }

        public float damageValue;
        public GameObject attacker;
        public GameObject inflictor;
        public int bouncesRemaining;
        public List<HealthComponent> bouncedObjects;
        public TeamIndex teamIndex;
        public bool isCrit;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public float range = 20f;
        public float damageCoefficientPerBounce = 1f;
        public LightningType lightningType;
        public DamageTypeCombo damageType;

        /// <summary>
        /// Fixed flight time and no effect in this stub, so lightningType is unused; in the game
        /// the type selects which effect the orb spawns.
        /// </summary>
        public override void Begin() { duration = 0.1f; }

        public override void OnArrival()
        {
            if (!target) return;
            Strike(this, target, damageValue, attacker, inflictor, isCrit, procCoefficient, damageColorIndex, damageType);
            if (bouncesRemaining <= 0) return;
            if (bouncedObjects != null) bouncedObjects.Add(target.healthComponent);
            HurtBox next = PickNextTarget(target.transform.position);
            if (!next) return;
            var orb = (LightningOrb)MemberwiseClone();
            orb.origin = target.transform.position;
            orb.target = next;
            orb.bouncesRemaining--;
            orb.damageValue *= damageCoefficientPerBounce;
            orb.age = 0f;
            DamageAPI.CopyModdedDamageTypes(this, orb);
            OrbManager.instance.AddOrb(orb);
        }

        public HurtBox PickNextTarget(Vector3 position)
        {
            var search = new BullseyeSearch
            {
                searchOrigin = position,
                searchDirection = Vector3.zero,
                maxDistanceFilter = range,
                teamMaskFilter = TeamMask.GetEnemyTeams(teamIndex),
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false,
            };
            search.RefreshCandidates();
            foreach (HurtBox hurtBox in search.GetResults())
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive && (bouncedObjects == null || !bouncedObjects.Contains(hurtBox.healthComponent)))
                    return hurtBox;
            return null;
        }
    }

    public class OrbManager : MonoBehaviour
    {
        private static OrbManager _instance;
        public static OrbManager instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("OrbManager");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<OrbManager>();
                    StandInLoop.fixedStep += _instance.Step;
                }
                return _instance;
            }
        }
        private readonly List<Orb> orbs = new List<Orb>();

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orbs.Add(orb);
        }

        private void Step()
        {
            foreach (Orb orb in orbs.ToArray())
            {
                orb.age += Time.fixedDeltaTime;
                if (orb.age < orb.duration) continue;
                orbs.Remove(orb);
                orb.OnArrival();
            }
        }
    }
}
