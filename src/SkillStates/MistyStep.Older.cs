/*
 * Blinks the caster along its aim direction for a fixed 0.2 seconds, hiding the model and turning
 * off its hurtboxes for the whole state. If the authority finds its own living Specter near the
 * crosshair, the two trade places instead and no glide is applied. OnEnter picks the direction and
 * speed, raises the invisibility and hurtbox counters, and tries the swap. FixedUpdate drives the
 * glide through root motion, and OnExit lowers both counters and leaves forward momentum. The
 * counters are increments matched by decrements, so OnEnter and OnExit must stay paired.
 */
using EntityStates;
using HexcasterMod.Survivors.Hexcaster;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.SkillStates
{
    // Utility: Misty-Step style blink. It can also *swap places* with the Patron of the Damned's
    // Specter — aiming at the Specter swaps you two instead of blinking.
    public class MistyStep : BaseSkillState
    {
        public static float duration = 0.2f;
        public static GameObject blinkEffect;

        private Vector3 direction;
        private float speed;
        private bool swapped;
        private CharacterModel characterModel;
        private HurtBoxGroup hurtBoxGroup;

        public override void OnEnter()
        {
            base.OnEnter();

            direction = inputBank ? inputBank.aimDirection : characterDirection.forward;
            direction.Normalize();
            // Speed covers mistyStepDistance within duration and scales with move speed relative
            // to 7. For example, a distance of 10 gives 10 / 0.2 = 50 units per second at move
            // speed 7, and 100 at move speed 14.
            speed = HexcasterStaticValues.mistyStepDistance / duration * (moveSpeedStat / 7f);

            Util.PlaySound("Play_huntress_shift_start", gameObject);
            SpawnPuff();

            Transform model = GetModelTransform();
            if (model)
            {
                characterModel = model.GetComponent<CharacterModel>();
                hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
            }
            // These are counters rather than flags, so other sources of invisibility or hurtbox
            // deactivation stack with this one and are not cancelled by the decrements in OnExit.
            if (characterModel) { characterModel.invisibilityCount++; }
            if (hurtBoxGroup) { hurtBoxGroup.hurtBoxesDeactivatorCounter++; }

            if (isAuthority)
            {
                TrySwapWithSpecter();
            }

            if (!swapped && characterMotor)
            {
                // Ungrounding lets the root-motion push leave the floor. It is skipped after a
                // swap, because the teleport has already moved the body.
                characterMotor.Motor.ForceUnground(0.1f);
            }
        }

        // If our Specter (if any) is standing roughly where we're pointing, swap places with it.
        private void TrySwapWithSpecter()
        {
            var controller = GetComponent<Components.PatronController>();
            if (!controller || !inputBank) { return; }

            Ray aimRay = GetAimRay();
            var search = new BullseyeSearch
            {
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = 60f,
                maxAngleFilter = 12f,
                teamMaskFilter = TeamMask.none,
                sortMode = BullseyeSearch.SortMode.Angle,
                filterByLoS = true
            };
            // Starting from TeamMask.none and adding only the caster's team limits the candidates
            // to allies.
            search.teamMaskFilter.AddTeam(GetTeam());
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            foreach (HurtBox box in search.GetResults())
            {
                CharacterBody body = box && box.healthComponent ? box.healthComponent.body : null;
                // Only a living body that the controller reports as its Specter is swapped.
                // Results come in angle order, so the first match wins and ends the search.
                if (!controller.OwnsSpecter(body) || !body.healthComponent.alive) { continue; }

                // hard swap of positions
                Vector3 ourPos = characterBody.footPosition;
                Vector3 theirPos = body.footPosition;
                if (characterMotor)
                {
                    characterMotor.velocity = Vector3.zero;
                }
                TeleportHelper.TeleportBody(characterBody, theirPos);
                // The Specter is moved only where the server is active, while the caster's own
                // teleport runs on the authority.
                if (NetworkServer.active)
                {
                    TeleportHelper.TeleportBody(body, ourPos);
                }
                if (blinkEffect)
                {
                    EffectManager.SpawnEffect(blinkEffect, new EffectData
                    {
                        origin = body.corePosition,
                        rotation = Quaternion.identity
                    }, true);
                }
                swapped = true;
                return;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Zeroing velocity every tick turns the blink into a constant-speed root-motion glide:
            // 50 units per second over 0.2 seconds covers 10 units.
            if (!swapped && characterMotor && characterDirection)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion += direction * speed * Time.fixedDeltaTime;
            }
            if (fixedAge >= duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            Util.PlaySound("Play_huntress_shift_end", gameObject);
            SpawnPuff();
            if (characterModel) { characterModel.invisibilityCount--; }
            if (hurtBoxGroup) { hurtBoxGroup.hurtBoxesDeactivatorCounter--; }

            if (isAuthority && characterMotor && !swapped)
            {
                // After a normal blink, the caster keeps momentum of 1.5 times move speed along
                // the blink direction. After a swap, its velocity stays at the zero set during the
                // swap.
                characterMotor.velocity = direction * moveSpeedStat * 1.5f;
            }

            base.OnExit();
        }

        private void SpawnPuff()
        {
            if (!blinkEffect || !characterBody) { return; }
            EffectManager.SpawnEffect(blinkEffect, new EffectData
            {
                origin = characterBody.corePosition,
                rotation = Util.QuaternionSafeLookRotation(direction)
            }, false);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only death-priority states can interrupt the blink.
            return InterruptPriority.Death;
        }
    }
}
