// Stand-in for the game's RoR2 bodies, health, teams and masters (game not available here).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public class TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
            public float totalDuration;
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public GameObject _defaultCrosshairPrefab;
        public GameObject preferredPodPrefab;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseArmor, levelArmor;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public int baseJumpCount = 1;
        public bool isChampion;
        public BodyIndex bodyIndex = BodyIndex.None;
        [NonSerialized] public CharacterMaster master;
        [NonSerialized] public float level = 1f;
        [NonSerialized] public float maxHealth, regen, armor, moveSpeed, damage, attackSpeed, crit;
        [NonSerialized] public List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private int[] buffs = new int[0];

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        /// <summary>
        /// These are fixed here: never elite or boss, always holding authority and never in a
        /// vehicle; the game derives each of them from the body's state and networking.
        /// </summary>
        public bool isElite => false;
        public bool isBoss => false;
        public bool hasEffectiveAuthority => true;
        public GameObject currentVehicle => null;
        /// <summary>
        /// The core point is the transform raised by one unit here; the game uses the body's core
        /// transform.
        /// </summary>
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;

        private void Awake() { instancesList.Add(this); RecalculateStats(); }
        private void Start() { onBodyStartGlobal?.Invoke(this); }
        private void OnDestroy() { if (instancesList.Remove(this)) onBodyDestroyGlobal?.Invoke(this); }

        private void FixedUpdate()
        {
            foreach (TimedBuff t in timedBuffs.ToArray())
                if ((t.timer -= Time.fixedDeltaTime) <= 0f && timedBuffs.Remove(t)) RemoveBuff(t.buffIndex);
        }

        // level stats, the R2API coefficients and BoostHp (+10% health a stack); health follows a raised maximum
        public void RecalculateStats()
        {
            // Only level, R2API's multipliers and BoostHp count here; the game's version also adds
            // other items, buffs, shields and skill cooldowns.
            float l = level - 1f, oldMaxHealth = maxHealth;
            R2API.RecalculateStatsAPI.StatHookEventArgs args = R2API.RecalculateStatsAPI.Collect(this);
            int boostHp = inventory && RoR2Content.Items.BoostHp ? inventory.GetItemCount(RoR2Content.Items.BoostHp.itemIndex) : 0;
            maxHealth = (baseMaxHealth + levelMaxHealth * l) * Mathf.Max(0.01f, 1f + 0.1f * boostHp + args.healthMultAdd);
            regen = baseRegen + levelRegen * l;
            armor = baseArmor + levelArmor * l;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * l;
            damage = (baseDamage + levelDamage * l) * Mathf.Max(0f, 1f + args.damageMultAdd);
            attackSpeed = baseAttackSpeed + levelAttackSpeed * l;
            crit = baseCrit + levelCrit * l;
            HealthComponent hc = healthComponent;
            if (hc && hc.alive && oldMaxHealth > 0f) hc.health = Mathf.Min(hc.health + Mathf.Max(0f, maxHealth - oldMaxHealth), maxHealth);
        }

        public int GetBuffCount(BuffIndex buffType) => (int)buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if ((int)buffType < 0) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, (int)buffType + 1);
            int old = buffs[(int)buffType];
            if (old == newCount) return;
            buffs[(int)buffType] = newCount;
            BuffDef def = BuffCatalog.GetBuffDef(buffType);
            if (old == 0 && newCount > 0) On.RoR2.CharacterBody.Call_OnBuffFirstStackGained((s, b) => s.OnBuffFirstStackGained(b), this, def);
            RecalculateStats();
        }
        // a buff that doesn't stack stays at one
        public void AddBuff(BuffIndex buffType)
        {
            BuffDef def = BuffCatalog.GetBuffDef(buffType);
            if (!def || def.canStack || !HasBuff(buffType)) SetBuffCount(buffType, GetBuffCount(buffType) + 1);
        }
        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType) => SetBuffCount(buffType, Math.Max(0, GetBuffCount(buffType) - 1));
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        // a stacking buff gets one more timed stack; one that doesn't stack has its running timer raised to the duration
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            TimedBuff running = buffDef.canStack ? null : timedBuffs.Find(t => t.buffIndex == buffDef.buffIndex);
            if (running != null)
            {
                if (running.timer < duration) { running.timer = duration; running.totalDuration = duration; }
                return;
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration, totalDuration = duration });
            AddBuff(buffDef);
        }
        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (!buffDef) return;
            foreach (TimedBuff t in timedBuffs.ToArray())
                if (t.buffIndex == buffDef.buffIndex) { timedBuffs.Remove(t); RemoveBuff(buffDef); }
        }
        protected void OnBuffFirstStackGained(BuffDef buffDef) { }

        public bool RollCrit() => Util.CheckRoll(crit, master);
        /// <summary>
        /// Both do nothing here; in the game the aim timer keeps the body facing its aim for the
        /// duration, and bloom widens the crosshair spread.
        /// </summary>
        public void SetAimTimer(float duration) { }
        public void AddSpreadBloom(float value) { }
    }

    public class HealthComponent : MonoBehaviour
    {
        [NonSerialized] public float health = 100f;
        [NonSerialized] public float shield;
        [NonSerialized] public float barrier;
        [NonSerialized] public bool godMode;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullBarrier => fullCombinedHealth;
        /// <summary>
        /// Shield has no maximum here, so both full combined health and the barrier cap equal max
        /// health; the game adds the full shield.
        /// </summary>
        public float fullCombinedHealth => fullHealth;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => combinedHealth / fullCombinedHealth;

        private void Start() { health = fullHealth; }
        // barrier decays by a thirtieth of its maximum each second
        private void FixedUpdate() { if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * Time.fixedDeltaTime); }

        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);
        public void TakeDamageProcess(DamageInfo damageInfo) => On.RoR2.HealthComponent.Call_TakeDamageProcess((self, info) => self.TakeDamageBody(info), this, damageInfo);

        // The damage step under the hooks: crit doubles, armor reduces, barrier absorbs first, then health;
        // then the hit's force and slow.
        private void TakeDamageBody(DamageInfo damageInfo)
        {
            // Only death, godMode and rejection stop a hit here; the game also checks
            // invincibility buffs, blocking and non-lethal damage.
            if (!alive || godMode || damageInfo.rejected) return;
            float damage = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float armor = body ? body.armor : 0f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0) damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            // Shield never takes damage here; the game spends barrier first, then shield, then
            // health.
            float toBarrier = Mathf.Min(barrier, damage);
            barrier -= toBarrier;
            health -= damage - toBarrier;
            // the hit's force moves the victim: its motor gains force / mass as velocity (off the ground when
            // lifted), else a non-kinematic rigidbody takes it as an impulse
            CharacterMotor motor = GetComponent<CharacterMotor>();
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            if (motor)
            {
                motor.velocity += damageInfo.force / motor.mass;
                if (damageInfo.force.y > 0f) motor.isGrounded = false;
            }
            else if (rigidbody && !rigidbody.isKinematic) rigidbody.AddForce(damageInfo.force, ForceMode.Impulse);
            // SlowOnHit slows the victim for two seconds
            if ((damageInfo.damageType.damageType & DamageType.SlowOnHit) != 0 && body) body.AddTimedBuff(RoR2Content.Buffs.Slow60, 2f);
            if (health <= 0f) Die(new DamageReport(damageInfo, this, damage));
        }

        // Death: the global events, the master told, the body's death behaviour (ragdoll) and the body destroyed.
        private void Die(DamageReport report)
        {
            health = 0f;
            GlobalEventManager.CharacterDied(report);
            if (report.victimMaster) report.victimMaster.OnBodyDeath();
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            // The body is destroyed at once here; in the game the death state plays out and
            // removes the body later.
            Destroy(gameObject);
        }

        /// <summary>
        /// procChainMask and nonRegen are ignored here; the game's Heal also raises the amount for
        /// healing items.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            return health - before;
        }
        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);
        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(barrier + value, fullBarrier); }
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = combinedHealth + fullCombinedHealth, position = transform.position, damageType = damageType, procCoefficient = 0f };
            info.damageType.damageType |= DamageType.BypassArmor;
            TakeDamage(info);
        }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask none = default;
        public static readonly TeamMask all = new TeamMask { a = 0x1F };
        public static readonly TeamMask allButNeutral = new TeamMask { a = 0x1E };
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (a & (1 << (int)teamIndex)) != 0;
        public void AddTeam(TeamIndex teamIndex) { if (teamIndex >= 0) a |= (byte)(1 << (int)teamIndex); }
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0) a &= (byte)~(1 << (int)teamIndex); }
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex) { TeamMask m = allButNeutral; m.RemoveTeam(teamIndex); return m; }
    }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex { get => _teamIndex; set => _teamIndex = value; }
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        [NonSerialized] public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;
        [NonSerialized] public TeamIndex teamIndex = TeamIndex.Monster;
        private GameObject bodyInstanceObject;
        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public void TrueKill() { CharacterBody body = GetBody(); if (body) body.healthComponent.Suicide(); Destroy(gameObject); }
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            bodyInstanceObject = Instantiate(bodyPrefab, position, rotation);
            CharacterBody body = bodyInstanceObject.GetComponent<CharacterBody>();
            body.master = this;
            TeamComponent team = bodyInstanceObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            body.RecalculateStats();
            return body;
        }
        // a monster's master goes with its body; a player's stays, without a body
        internal void OnBodyDeath() { if (!GetComponent<PlayerCharacterMasterController>()) Destroy(gameObject); }
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }

    public class MasterSuicideOnTimer : MonoBehaviour
    {
        public float lifeTimer;
        private float timer;
        private void FixedUpdate() { if ((timer += Time.fixedDeltaTime) >= lifeTimer) GetComponent<CharacterMaster>().TrueKill(); }
    }

    public class Inventory : MonoBehaviour
    {
        private int[] itemStacks = new int[0];
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if ((int)itemIndex < 0) return;
            if ((int)itemIndex >= itemStacks.Length) Array.Resize(ref itemStacks, (int)itemIndex + 1);
            itemStacks[(int)itemIndex] = Math.Max(0, itemStacks[(int)itemIndex] + count);
            CharacterBody body = GetComponent<CharacterMaster>()?.GetBody();
            if (body) body.RecalculateStats();
        }
        public void GiveItem(ItemDef itemDef, int count = 1) { if (itemDef) GiveItem(itemDef.itemIndex, count); }
        public void RemoveItem(ItemIndex itemIndex, int count = 1) => GiveItem(itemIndex, -count);
        public int GetItemCount(ItemIndex itemIndex) => (int)itemIndex >= 0 && (int)itemIndex < itemStacks.Length ? itemStacks[(int)itemIndex] : 0;
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) { currentEquipmentIndex = newEquipmentIndex; }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public TeamIndex? teamIndexOverride;
        public Action<CharacterMaster> preSpawnSetupCallback;

        /// <summary>
        /// ignoreTeamMemberLimit and useAmbientLevel are ignored here; in the game the first lifts
        /// the team's member cap and the second sets the summon's level from the run.
        /// </summary>
        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            CharacterMaster master = UnityEngine.Object.Instantiate(masterPrefab, position, rotation).GetComponent<CharacterMaster>();
            master.masterIndex = MasterCatalog.FindMasterIndex(masterPrefab);
            master.teamIndex = teamIndexOverride ?? (summoner && summoner.teamComponent ? summoner.teamComponent.teamIndex : TeamIndex.Monster);
            if (summoner && summoner.master)
            {
                MinionOwnership ownership = master.minionOwnership ?? master.gameObject.AddComponent<MinionOwnership>();
                ownership.SetOwner(summoner.master);
            }
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        [NonSerialized] public Vector3 velocity;
        [NonSerialized] public Vector3 rootMotion;
        [NonSerialized] public float walkSpeedPenaltyCoefficient = 1f;
        public float mass = 100f;
        public bool isGrounded { get; set; } = true;
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();

        // Plain motion: velocity and root motion move the body; the ground is y = 0. In the air gravity
        // pulls; on the ground the body slows to a stop.
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Vector3 p = transform.position;
            // Nothing collides here; the game's motor moves the body through the kinematic
            // character controller against colliders.
            if (p.y > 0f || velocity.y > 0f) velocity += Physics.gravity * dt;
            else velocity = Vector3.ClampMagnitude(new Vector3(velocity.x, 0f, velocity.z), Mathf.Max(0f, velocity.magnitude - 80f * dt));
            p += velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            if (p.y <= 0f) { p.y = 0f; if (velocity.y < 0f) velocity.y = 0f; }
            isGrounded = p.y <= 0f && velocity.y <= 0f;
            transform.position = p;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public Vector3 forward { get => transform.forward; set => transform.rotation = Util.QuaternionSafeLookRotation(new Vector3(value.x, 0f, value.z)); }
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimOrigin => transform.position + Vector3.up;
        public Vector3 aimDirection { get; set; } = Vector3.forward;
        // the skill buttons; the body's main state reads them each tick
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;
        }
        public ButtonState skill1, skill2, skill3, skill4;
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        // the model leaves the body and, when it has a ragdoll, its bones drop under physics
        internal void OnDeath()
        {
            // The ragdoll starts directly here and the state machines are left alone; the game
            // puts deathStateMachine into the death state and the idleStateMachine entries into
            // idle, and the death state starts the ragdoll.
            ModelLocator locator = GetComponent<ModelLocator>();
            RagdollController ragdoll = locator && locator.modelTransform ? locator.modelTransform.GetComponent<RagdollController>() : null;
            if (!ragdoll) return;
            ragdoll.transform.SetParent(null, true);
            foreach (MonoBehaviour behaviour in ragdoll.componentsToDisableOnRagdoll) if (behaviour) behaviour.enabled = false;
            foreach (Transform bone in ragdoll.bones)
            {
                if (!bone) continue;
                Rigidbody rigidbody = bone.GetComponent<Rigidbody>();
                if (rigidbody) rigidbody.isKinematic = false;
                Collider collider = bone.GetComponent<Collider>();
                if (collider) collider.enabled = true;
            }
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    }

    public class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (body) body.transform.position = targetFootPosition;
        }
    }
}
