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
        // the server's event is raised on the server alone; the global one on every machine
        internal static void CharacterDied(DamageReport report) { if (UnityEngine.Networking.NetworkServer.active) onCharacterDeathServer?.Invoke(report); onCharacterDeathGlobal?.Invoke(report); }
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

        // What attacks and searches can find: live hurt boxes of living bodies whose group isn't switched off.
        internal static List<HurtBox> Live() => new List<HurtBox>(FindObjectsOfType<HurtBox>()).FindAll(h =>
            h.healthComponent && h.healthComponent.alive && (!h.hurtBoxGroup || h.hurtBoxGroup.hurtBoxesDeactivatorCounter <= 0));
        internal Bounds Box { get { Collider c = GetComponent<Collider>(); return c ? c.bounds : new Bounds(transform.position, Vector3.zero); } }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public int hurtBoxesDeactivatorCounter;
    }

    // The hit box is the unit cube of its own transform (so its scale is its size), tested on its own axes
    // against a hurt box's bounds.
    public class HitBox : MonoBehaviour
    {
        internal bool Overlaps(Bounds b)
        {
            Vector3 c = transform.InverseTransformPoint(b.center), scale = transform.lossyScale;
            Quaternion r = transform.rotation;
            Vector3[] axes = { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            for (int i = 0; i < 3; i++)
            {
                float reach = Vector3.Dot(new Vector3(Mathf.Abs(axes[i].x), Mathf.Abs(axes[i].y), Mathf.Abs(axes[i].z)), b.extents) / Mathf.Abs(scale[i]);
                if (Mathf.Abs(c[i]) > 0.5f + reach) return false;
            }
            return true;
        }
    }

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
        // Each body with a hurt box within the radius is hit once, at its nearest hurt box; the attack's team
        // is spared, and the attacker too unless AlwaysHitSelf.
        public Result Fire()
        {
            var hits = new List<HitPoint>();
            foreach (HurtBox hurtBox in HurtBox.Live())
            {
                Vector3 point = hurtBox.Box.ClosestPoint(position);
                float distanceSqr = (point - position).sqrMagnitude;
                bool self = attacker && hurtBox.healthComponent.gameObject == attacker;
                if (distanceSqr > radius * radius || (self ? attackerFiltering != AttackerFiltering.AlwaysHitSelf : hurtBox.teamIndex == teamIndex)) continue;
                int same = hits.FindIndex(h => h.hurtBox.healthComponent == hurtBox.healthComponent);
                if (same >= 0 && hits[same].distanceSqr <= distanceSqr) continue;
                var hit = new HitPoint { hurtBox = hurtBox, hitPosition = point, hitNormal = Vector3.Normalize(position - point), distanceSqr = distanceSqr };
                if (same >= 0) hits[same] = hit; else hits.Add(hit);
            }
            foreach (HitPoint hit in hits)
            {
                float t = radius > 0f ? Mathf.Sqrt(hit.distanceSqr) / radius : 0f;
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(t) : falloffModel == FalloffModel.SweetSpot && t > 0.5f ? 0.25f : 1f;
                var damageInfo = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit, position = hit.hitPosition,
                    force = (-hit.hitNormal * baseForce + bonusForce) * falloff, procCoefficient = procCoefficient, procChainMask = procChainMask,
                    damageType = damageType, damageColorIndex = damageColorIndex
                };
                R2API.DamageAPI.CopyModdedDamageTypes(this, damageInfo);
                hit.hurtBox.healthComponent.TakeDamage(damageInfo);
            }
            return new Result { hitCount = hits.Count, hitPoints = hits.ToArray() };
        }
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
        // Damages an enemy hurt box; returns whether the bullet goes on (hurt boxes stop it when the stopper mask
        // holds their layer, entityPrecise).
        public static readonly HitCallback defaultHitCallback = (BulletAttack bulletAttack, ref BulletHit hitInfo) =>
        {
            CharacterBody ownerBody = bulletAttack.owner ? bulletAttack.owner.GetComponent<CharacterBody>() : null;
            TeamIndex team = ownerBody && ownerBody.teamComponent ? ownerBody.teamComponent.teamIndex : TeamIndex.None;
            if (hitInfo.hitHurtBox && hitInfo.hitHurtBox.healthComponent.alive && hitInfo.hitHurtBox.teamIndex != team)
            {
                var damageInfo = new DamageInfo
                {
                    attacker = bulletAttack.owner, inflictor = bulletAttack.weapon, damage = bulletAttack.damage, crit = bulletAttack.isCrit,
                    position = hitInfo.point, force = hitInfo.direction * bulletAttack.force, procCoefficient = bulletAttack.procCoefficient,
                    procChainMask = bulletAttack.procChainMask, damageType = bulletAttack.damageType, damageColorIndex = bulletAttack.damageColorIndex
                };
                R2API.DamageAPI.CopyModdedDamageTypes(bulletAttack, damageInfo);
                hitInfo.hitHurtBox.healthComponent.TakeDamage(damageInfo);
            }
            return (bulletAttack.stopperMask & LayerIndex.entityPrecise.mask) == 0;
        };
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
        // One straight shot (spread ignored): the hurt boxes whose bounds, grown by the radius, lie on the
        // line within maxDistance, nearest first, each body once, until the callback stops it.
        public void Fire()
        {
            // bulletCount is not used: one call fires a single shot, while the game fires
            // bulletCount bullets. hitMask and world geometry play no part, so walls never block
            // the shot as the game's raycasts would. falloffModel is ignored, so damage is not
            // scaled by distance, while the game lowers it under DefaultBullet and Buckshot.
            Vector3 direction = aimVector.normalized;
            HealthComponent ownerHealth = owner ? owner.GetComponent<HealthComponent>() : null;
            var hits = new List<BulletHit>();
            foreach (HurtBox hurtBox in HurtBox.Live())
            {
                Bounds b = hurtBox.Box;
                b.extents += Vector3.one * radius;
                float enter = 0f, exit = maxDistance;
                for (int i = 0; i < 3 && enter <= exit; i++)
                {
                    if (Mathf.Abs(direction[i]) < 1e-6f) { if (origin[i] < b.min[i] || origin[i] > b.max[i]) exit = -1f; continue; }
                    float t0 = (b.min[i] - origin[i]) / direction[i], t1 = (b.max[i] - origin[i]) / direction[i];
                    enter = Mathf.Max(enter, Mathf.Min(t0, t1));
                    exit = Mathf.Min(exit, Mathf.Max(t0, t1));
                }
                if (enter > exit || hurtBox.healthComponent == ownerHealth) continue;
                hits.Add(new BulletHit { direction = direction, point = origin + direction * enter, surfaceNormal = -direction, distance = enter,
                    collider = hurtBox.GetComponent<Collider>(), hitHurtBox = hurtBox, entityObject = hurtBox.healthComponent.gameObject });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            var done = new HashSet<HealthComponent>();
            foreach (BulletHit h in hits)
            {
                BulletHit hit = h;
                if (done.Add(hit.hitHurtBox.healthComponent) && !hitCallback(this, ref hit)) break;
            }
        }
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
        private readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        // Hits, once per attack, each body of another team with a hurt box inside one of the group's hit boxes.
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            var hits = new List<HurtBox>();
            foreach (HurtBox hurtBox in HurtBox.Live())
            {
                HealthComponent victim = hurtBox.healthComponent;
                if (hurtBox.teamIndex == teamIndex || (attacker && victim.gameObject == attacker) || ignoredHealthComponentList.Contains(victim)) continue;
                Bounds box = hurtBox.Box;
                if (!Array.Exists(hitBoxGroup.hitBoxes, h => h && h.gameObject.activeInHierarchy && h.Overlaps(box))) continue;
                ignoredHealthComponentList.Add(victim);
                hits.Add(hurtBox);
            }
            // hitEffectPrefab and impactSound are never used here, while the game's overlap attack
            // spawns the effect and plays the sound for each hit.
            foreach (HurtBox hurtBox in hits)
            {
                Vector3 away = attacker ? Vector3.Normalize(hurtBox.transform.position - attacker.transform.position) : Vector3.zero;
                var damageInfo = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, position = hurtBox.transform.position,
                    force = forceVector + away * pushAwayForce, procCoefficient = procCoefficient, procChainMask = procChainMask,
                    damageType = damageType, damageColorIndex = damageColorIndex
                };
                R2API.DamageAPI.CopyModdedDamageTypes(this, damageInfo);
                hurtBox.healthComponent.TakeDamage(damageInfo);
                hitResults?.Add(hurtBox);
            }
            return hits.Count > 0;
        }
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
        // Bullseye hurt boxes of the masked teams within the distance and the angle; line of sight is not checked.
        public void RefreshCandidates()
        {
            Func<HurtBox, float> distance = h => (h.transform.position - searchOrigin).magnitude;
            Func<HurtBox, float> angle = h => Vector3.Angle(searchDirection, h.transform.position - searchOrigin);
            candidates = HurtBox.Live().FindAll(h => h.isBullseye && teamMaskFilter.HasTeam(h.teamIndex) && distance(h) <= maxDistanceFilter && angle(h) <= maxAngleFilter);
            Func<HurtBox, float> key = sortMode == SortMode.Distance ? distance : sortMode == SortMode.Angle ? angle
                : sortMode == SortMode.DistanceAndAngle ? h => distance(h) * angle(h) : (Func<HurtBox, float>)null;
            if (key != null) candidates.Sort((a, b) => key(a).CompareTo(key(b)));
        }
        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(h => h.healthComponent && h.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }
}
