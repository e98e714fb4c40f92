// Stand-in for the game's RoR2.CharacterAI (game not available here): the AI's settings as data.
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
