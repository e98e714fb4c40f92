// Stand-in for the game's RoR2.CharacterAI (game not available here): the AI's settings, and a plain
// BaseAI that drives its master's body by the master's skill drivers.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public bool fullVision;
        public bool neverRetaliateFriendlies;
        public float enemyAttentionDuration = 5f;
        public SerializableEntityStateType scanState;
        public float aimVectorDampTime = 0.2f;
        public float aimVectorMaxSpeed = 6f;

        // Each step, for a master no player controls: the nearest living enemy body is the target; the
        // first driver whose distance range, skill readiness and user health fraction hold aims and moves
        // the body and holds its skill's button, so the body's own skills fire through its state machines.
        private void FixedUpdate()
        {
            CharacterMaster master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            if (!body || !body.healthComponent.alive || GetComponent<PlayerCharacterMasterController>()) return;
            InputBankTest inputs = body.inputBank;
            inputs.skill1.down = inputs.skill2.down = inputs.skill3.down = inputs.skill4.down = false;
            TeamMask enemies = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex);
            CharacterBody target = null;
            // The target is simply the nearest living enemy, whereas the game's BaseAI uses its
            // vision and attention settings, such as fullVision and enemyAttentionDuration, to
            // choose one.
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
                if (other.healthComponent.alive && enemies.HasTeam(other.teamComponent.teamIndex)
                    && (!target || (other.transform.position - body.transform.position).sqrMagnitude < (target.transform.position - body.transform.position).sqrMagnitude))
                    target = other;
            if (!target) return;

            Vector3 toTarget = target.transform.position - body.transform.position;
            float distance = toTarget.magnitude, health = body.healthComponent.combinedHealthFraction;
            // Only distance, user health and skill readiness decide the driver here; the driver's
            // line-of-sight, ground, aim and selection-count fields are never read, unlike in the
            // game's AI.
            AISkillDriver driver = Array.Find(GetComponents<AISkillDriver>(), d =>
            {
                GenericSkill skill = body.skillLocator.GetSkill(d.skillSlot);
                return distance >= d.minDistance && distance <= d.maxDistance && health >= d.minUserHealthFraction && health <= d.maxUserHealthFraction
                    && (!d.requireSkillReady || (skill && skill.skillDef && skill.stock >= skill.skillDef.requiredStock));
            });
            if (!driver) return;

            Vector3 flatToTarget = new Vector3(toTarget.x, 0f, toTarget.z), flat = flatToTarget.normalized;
            Vector3 move = driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget ? flat
                : driver.movementType == AISkillDriver.MovementType.FleeMoveTarget ? -flat
                : driver.movementType == AISkillDriver.MovementType.StrafeMovetarget ? Vector3.Cross(Vector3.up, flat) : Vector3.zero;
            if (driver.aimType == AISkillDriver.AimType.MoveDirection && move != Vector3.zero) inputs.aimDirection = move;
            else if (driver.aimType == AISkillDriver.AimType.AtCurrentEnemy || driver.aimType == AISkillDriver.AimType.AtMoveTarget)
                inputs.aimDirection = (target.corePosition - inputs.aimOrigin).normalized;
            body.characterDirection.forward = inputs.aimDirection;
            // a chaser steps no farther than its target, so it stops on it
            float step = body.moveSpeed * Time.fixedDeltaTime;
            if (driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget) step = Mathf.Min(step, flatToTarget.magnitude);
            // The body moves straight along the flat line to the target through root motion,
            // whereas the game's AI paths along its node graph.
            body.characterMotor.rootMotion += move * step;

            if (driver.skillSlot == SkillSlot.Primary) inputs.skill1.down = true;
            else if (driver.skillSlot == SkillSlot.Secondary) inputs.skill2.down = true;
            else if (driver.skillSlot == SkillSlot.Utility) inputs.skill3.down = true;
            else if (driver.skillSlot == SkillSlot.Special) inputs.skill4.down = true;
        }
    }

    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum ButtonPressType { Hold, Abstain, TapContinuous }

        public string customName;
        public SkillSlot skillSlot;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        public bool selectionRequiresAimTarget;
        public int maxTimesSelected = -1;
        public TargetType moveTargetType;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimTargetLoS;
        public bool activationRequiresAimConfirmation;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public float moveInputScale = 1f;
        public AimType aimType = AimType.AtMoveTarget;
        public bool ignoreNodeGraph;
        public bool shouldSprint;
        public ButtonPressType buttonPressType;
        public float driverUpdateTimerOverride = -1f;
        public bool noRepeat;
        public AISkillDriver nextHighPriorityOverride;
    }
}
