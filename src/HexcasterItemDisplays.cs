/*
 * Converts the stock CommandoBody's item display rules into rules for Hexcaster's model, and
 * builds a ragdoll for his skeleton. SetItemDisplayRules measures both skeletons into one Frame
 * each and derives width and torso ratios from them. It then runs every ParentedPrefab rule
 * through Convert. Convert takes the item into root space, moves it according to whether its bone
 * is a limb, an extremity, the head or the torso, and converts it back into the local space of the
 * matching Hexcaster bone. HexcasterRagdoll.Build is separate: it adds colliders, rigidbodies and
 * joints to named bones and gives them to a RagdollController.
 */
using System;
using System.Collections.Generic;
using HexcasterMod.Modules;
using HexcasterMod.Modules.Characters;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace HexcasterMod.Survivors.Hexcaster
{
    public class HexcasterItemDisplays : ItemDisplaysBase
    {
        /// <summary>
        /// Must be assigned before SetItemDisplayRules runs. Every target position and bone lookup
        /// reads this model and its ChildLocator, and without it no rules are added at all.
        /// </summary>
        public static CharacterModel model;
        public const string sourceBody = "CommandoBody";

        /// <summary>
        /// Offsets across the chest depth are stretched by this factor around the target's chest z,
        /// so an item 0.1 in front of Commando's chest sits 0.175 in front of Hexcaster's.
        /// </summary>
        private const float chestDepthRatio = 1.75f;
        /// <summary>
        /// Scales the offset across a limb and each limb or extremity item's size. For Gun and
        /// Muzzle markers the offset uses 0.35 instead.
        /// </summary>
        private const float limbThicknessRatio = 1.35f;
        /// <summary>
        /// Scales both the offset from the head bone and the item size for rules parented to Head.
        /// </summary>
        private const float headRatio = 1.2f;

        private Frame sf, tf; //source (CommandoBody) and target (Hexcaster) landmark heights
        /// <summary>
        /// Set once per SetItemDisplayRules call from the two Frames. MapTorso and the torso branch
        /// of Convert read them, so they must be set before any rule is converted.
        /// </summary>
        private float widthRatio, torsoRatio;

        protected override void SetItemDisplayRules(List<ItemDisplayRuleSet.KeyAssetRuleGroup> itemDisplayRules)
        {
            try
            {
                // Everything below needs the target's ChildLocator. Without a model the method
                // logs and returns before adding anything.
                if (!model) { Log.Error("Item displays: Hexcaster's model wasn't set"); return; }
                GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                // Any of the reads in this chain can throw if Commando's prefab lacks a component.
                // The outer catch then logs it, and any rule groups already added stay in the
                // list.
                CharacterModel sm = commando ? commando.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>() : null;
                ItemDisplayRuleSet sr = sm ? sm.itemDisplayRuleSet : null;
                ChildLocator sl = sm ? sm.GetComponent<ChildLocator>() : null;
                ChildLocator tl = model.GetComponent<ChildLocator>();
                if (!sr || !sl || !tl) { Log.Error("Item displays: couldn't read CommandoBody's displays"); return; }

                sf = new Frame(sl, sm.transform);
                tf = new Frame(tl, model.transform);
                // Shoulder width ratio. For example, target upper arms 0.3 apart (half 0.15)
                // against source arms 0.2 apart (half 0.1) give 1.5.
                widthRatio = tf.halfWidth / sf.halfWidth;
                // Pelvis-to-shoulder height ratio. The source span is floored at 0.01 so a flat or
                // missing source skeleton cannot divide by zero.
                torsoRatio = (tf.shoulder - tf.pelvis) / Mathf.Max(0.01f, sf.shoulder - sf.pelvis);

                // These landmark positions are only logged, in each model's root space, with "-"
                // for a bone that is missing. They do not affect the conversion.
                string[] landmarks = { "Base", "Pelvis", "Stomach", "Chest", "Head", "UpperArmL", "UpperArmR", "LowerArmL", "HandL", "ThighL", "CalfL", "FootL" };
                foreach (string k in landmarks)
                {
                    Transform s = sl.FindChild(k), t = tl.FindChild(k);
                    Log.Debug($"Item displays landmark {k}: src {(s ? sm.transform.InverseTransformPoint(s.position).ToString("F3") : "-")} tgt {(t ? model.transform.InverseTransformPoint(t.position).ToString("F3") : "-")} ({(t ? t.name : "-")})");
                }

                int converted = 0;
                foreach (ItemDisplayRuleSet.KeyAssetRuleGroup k in sr.keyAssetRuleGroups)
                {
                    ItemDisplayRuleSet.KeyAssetRuleGroup g = k;
                    ItemDisplayRule[] rules = g.displayRuleGroup.rules;
                    // Groups with no rules are skipped entirely, so Hexcaster gets no entry for
                    // those items.
                    if (rules == null || rules.Length == 0) continue;
                    ItemDisplayRule[] newRules = new ItemDisplayRule[rules.Length];
                    for (int i = 0; i < rules.Length; i++) newRules[i] = Convert(rules[i], sl, tl, sm.transform, model.transform);
                    // The new group keeps the same key asset and address, so the same item or
                    // equipment shows up, with every rule converted one to one.
                    itemDisplayRules.Add(new ItemDisplayRuleSet.KeyAssetRuleGroup { keyAsset = g.keyAsset, keyAssetAddress = g.keyAssetAddress, displayRuleGroup = new DisplayRuleGroup { rules = newRules } });
                    converted++;
                }
                Log.Info($"Item displays: converted {converted} item/equipment displays from {sourceBody} (width x{widthRatio:0.00}, torso x{torsoRatio:0.00})");
            }
            catch (Exception e) { Log.Error("Item displays failed: " + e); }
        }

        /// <summary>
        /// Maps a Commando child name to a Hexcaster bone when Hexcaster has no bone of that name.
        /// TargetName falls back to Chest if the substitute is missing too.
        /// </summary>
        private static readonly Dictionary<string, string> substitutes = new Dictionary<string, string> //bone names commando's skeleton uses that hex's doesn't
        {
            { "GunL", "HandL" }, { "GunR", "HandR" }, { "MuzzleLeft", "HandL" }, { "MuzzleRight", "HandR" },
            { "Stomach", "Stomach" }, { "Pelvis", "Pelvis" }, { "Base", "Base" },
        };
        /// <summary>
        /// Each limb bone paired with the next bone down the chain. Convert uses the pair to
        /// measure the limb's direction and length in both skeletons.
        /// </summary>
        private static readonly Dictionary<string, string> limbNext = new Dictionary<string, string>
        {
            { "UpperArmL", "LowerArmL" }, { "LowerArmL", "HandL" }, { "UpperArmR", "LowerArmR" }, { "LowerArmR", "HandR" },
            { "ThighL", "CalfL" }, { "CalfL", "FootL" }, { "ThighR", "CalfR" }, { "CalfR", "FootR" },
        };
        /// <summary>
        /// Bones whose items are placed relative to the bone itself, without the limb direction.
        /// Gun and Muzzle entries are treated as markers with a smaller offset.
        /// </summary>
        private static readonly HashSet<string> extremities = new HashSet<string> { "HandL", "HandR", "FootL", "FootR", "GunL", "GunR", "MuzzleLeft", "MuzzleRight" };
        /// <summary>
        /// Heights and widths of one skeleton, in its model root's space, used as landmarks for the
        /// torso mapping.
        /// </summary>
        private class Frame
        {
            public float foot, pelvis, shoulder, halfWidth, chestZ;
            public Frame(ChildLocator l, Transform root)
            {
                // Reads a named child's position in root space. A bone that can't be found reads
                // as Vector3.zero, so a missing landmark silently becomes the origin.
                static Vector3 ci(string n, in (ChildLocator l, Transform root) a) { Transform t = a.l.FindChild(n); return t ? a.root.InverseTransformPoint(t.position) : Vector3.zero; }
                (ChildLocator l, Transform root) ctx = (l, root);
                // The lower of the two feet is taken as the floor line.
                foot = Mathf.Min(ci("FootL", ctx).y, ci("FootR", ctx).y);
                pelvis = ci("Pelvis", ctx).y;
                Vector3 l2 = ci("UpperArmL", ctx), r2 = ci("UpperArmR", ctx);
                shoulder = (l2.y + r2.y) * 0.5f;
                // Half the horizontal distance between the upper arms, floored at 0.01 so
                // widthRatio never divides by zero.
                halfWidth = Mathf.Max(0.01f, Mathf.Abs(l2.x - r2.x) * 0.5f);
                chestZ = ci("Chest", ctx).z;
            }
        }

        //chest items follow the torso, limb items follow their limb, head items scale with the head
        private Vector3 MapTorso(Vector3 p) => new Vector3(p.x * widthRatio,
            p.y <= sf.pelvis ? tf.pelvis + (p.y - sf.pelvis) * (tf.pelvis - tf.foot) / Mathf.Max(0.01f, sf.pelvis - sf.foot)
                : p.y <= sf.shoulder ? tf.pelvis + (p.y - sf.pelvis) * torsoRatio
                : tf.shoulder + (p.y - sf.shoulder) * torsoRatio,
            tf.chestZ + (p.z - sf.chestZ) * chestDepthRatio);

        /// <summary>
        /// Non-parented rules, such as limb masks, pass through unchanged. A rule whose bone is
        /// missing on either side only gets its child name moved. All others are re-placed in
        /// target bone space.
        /// </summary>
        private ItemDisplayRule Convert(ItemDisplayRule r, ChildLocator sl, ChildLocator tl, Transform srcRoot, Transform tgtRoot)
        {
            if (r.ruleType != ItemDisplayRuleType.ParentedPrefab) return r;
            string target = TargetName(r.childName, tl);
            Transform s = sl.FindChild(r.childName), t = tl.FindChild(target);
            if (!s || !t) { r.childName = target; return r; }

            // The item's position and rotation are taken relative to Commando's root, and its
            // scale includes the bone's world scale. This lets the item be moved independently of
            // how either skeleton's bones are oriented or scaled.
            Vector3 w = srcRoot.InverseTransformPoint(s.TransformPoint(r.localPos)); // root space
            Quaternion rot = Quaternion.Inverse(srcRoot.rotation) * (s.rotation * Quaternion.Euler(r.localAngles));
            Vector3 scl = Vector3.Scale(r.localScale, s.lossyScale);

            Vector3 p; float scale;
            // The limb branch needs the next bone in both skeletons. Otherwise a limb item falls
            // through to the extremity, head or torso branch.
            if (limbNext.TryGetValue(r.childName, out string next) && sl.FindChild(next) && tl.FindChild(next))
            {
                //follow the limb: turn with its direction, stretch with its length and thicken with his build
                Vector3 sp = srcRoot.InverseTransformPoint(s.position), sn = srcRoot.InverseTransformPoint(sl.FindChild(next).position);
                Vector3 tp = tgtRoot.InverseTransformPoint(t.position), tn = tgtRoot.InverseTransformPoint(tl.FindChild(next).position);
                Vector3 sd = sn - sp, td = tn - tp;
                // For example, a source limb 0.3 long and a target limb 0.36 long give 1.2. The
                // source length is floored at 0.001.
                float lengthRatio = td.magnitude / Mathf.Max(0.001f, sd.magnitude);
                // Turns the source limb direction onto the target's. Near-zero directions skip the
                // turn rather than produce an undefined rotation.
                Quaternion turn = sd.sqrMagnitude > 1e-6f && td.sqrMagnitude > 1e-6f ? Quaternion.FromToRotation(sd, td) : Quaternion.identity;
                Vector3 e = w - sp;
                Vector3 dir = sd.normalized; //down the limb
                Vector3 along = dir * Vector3.Dot(e, dir); //the part of the offset along the limb, scaled with its length
                // The offset along the limb stretches with the limb's length, and the offset
                // across it thickens. For example, 0.1 along and 0.05 across with lengthRatio 1.2
                // becomes 0.12 along and 0.0675 across, then is turned and added to the target
                // bone position.
                p = tp + turn * (along * lengthRatio + (e - along) * limbThicknessRatio);
                rot = turn * rot;
                scale = limbThicknessRatio;
            }
            else if (extremities.Contains(r.childName))
            {
                Vector3 sh = srcRoot.InverseTransformPoint(s.position);
                Vector3 th = tgtRoot.InverseTransformPoint(t.position);
                bool marker = r.childName.StartsWith("Gun") || r.childName.StartsWith("Muzzle");
                // Here t is the target bone chosen by TargetName, so a GunL item is offset from
                // Hexcaster's HandL. Marker offsets shrink to 0.35 of Commando's, and hand and
                // foot offsets grow by limbThicknessRatio.
                p = th + (w - sh) * (marker ? 0.35f : limbThicknessRatio);
                scale = limbThicknessRatio;
            }
            else if (r.childName == "Head")
            {
                Vector3 sh = srcRoot.InverseTransformPoint(s.position);
                //position his, offset from his head, scaled with his head
                p = tgtRoot.InverseTransformPoint(t.position) + (w - sh) * headRatio;
                scale = headRatio;
            }
            else
            {
                // The torso branch keeps the rotation relative to the root unchanged and moves
                // only the position.
                p = MapTorso(w);
                // Torso items are sized by the mean of the two ratios. For example, 1.1 and 1.3
                // give 1.2.
                scale = (widthRatio + torsoRatio) * 0.5f;
            }

            Vector3 wp = tgtRoot.TransformPoint(p);
            Quaternion wr = tgtRoot.rotation * rot;
            Vector3 ts = t.lossyScale;

            r.childName = target;
            // The result goes back to world space through Hexcaster's root and then into the
            // target bone's local space, because display rules are stored relative to their parent
            // bone.
            r.localPos = t.InverseTransformPoint(wp);
            r.localAngles = (Quaternion.Inverse(t.rotation) * wr).eulerAngles;
            // The scale is divided by the target bone's world scale so the item's world size comes
            // out as Commando's size times the branch scale. Safe keeps a near-zero bone scale
            // from dividing by zero.
            r.localScale = new Vector3(scl.x * scale / Safe(ts.x), scl.y * scale / Safe(ts.y), scl.z * scale / Safe(ts.z));
            return r;
        }

        /// <summary>
        /// Resolves the Hexcaster bone to parent to. An empty name gives Chest, an existing
        /// same-named bone is kept, a substitute is used if present, and anything else goes to
        /// Chest.
        /// </summary>
        private static string TargetName(string sourceName, ChildLocator tl)
        {
            if (string.IsNullOrEmpty(sourceName)) return "Chest";
            if (tl.FindChild(sourceName)) return sourceName;
            return substitutes.TryGetValue(sourceName, out string sub) && tl.FindChild(sub) ? sub : "Chest";
        }

        /// <summary>
        /// Replaces magnitudes below 1e-5 with 1 so the value can be used as a divisor.
        /// </summary>
        private static float Safe(float v) => Mathf.Abs(v) < 1e-5f ? 1f : v;
    }

    public static class HexcasterRagdoll
    {
        //capsules along his limbs and spine (toward gives the bone they point at) plus a head sphere
        public static void Build(GameObject model)
        {
            // Leaves the model alone if it already has a RagdollController, so a second call adds
            // no duplicate colliders or bodies.
            if (!model || model.GetComponent<RagdollController>()) return;
            try
            {
                Transform Find(string name) => FindDeep(model.transform, name);
                Transform head = Find("Head"), foot = Find("LeftFoot"), hips = Find("Hips");
                if (!head || !foot || !hips) { Log.Warning("Ragdoll: couldn't find his skeleton"); return; }
                // Collider sizes are scaled by the model's head-to-foot height, floored at 0.5.
                // For example, a head 1.8 above the foot gives a girth of 2.07.
                float girth = Mathf.Max(0.5f, (head.position.y - foot.position.y) * 1.15f);

                //borrow Commando's bone physic material
                PhysicMaterial material = null;
                try
                {
                    // Errors while borrowing the material are swallowed. The colliders then keep
                    // their default material.
                    RagdollController cr = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody").GetComponentInChildren<RagdollController>();
                    Collider pc = cr ? cr.bones[1].GetComponent<Collider>() : null;
                    if (pc) material = pc.sharedMaterial;
                }
                catch { }
                List<Transform> bones = new List<Transform>();
                Dictionary<string, Rigidbody> bodies = new Dictionary<string, Rigidbody>();
                // The parts are built in order, and a joint is added only when its parent's
                // Rigidbody already exists. A parent must therefore come before its children, and
                // a child whose parent bone was not found gets a body but no joint.
                foreach (Part p in parts)
                {
                    Transform b = Find(p.bone);
                    if (!b) continue;
                    float scale = Mathf.Max(1e-5f, Mathf.Abs(b.lossyScale.x));
                    // The world-space radius is divided by the bone's x scale, because collider
                    // sizes are in the bone's local units. For example, Hips at 0.085 × 2.07 ≈
                    // 0.176 on a bone scaled 0.01 gives a local radius of about 17.6.
                    float radius = p.radius * girth / scale;
                    //colliders start disabled, the ragdoll enables them
                    Collider c;
                    Transform tt = p.toward != null ? Find(p.toward) : null;
                    if (tt)
                    {
                        Vector3 t = b.InverseTransformPoint(tt.position);
                        CapsuleCollider cap = b.gameObject.AddComponent<CapsuleCollider>();
                        Vector3 a = new Vector3(Mathf.Abs(t.x), Mathf.Abs(t.y), Mathf.Abs(t.z));
                        // The capsule lies along the local axis where the offset to the next bone
                        // is largest. For example, an offset of (0.02, 0.3, -0.01) picks y, which
                        // is 1.
                        cap.direction = a.x >= a.y && a.x >= a.z ? 0 : a.y >= a.z ? 1 : 2;
                        cap.center = t * 0.5f;
                        cap.radius = radius;
                        // The capsule spans from this bone to the next, with half a radius extra
                        // at each end.
                        cap.height = t.magnitude + radius;
                        c = cap;
                    }
                    else
                    {
                        SphereCollider s = b.gameObject.AddComponent<SphereCollider>();
                        // With no next bone, as for the head, a sphere is centred 0.8 world radii
                        // above the bone.
                        s.center = b.InverseTransformPoint(b.position + Vector3.up * p.radius * girth * 0.8f);
                        s.radius = radius;
                        c = s;
                    }
                    if (material) c.sharedMaterial = material;
                    c.enabled = false;
                    Rigidbody rb = b.gameObject.AddComponent<Rigidbody>();
                    rb.mass = p.mass;
                    // The bodies start kinematic with their colliders off, so they follow the
                    // animation until the RagdollController takes over.
                    rb.isKinematic = true;
                    rb.interpolation = RigidbodyInterpolation.None;
                    bodies[p.bone] = rb;
                    if (p.parent != null && bodies.TryGetValue(p.parent, out Rigidbody parent))
                    {
                        CharacterJoint j = b.gameObject.AddComponent<CharacterJoint>();
                        j.connectedBody = parent;
                        j.enableProjection = true;
                        j.lowTwistLimit = new SoftJointLimit { limit = -35 };
                        j.highTwistLimit = new SoftJointLimit { limit = 35 };
                        j.swing1Limit = new SoftJointLimit { limit = 45 };
                        j.swing2Limit = new SoftJointLimit { limit = 45 };
                    }
                    b.gameObject.layer = LayerIndex.ragdoll.intVal;
                    bones.Add(b);
                }
                // With fewer than six bones found, no RagdollController is added and the model is
                // left without a ragdoll.
                if (bones.Count < 6) { Log.Warning($"Ragdoll: only found {bones.Count} bones, leaving him without one"); return; }

                RagdollController rdc = model.AddComponent<RagdollController>();
                rdc.bones = bones.ToArray();
                AimAnimator aim = model.GetComponent<AimAnimator>();
                // AimAnimator, if present, is handed to the controller as the only component to
                // disable when the ragdoll starts.
                rdc.componentsToDisableOnRagdoll = aim ? new MonoBehaviour[] { aim } : new MonoBehaviour[0];
            }
            catch (Exception e) { Log.Warning("Ragdoll setup failed: " + e.Message); }
        }

        /// <summary>
        /// Depth-first search that checks the root first and returns the first transform with an
        /// exactly matching name, or null.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            foreach (Transform t in root) { Transform r = FindDeep(t, name); if (r) return r; }
            return null;
        }

        /// <summary>
        /// One ragdoll bone, its optional next bone for the capsule axis, its optional joint
        /// parent, its radius as a fraction of girth, and its mass.
        /// </summary>
        private struct Part { public string bone, toward, parent; public float radius, mass;
            public Part(string bone, string toward, string parent, float radius, float mass) { this.bone = bone; this.toward = toward; this.parent = parent; this.radius = radius; this.mass = mass; } }
        private static readonly Part[] parts = {
            new Part("Hips", "Spine1", null, 0.085f, 12f), new Part("Spine1", "Neck", "Hips", 0.095f, 10f), new Part("Head", null, "Spine1", 0.075f, 4f),
            new Part("LeftUpLeg", "LeftLeg", "Hips", 0.05f, 5f), new Part("LeftLeg", "LeftFoot", "LeftUpLeg", 0.042f, 3f),
            new Part("RightUpLeg", "RightLeg", "Hips", 0.05f, 5f), new Part("RightLeg", "RightFoot", "RightUpLeg", 0.042f, 3f),
            new Part("LeftArm", "LeftForeArm", "Spine1", 0.038f, 2.5f), new Part("LeftForeArm", "LeftHand", "LeftArm", 0.034f, 2f),
            new Part("RightArm", "RightForeArm", "Spine1", 0.038f, 2.5f), new Part("RightForeArm", "RightHand", "RightArm", 0.034f, 2f) };
    }
}
