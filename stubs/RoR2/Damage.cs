// Stand-in for the game's RoR2 damage, attacks, hurt boxes and global events (game not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, ResetCooldownsOnKill = 4, SlowOnHit = 8, Stun1s = 16,
        IgniteOnHit = 32, Freeze2s = 64, BleedOnHit = 128, DoT = 256, Silent = 512, BypassOneShotProtection = 1024,
        AOE = 2048, WeakOnHit = 4096, BypassBlock = 8192, Shock5s = 16384
    }

    [Flags]
    public enum DamageTypeExtended : uint { Generic = 0 }

    [Flags]
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, DOT = 32, Hazard = 64 }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        { this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource; }
        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);
        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
    }

    public enum DamageColorIndex : byte { Default, Heal, Item, Bleed, WeakPoint, CritHeal, Poison, DeathMark, Count, Void, Fragile }

    public struct ProcChainMask { public uint mask; }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onCharacterDeathServer;
        internal static void CharacterDied(DamageReport report) { onCharacterDeathServer?.Invoke(report); onCharacterDeathGlobal?.Invoke(report); }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        public HealthComponent healthComponent;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public int hurtBoxesDeactivatorCounter;
    }

    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }
        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;
        public Result Fire() => new Result { hitPoints = new HitPoint[0] };
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }
        public struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public static readonly HitCallback defaultHitCallback = (BulletAttack bulletAttack, ref BulletHit hitInfo) => false;
        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float damage;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public float force;
        public bool isCrit;
        public float maxDistance = 200f;
        public float radius;
        public bool smartCollision;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public LayerMask hitMask;
        public LayerMask stopperMask;
        public HitCallback hitCallback = defaultHitCallback;
        public void Fire() { }
    }

    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public float damage;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public GameObject hitEffectPrefab;
        public Vector3 forceVector;
        public float pushAwayForce;
        public HitBoxGroup hitBoxGroup;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        public bool Fire(List<HurtBox> hitResults = null) => false;
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public SortMode sortMode = SortMode.Distance;
        public bool filterByLoS = true;
        private List<HurtBox> candidates = new List<HurtBox>();
        public void RefreshCandidates() { candidates = new List<HurtBox>(); }
        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(h => h.healthComponent && h.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }
}
