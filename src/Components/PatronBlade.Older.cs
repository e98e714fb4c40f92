/*
 * Moves a glowing rapier around the owner and, on the server, triggers the controller's strike at
 * the bottom of each dive. Update runs a three-phase loop: Hover smooths toward a point above the
 * chosen enemy (or an orbit around the owner), Dive falls onto a fixed strike point, and Return
 * eases back up before hovering again. strikeTimer counts down through every phase, so its
 * cooldown overlaps the dive and return. Update destroys the object as soon as the owner or
 * controller is gone, including before Init has set them.
 */
using HexcasterMod.Survivors.Hexcaster;
using HexcasterMod.Survivors.Hexcaster.SkillStates;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // The Patron's blade: a floating rapier that serves while you are the Patron. It circles
    // above you, dives at nearby enemies (hexed ones first), and strikes with your damage
    // (scaled by how many specters were spent) and the Hex.
    public class PatronBlade : MonoBehaviour
    {
        /// <summary>
        /// Used both to size the mesh and to offset its pivot in Init, so changing it keeps the
        /// mesh centred.
        /// </summary>
        const float bladeScale = 3.2f;
        /// <summary>
        /// With the t² curve in Dive, the blade has covered only a quarter of the way at half this
        /// time.
        /// </summary>
        const float diveTime = 0.18f;
        /// <summary>
        /// Doubles as the SmoothDamp smoothing time while hovering.
        /// </summary>
        const float returnTime = 0.35f;

        enum Phase { Hover, Dive, Return }

        PatronController controller;
        CharacterBody owner;
        Transform bladeTransform;
        BladeTrail trail;
        Light glow;

        Phase phase = Phase.Hover;
        float phaseTimer;
        float strikeTimer = 0.4f; // delay before the first pass
        Vector3 phaseStart;
        /// <summary>
        /// Shared by the Hover SmoothDamp and the trail check at the end of Update; it is zeroed
        /// after each dive so hovering restarts from rest.
        /// </summary>
        Vector3 velocity;
        Vector3 recoverPoint;
        HurtBox target;
        /// <summary>
        /// Starts at zero, so the first hover frame searches for a target.
        /// </summary>
        float retargetTimer;
        Vector3 strikePoint;
        /// <summary>
        /// Grows from 0 to 1 at 4 per second, giving a 0.25 s pop-in.
        /// </summary>
        float spawnScale;
        /// <summary>
        /// Guards Dismiss, which the controller can reach from both FixedUpdate and OnDestroy.
        /// </summary>
        bool dismissing;

        /// <summary>
        /// Built once and shared by every blade.
        /// </summary>
        static Material material;

        public void Init(PatronController controller, CharacterBody owner)
        {
            this.controller = controller;
            this.owner = owner;
            // Placed before its first frame so it doesn't appear at the world origin.
            transform.position = HoverPoint();

            var bladeObject = new GameObject("Blade");
            bladeTransform = bladeObject.transform;
            bladeTransform.SetParent(transform, false);
            // Tip the blade so it points forward.
            bladeTransform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
            bladeTransform.localScale = Vector3.one * bladeScale;

            var meshFilter = bladeObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = RapierModel.BuildStatic();
            bladeObject.AddComponent<MeshRenderer>().sharedMaterial = GetMaterial();
            // Centre the mesh on the blade's pivot.
            bladeTransform.localPosition = -(bladeTransform.localRotation * (meshFilter.sharedMesh.bounds.center * bladeScale));

            trail = bladeObject.AddComponent<BladeTrail>();
            trail.lifetime = 0.25f;

            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.3f, 1f, 0.35f);
            glow.range = 8f;
            glow.intensity = 3f;

            spawnScale = 0f;
            // Invisible until Update grows spawnScale.
            transform.localScale = Vector3.zero;
            Util.PlaySound("Play_huntress_shift_end", gameObject);
        }

        // A tinted private copy of the rapier's material, so the shared asset is never touched.
        static Material GetMaterial()
        {
            if (material) return material;
            material = new Material(RapierModel.GetMaterial());
            // If setting any property throws, the material is still cached and returned with
            // whatever was applied before the failure.
            try
            {
                material.SetColor("_Color", new Color(0.4f, 0.8f, 0.45f, 1f));
                material.SetColor("_EmColor", new Color(0.3f, 1f, 0.35f));
                material.SetFloat("_EmPower", 2.5f);
                material.EnableKeyword("_EMISSION");
            }
            catch { }
            return material;
        }

        // Vanishes in a puff of the blink effect.
        public void Dismiss()
        {
            if (dismissing) return;
            dismissing = true;
            if (MistyStep.blinkEffect)
                EffectManager.SpawnEffect(MistyStep.blinkEffect, new EffectData { origin = transform.position, rotation = Quaternion.identity }, false);
            Destroy(gameObject);
        }

        Vector3 HoverPoint()
        {
            // Without an owner the blade simply stays where it is.
            if (!owner) return transform.position;
            // Circle slowly above the owner with a gentle bob.
            float orbit = Time.time * 0.8f;
            float bob = 0.4f * Mathf.Sin(Time.time * 2.2f);
            // Radius 5 at 0.8 rad/s, one lap about every 7.9 s; height 3.5 ± 0.4 with a bob period
            // near 2.9 s. Time.time keeps the pattern independent of when the blade spawned.
            return owner.corePosition + new Vector3(Mathf.Cos(orbit), 0f, Mathf.Sin(orbit)) * 5f + Vector3.up * (3.5f + bob);
        }

        void Update()
        {
            if (!owner || !controller)
            {
                Destroy(gameObject);
                return;
            }

            spawnScale = Mathf.MoveTowards(spawnScale, 1f, Time.deltaTime * 4f);
            transform.localScale = Vector3.one * spawnScale;

            phaseTimer += Time.deltaTime;
            strikeTimer -= Time.deltaTime;

            switch (phase)
            {
                case Phase.Hover:
                    retargetTimer -= Time.deltaTime;
                    // Re-searches every 0.5 s even when the target is still valid, so a closer or
                    // newly hexed enemy can take over mid-hover.
                    if (retargetTimer <= 0f || !TargetValid(target))
                    {
                        target = FindTarget();
                        retargetTimer = 0.5f;
                    }

                    Vector3 point;
                    if (target)
                    {
                        // Hang above the target, drifting around it.
                        float drift = Time.time * 1.3f;
                        point = target.transform.position + Vector3.up * 5f + new Vector3(Mathf.Cos(drift), 0f, Mathf.Sin(drift)) * 2f;
                    }
                    else point = HoverPoint();

                    // Speed is capped at 32 units per second.
                    transform.position = Vector3.SmoothDamp(transform.position, point, ref velocity, returnTime, 32f);
                    // Point down at what it intends to fall on - the target if it has one,
                    // the way it is drifting if it doesn't.
                    Vector3 fallDir = target ? (target.transform.position - transform.position) : (velocity.sqrMagnitude > 4f ? velocity : Vector3.down);
                    if (fallDir.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(fallDir.normalized, Vector3.up), 1f - Mathf.Exp(-8f * Time.deltaTime));

                    // Strikes only once within 4 units (squared 16) of the hover point. Example:
                    // an interval of 1 with attack speed 2 gives 0.5 s; attack speed is floored at
                    // 0.1, so the wait never exceeds ten intervals.
                    if (target && strikeTimer <= 0f && (transform.position - point).sqrMagnitude < 16f)
                    {
                        strikeTimer = HexcasterStaticValues.patronStrikeInterval / Mathf.Max(0.1f, owner.attackSpeed);
                        // Captured once, so the dive lands where the target stood when it began,
                        // even if it moves.
                        strikePoint = target.transform.position;
                        StartPhase(Phase.Dive);
                    }
                    break;

                case Phase.Dive:
                    float t = Mathf.Clamp01(phaseTimer / diveTime);
                    transform.position = Vector3.Lerp(phaseStart, strikePoint, t * t); // accelerates into the thing
                    Vector3 diveDir = strikePoint - phaseStart;
                    if (diveDir.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.LookRotation(diveDir.normalized);
                    if (t >= 1f)
                    {
                        // Every copy animates the dive, but only the server deals damage.
                        if (NetworkServer.active) controller.PatronStrike(strikePoint);
                        recoverPoint = strikePoint + Vector3.up * 5f;
                        velocity = Vector3.zero;
                        StartPhase(Phase.Return);
                    }
                    break;

                case Phase.Return:
                    float u = Mathf.Clamp01(phaseTimer / returnTime);
                    // Ease out: at u = 0.5 the blade has covered 75% of the climb.
                    transform.position = Vector3.Lerp(phaseStart, recoverPoint, 1f - (1f - u) * (1f - u)); // ease out
                    // Slerping by a growing u means it lands exactly pointing down when the phase
                    // ends.
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Vector3.down, Vector3.forward), u);
                    if (u >= 1f)
                    {
                        target = FindTarget(); // fresh eyes after a strike
                        StartPhase(Phase.Hover);
                    }
                    break;
            }

            // Trails during dives and returns, and while hovering faster than 10 units per second.
            if (trail) trail.emitting = phase != Phase.Hover || velocity.sqrMagnitude > 100f;
            if (glow) glow.intensity = phase == Phase.Hover ? 3f : 6f;
        }

        bool TargetValid(HurtBox hb)
        {
            if (!hb || !hb.healthComponent || !hb.healthComponent.alive) return false;
            // Range is measured from the owner, not the blade; a target found within patronRange
            // stays valid until 5 units beyond it.
            float maxRange = HexcasterStaticValues.patronRange + 5f; // a little leeway past the initial search
            return (hb.transform.position - owner.corePosition).sqrMagnitude < maxRange * maxRange;
        }

        void StartPhase(Phase next)
        {
            phase = next;
            phaseTimer = 0f;
            phaseStart = transform.position;
            if (next == Phase.Dive) Util.PlaySound("HenrySwordSwing", gameObject);
        }

        HurtBox FindTarget()
        {
            // With a 180° angle the up direction filters nothing, so this is a sphere around the
            // owner, ignoring line of sight.
            var search = new BullseyeSearch
            {
                searchOrigin = owner.corePosition,
                searchDirection = Vector3.up,
                maxDistanceFilter = HexcasterStaticValues.patronRange,
                maxAngleFilter = 180f,
                teamMaskFilter = TeamMask.GetEnemyTeams(owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player),
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false
            };
            search.RefreshCandidates();

            HurtBox best = null, bestHexed = null;
            float bestDist = float.MaxValue, bestHexedDist = float.MaxValue;
            foreach (var hb in search.GetResults())
            {
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive || !hb.healthComponent.body) continue;
                // Ranking uses distance from the blade rather than the owner.
                float dist = (hb.transform.position - transform.position).sqrMagnitude;
                if (hb.healthComponent.body.HasBuff(HexcasterBuffs.hexDebuff))
                {
                    if (dist < bestHexedDist) { bestHexedDist = dist; bestHexed = hb; }
                }
                else if (dist < bestDist)
                {
                    bestDist = dist;
                    best = hb;
                }
            }
            // Any hexed enemy wins over every unhexed one, however much farther it is.
            return bestHexed ? bestHexed : best;
        }
    }
}
