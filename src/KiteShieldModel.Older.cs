/*
 * Builds a kite shield from procedural meshes on each lower arm of a model. Attach looks up the
 * arm and hand bones through the model's ChildLocator and calls AttachOne once per side. AttachOne
 * sizes and places a parent object from the forearm length, then stacks three extruded layers
 * under it: body, inset face and eye. MakePart turns each outline from Outline or Diamond into a
 * mesh via Extrude. Materials are built once from the HGStandard shader and kept in static fields
 * shared by every shield.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster
{
    /// <summary>
    /// A kite shield modelled with real 3D volume: an outline is extruded and bowed outward,
    /// then attached as a child of the lower-arm bone so it follows the arm.
    /// </summary>
    public static class KiteShieldModel
    {
        /// <summary>
        /// Each name is both the shield object's name and the child AttachOne looks for under the
        /// forearm to avoid adding a second shield.
        /// </summary>
        public const string leftName = "HexbreakerShieldL";
        public const string rightName = "HexbreakerShieldR";

        static Material bodyMat;
        static Material faceMat;
        static Material glowMat;

        /// <summary>Attaches a hidden shield to each lower arm of the model.</summary>
        public static void Attach(GameObject model)
        {
            var locator = model.GetComponent<ChildLocator>();
            if (!locator)
            {
                return;
            }
            AttachOne(model.transform, locator.FindChild("LowerArmL"), locator.FindChild("HandL"), leftName);
            AttachOne(model.transform, locator.FindChild("LowerArmR"), locator.FindChild("HandR"), rightName);
        }

        static void AttachOne(Transform root, Transform forearm, Transform hand, string name)
        {
            // Calling Attach twice on the same model keeps the existing shield instead of adding
            // another, because the forearm already has a child with that name.
            if (!forearm || !hand || forearm.Find(name))
            {
                return;
            }
            var grip = hand.position - forearm.position;
            var length = grip.magnitude;
            if (length < 1e-4f)
            {
                return;
            }
            grip /= length;
            // The shield faces along the part of the model's up axis that is square to the arm; if
            // the arm runs along that axis the projection is near zero, so the model's forward
            // axis is used.
            var normal = Vector3.ProjectOnPlane(root.up, grip);
            if (normal.sqrMagnitude < 1e-4f)
            {
                normal = Vector3.ProjectOnPlane(root.forward, grip);
            }
            normal.Normalize();

            // Sizes follow the forearm length: a forearm 0.5 long gives a body 1.6 tall and 0.95
            // wide.
            var bodyHeight = length * 3.2f;
            var bodyWidth = length * 1.9f;
            var part = new GameObject(name);
            part.transform.SetParent(forearm, false);
            // Placed 45% of the way down the forearm and raised off it by 30% of its length along
            // the facing direction.
            part.transform.position = forearm.position + grip * (length * 0.45f) + normal * (length * 0.30f);
            // Local +z points along the facing normal and local +y along the arm, matching the
            // meshes, whose outlines lie in XY and are extruded along z.
            part.transform.rotation = Quaternion.LookRotation(normal, grip);
            var forearmScale = forearm.lossyScale;
            // Inverting the forearm's world scale keeps the shield's sizes in world units whatever
            // the bone scaling; Safe keeps a near-zero scale from dividing to infinity.
            part.transform.localScale = new Vector3(1f / Safe(forearmScale.x), 1f / Safe(forearmScale.y), 1f / Safe(forearmScale.z));
            var bowReference = bodyWidth * 0.5f;
            var full = Outline(bodyWidth, bodyHeight, 1f);

            // Layers stack outward in units of forearm length: the body spans z ±0.06, the face
            // 0.06 to 0.08 and the eye 0.08 to 0.10. All share one bow reference, so each curves
            // like the body and sits flush on the layer below.
            MakePart(part.transform, "Body", full, length * 0.12f, 0f, BodyMaterial(), bowReference);
            MakePart(part.transform, "Face", Outline(bodyWidth, bodyHeight, 0.8f),
                     length * 0.02f, length * 0.07f, FaceMaterial(), bowReference);
            MakePart(part.transform, "Eye", Diamond(bodyWidth * 0.16f, bodyHeight * 0.13f),
                     length * 0.02f, length * 0.09f, GlowMaterial(), bowReference);
            // The finished shield is left inactive, so it is not drawn until something activates
            // it.
            part.SetActive(false);
        }

        static float Safe(float v) => Mathf.Abs(v) < 1e-5f ? 1f : v;

        /// <summary>
        /// Kite outline: a pointed bottom, angled lower sides and a rounded top, mirrored
        /// about the vertical axis and scaled by k.
        /// </summary>
        static List<Vector2> Outline(float width, float height, float k)
        {
            // a is the half-width and b the full height; the points run from -0.62b at the tip to
            // 0.38b at the top of the arc, a span of exactly b.
            var a = width * 0.5f * k;
            var b = height * k;
            var rim = new List<Vector2> {
                new Vector2(0f, -0.62f * b), new Vector2(0.55f * a, -0.2f * b), new Vector2(0.98f * a, 0.12f * b),
                new Vector2(a, 0.25f * b)
            };
            // The arc starts at step 1 (15 degrees) because step 0 would repeat the point (a,
            // 0.25b) already in the list; step 6 ends at the top centre.
            for (int i = 1; i <= 6; i++)
            {
                var angle = Mathf.Lerp(0f, 90f, i / 6f) * Mathf.Deg2Rad;
                rim.Add(new Vector2(Mathf.Cos(angle) * a, b * 0.25f + Mathf.Sin(angle) * b * 0.13f));
            }
            // Mirrors indices 8 down to 1 of the 10 right-hand points and skips the bottom tip and
            // top point, which lie on the axis. The closed outline has 18 points running
            // counter-clockwise.
            for (int i = rim.Count - 2; i >= 1; i--)
            {
                rim.Add(new Vector2(-rim[i].x, rim[i].y));
            }
            return rim;
        }

        /// <summary>
        /// w and h are half-sizes, so the eye is 0.32 of the body width wide and 0.26 of its height
        /// tall.
        /// </summary>
        static List<Vector2> Diamond(float w, float h) => new List<Vector2> {
            new Vector2(0f, -h), new Vector2(w, 0f), new Vector2(0f, h), new Vector2(-w, 0f)
        };

        static void MakePart(Transform parent, string name, List<Vector2> outline, float thickness,
                             float offset, Material material, float bowRef)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            var filter = part.AddComponent<MeshFilter>();
            filter.sharedMesh = Extrude(outline, thickness, offset, bowRef);
            var rend = part.AddComponent<MeshRenderer>();
            rend.sharedMaterial = material;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        // recipe: (1 - (x/maxX)^2) * (maxX * bulge), applied independently per face plane.
        static Mesh Extrude(List<Vector2> outline, float thickness, float offset, float bowRef)
        {
            var maxX = Mathf.Max(0.001f, bowRef);
            var verts = new List<Vector3>();
            var tris = new List<int>();
            int n = outline.Count;
            System.Func<Vector2, float, Vector3> face = (p, z) =>
            {
                // Bow is zero at x = ±maxX and 0.18·maxX at the centre; for a body 0.95 wide, maxX
                // is 0.475 and the middle rises about 0.086. Both faces get the same bow, so the
                // thickness stays constant.
                var bow = (1f - (p.x / maxX) * (p.x / maxX)) * maxX * 0.18f;
                return new Vector3(p.x, p.y, z + offset + bow);
            };
            var center = Vector2.zero;
            foreach (var p in outline)
            {
                center += p;
            }
            center /= n;
            for (int side = 0; side < 2; side++)
            {
                float z = side == 0 ? thickness * 0.5f : -thickness * 0.5f;
                int start = verts.Count;
                verts.Add(face(center, z));
                foreach (var p in outline)
                {
                    verts.Add(face(p, z));
                }
                for (int i = 0; i < n; i++)
                {
                    int a = start + 1 + i;
                    int b = start + 1 + (i + 1) % n;
                    if (side == 0)
                    {
                        tris.Add(start); tris.Add(a); tris.Add(b);
                    }
                    else
                    {
                        tris.Add(start); tris.Add(b); tris.Add(a);
                    }
                }
            }
            // Each wall quad gets four new vertices instead of reusing cap vertices, so
            // RecalculateNormals gives a sharp rim rather than averaging cap and wall normals. For
            // the 18-point kite that is 38 cap vertices, 72 wall vertices and 72 triangles.
            for (int i = 0; i < n; i++)
            {
                var p0 = outline[i];
                var p1 = outline[(i + 1) % n];
                int i0 = verts.Count;
                verts.Add(face(p0, thickness * 0.5f));
                verts.Add(face(p1, thickness * 0.5f));
                verts.Add(face(p1, -thickness * 0.5f));
                verts.Add(face(p0, -thickness * 0.5f));
                tris.Add(i0); tris.Add(i0 + 2); tris.Add(i0 + 1);
                tris.Add(i0); tris.Add(i0 + 3); tris.Add(i0 + 2);
            }
            var mesh = new Mesh { name = "HexbreakerKiteShield" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Material Make(string name, Color color, float smoothness, Color emission, float emPower)
        {
            var material = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion());
            material.name = name;
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", smoothness);
            }
            if (material.HasProperty("_SpecularStrength"))
            {
                material.SetFloat("_SpecularStrength", 0.4f);
            }
            if (emPower > 0f)
            {
                if (material.HasProperty("_EmColor"))
                {
                    material.SetColor("_EmColor", emission);
                }
                if (material.HasProperty("_EmPower"))
                {
                    material.SetFloat("_EmPower", emPower);
                }
            }
            return material;
        }

        static Material BodyMaterial()
        {
            // Unity's object truth test is false for a destroyed material as well as for null, so
            // a destroyed cached material is rebuilt on the next call.
            return bodyMat ? bodyMat : bodyMat = Make("matHexbreakerShieldBody",
                new Color(0.18f, 0.16f, 0.23f), 0.5f, Color.black, 0f);
        }

        static Material FaceMaterial()
        {
            return faceMat ? faceMat : faceMat = Make("matHexbreakerShieldFace",
                new Color(0.29f, 0.2f, 0.47f), 0.35f, Color.black, 0f);
        }

        static Material GlowMaterial()
        {
            return glowMat ? glowMat : glowMat = Make("matHexbreakerShieldEye",
                new Color(0.5f, 1f, 0.55f), 0.2f,
                new Color(0.30f, 1f, 0.35f), 3f);
        }
    }
} // namespace HexcasterMod.Survivors.Hexcaster
