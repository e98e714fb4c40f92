// Stand-in for the game's RoR2.Orbs (game not available here): orbs as data, queued on the OrbManager.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;

        public virtual void Begin() { }
        public virtual void OnArrival() { }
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

        public override void Begin() { duration = target ? Vector3.Distance(origin, target.transform.position) / speed : 0f; }
        public virtual GameObject GetOrbEffect() => null;
    }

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

        public HurtBox PickNextTarget(Vector3 position) => null;
    }

    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance;
        private readonly List<Orb> orbs = new List<Orb>();

        private void OnEnable() { instance = this; }

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orbs.Add(orb);
        }
    }
}
