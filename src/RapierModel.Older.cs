/*
 * Produces the rapier's mesh and material, preferring a triangle model read from an embedded
 * binary resource and falling back to procedural geometry (blade, guard, cup, grip, pommel) when
 * that resource can't be read. LoadStaby reads the resource once and caches the outcome, so
 * GetMaterial, BuildStatic and Build all agree on which model is in use. Both paths fill a
 * MeshBuilder that emits unshared, double-sided triangles. Build then hands the result to Finish
 * to place it in the sword mesh's space and weight it. All geometry is authored in the bone's
 * local frame, with +Y running from pommel to tip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster
{
    /// <summary>
    /// Builds the rapier mesh that is bound to the sword renderer's SwordBase bone, and the
    /// material for it. The mesh's vertices are moved through that bone's inverse bind pose
    /// and fully weighted to it, so the rig animates the sword with it.
    /// Two versions of the mesh: this one for the actual rig, and a separate static one
    /// that isn't bound to any bone.
    /// </summary>
    public static class RapierModel
    {
        /// <summary>
        /// Both materials are created lazily on first request and reused afterwards.
        /// </summary>
        private static Material steelMaterial;
        private static Material stabyMaterial;
        /// <summary>
        /// Set on the first LoadStaby call so the resource is read at most once; the outcome is
        /// then remembered through whether stabyVertices is null.
        /// </summary>
        private static bool triedStaby;
        private static List<Vector3> stabyVertices;
        private static List<Vector3> stabyNormals;
        /// <summary>
        /// One byte per vertex, so indices range 0 to 255, but only the first vertex of each
        /// triangle is consulted when choosing its palette entry.
        /// </summary>
        private static List<int> stabyMaterialIndices;
        private static Color[] stabyPalette;

        // Each triangle's material index picks a texel in the palette texture, giving each
        // material its own color.

        private const float bladeStart = 0.06f;
        /// <summary>
        /// The blade runs along +Y from bladeStart to bladeEnd, and its tip then narrows to a point
        /// at tipEnd.
        /// </summary>
        private const float bladeEnd = 1.00f;
        private const float tipEnd = 1.05f;

        /// <summary>
        /// Width and thickness are interpolated linearly from these base values to the tip values
        /// along the blade.
        /// </summary>
        private const float bladeBaseHalfWidth = 0.016f;
        private const float bladeTipHalfWidth = 0.004f;
        private const float bladeBaseHalfThickness = 0.006f;
        private const float bladeTipHalfThickness = 0.002f;

        /// <summary>
        /// The quillon bar sits just below bladeStart, so it covers the blade's flat base cap.
        /// </summary>
        private const float guardY = 0.045f;
        private const float quillonHalfLength = 0.11f;
        private const float quillonHalfSize = 0.007f;

        /// <summary>
        /// The cup spans y 0.052 to 0.060, so its top meets the blade's base at 0.06.
        /// </summary>
        private const float cupY = 0.056f;
        private const float cupRadius = 0.042f;
        private const float cupHalfThickness = 0.004f;

        /// <summary>
        /// The grip's top at 0.04 tucks under the guard, leaving no visible gap.
        /// </summary>
        private const float gripBottom = -0.10f;
        private const float gripTop = 0.04f;
        private const float gripRadius = 0.013f;

        /// <summary>
        /// The pommel spans y -0.139 to -0.097, so it overlaps the bottom of the grip at -0.10.
        /// </summary>
        private const float pommelY = -0.118f;
        private const float pommelRadius = 0.021f;

        /// <summary>
        /// Returns the palette-textured material when the embedded model loaded, otherwise the
        /// plain steel material, so the result matches whichever mesh Build or BuildStatic
        /// produced.
        /// </summary>
        public static Material GetMaterial()
        {
            if (LoadStaby())
            {
                // Unity's object truth test is also false for a destroyed material, so a destroyed
                // one gets rebuilt here.
                if (stabyMaterial) return stabyMaterial;

                // One texel per palette entry in a single row. Point filtering and clamping make
                // each triangle's UV sample exactly one color, with no blending into its
                // neighbors.
                var palette = new Texture2D(stabyPalette.Length, 1, TextureFormat.RGBA32, false);
                palette.filterMode = FilterMode.Point;
                palette.wrapMode = TextureWrapMode.Clamp;
                for (int i = 0; i < stabyPalette.Length; i++) palette.SetPixel(i, 0, stabyPalette[i]);
                palette.Apply();

                // WaitForCompletion blocks the calling thread until the shader asset has loaded.
                stabyMaterial = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion());
                stabyMaterial.name = "matHexcasterStabyStaby";
                stabyMaterial.mainTexture = palette;
                SetColor(stabyMaterial, "_Color", Color.white);
                SetFloat(stabyMaterial, "_Smoothness", 0.6f);
                SetFloat(stabyMaterial, "_SpecularStrength", 0.5f);
                SetFloat(stabyMaterial, "_SpecularExponent", 8f);
                return stabyMaterial;
            }
            return GetSteelMaterial();
        }

        private static bool LoadStaby()
        {
            // Later calls skip reading and report whether the first attempt produced vertices.
            if (triedStaby) return stabyVertices != null;
            triedStaby = true;
            try
            {
                // A missing resource yields a null stream, which makes the BinaryReader
                // constructor throw. The catch below handles that case like any other read error.
                using (var stream = typeof(RapierModel).Assembly.GetManifestResourceStream("HexcasterMod.Assets.staby_staby.bin"))
                using (var reader = new System.IO.BinaryReader(stream))
                {
                    // Layout: an int32 palette count, then three floats (RGB) per entry with alpha
                    // forced to 1. After that comes an int32 vertex count, then per vertex three
                    // position floats, three normal floats and one material-index byte.
                    int paletteCount = reader.ReadInt32();
                    stabyPalette = new Color[paletteCount];
                    for (int i = 0; i < paletteCount; i++)
                        stabyPalette[i] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1f);

                    int vertexCount = reader.ReadInt32();
                    stabyVertices = new List<Vector3>(vertexCount);
                    stabyNormals = new List<Vector3>(vertexCount);
                    stabyMaterialIndices = new List<int>(vertexCount);
                    for (int i = 0; i < vertexCount; i++)
                    {
                        stabyVertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                        stabyNormals.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                        stabyMaterialIndices.Add(reader.ReadByte());
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                Log.Warning("Couldn't load the Staby Staby rapier, using the built-in one: " + e.Message);
                // Clearing the vertices makes a partly read file count as a failure, because every
                // caller checks only stabyVertices. Any palette or normals already read remain set
                // but unused.
                stabyVertices = null;
                return false;
            }
        }

        /// <summary>
        /// Untextured, light grey and glossy, used whenever the embedded model is unavailable.
        /// </summary>
        public static Material GetSteelMaterial()
        {
            if (steelMaterial) return steelMaterial;

            steelMaterial = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion());
            steelMaterial.name = "matHexcasterRapierSteel";
            SetColor(steelMaterial, "_Color", new Color(0.72f, 0.74f, 0.78f));
            SetFloat(steelMaterial, "_Smoothness", 0.85f);
            SetFloat(steelMaterial, "_SpecularStrength", 0.9f);
            SetFloat(steelMaterial, "_SpecularExponent", 12f);
            return steelMaterial;
        }

        /// <summary>
        /// For the static model, not bound to any bone.
        /// </summary>
        public static Mesh BuildStatic()
        {
            var builder = new MeshBuilder();
            if (LoadStaby())
            {
                // Vertices are consumed three at a time as triangles; a trailing one or two
                // vertices that can't form a triangle are skipped.
                for (int tri = 0; tri + 2 < stabyVertices.Count; tri += 3)
                {
                    // The +0.5 centers the UV on its texel. For example, with a 4-entry palette
                    // and index 2, u = 2.5 / 4 = 0.625, the middle of the third texel (0.5 to
                    // 0.75).
                    Vector2 uv = new Vector2((stabyMaterialIndices[tri] + 0.5f) / (float)stabyPalette.Length, 0.5f);
                    builder.TriWithUV(stabyVertices[tri], stabyVertices[tri + 1], stabyVertices[tri + 2], stabyNormals[tri], stabyNormals[tri + 1], stabyNormals[tri + 2], uv);
                }
            }
            else
            {
                BuildSimpleRapier(builder);
            }

            var mesh = new Mesh();
            mesh.name = "meshHexcasterRapierStatic";
            mesh.SetVertices(builder.vertices);
            mesh.SetNormals(builder.normals);
            mesh.SetUVs(0, builder.uvs);
            mesh.SetTriangles(builder.triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh Build(SkinnedMeshRenderer swordRenderer)
        {
            // Returns null rather than a mesh when there is nothing to bind to, leaving the
            // caller's sword unchanged.
            if (!swordRenderer || !swordRenderer.sharedMesh) return null;

            var bones = swordRenderer.bones;
            int boneIndex = -1;
            // Takes the first bone named SwordBase and skips empty bone slots.
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] && bones[i].name == "SwordBase")
                {
                    boneIndex = i;
                    break;
                }
            }

            var bindposes = swordRenderer.sharedMesh.bindposes;
            // The index must also be valid in the mesh's bindposes, since Finish reads that pose.
            if (boneIndex < 0 || boneIndex >= bindposes.Length)
            {
                Log.Error("RapierModel: couldn't find the SwordBase bone, keeping the original sword");
                return null;
            }

            var builder = new MeshBuilder();
            if (LoadStaby())
            {
                for (int tri = 0; tri + 2 < stabyVertices.Count; tri += 3)
                {
                    Vector2 uv = new Vector2((stabyMaterialIndices[tri] + 0.5f) / (float)stabyPalette.Length, 0.5f);
                    builder.TriWithUV(stabyVertices[tri], stabyVertices[tri + 1], stabyVertices[tri + 2], stabyNormals[tri], stabyNormals[tri + 1], stabyNormals[tri + 2], uv);
                }
            }
            else
            {
                BuildSimpleRapier(builder);
            }

            // Finish transforms the builder's contents in place, so the builder is not reused
            // after this call.
            return Finish(builder, bindposes, boneIndex);
        }

        /// <summary>
        /// Parts overlap rather than share vertices; each piece is a separate closed shell.
        /// </summary>
        private static void BuildSimpleRapier(MeshBuilder builder)
        {
            AddBlade(builder);
            AddBox(builder, new Vector3(0f, guardY, 0f), new Vector3(quillonHalfLength, quillonHalfSize, quillonHalfSize));
            // Small balls cap both ends of the quillon bar, centered on its ends at x =
            // ±quillonHalfLength.
            AddSphere(builder, new Vector3(quillonHalfLength, guardY, 0f), 0.0126f, 8, 5);
            AddSphere(builder, new Vector3(-quillonHalfLength, guardY, 0f), 0.0126f, 8, 5);
            // Tapers from cupRadius at the bottom to 0.0357 at the top, giving a shallow cup under
            // the blade.
            AddCylinder(builder, cupY - cupHalfThickness, cupY + cupHalfThickness, cupRadius, 0.0357f, 16);
            AddCylinder(builder, gripBottom, gripTop, gripRadius, gripRadius, 10);
            AddSphere(builder, new Vector3(0f, pommelY, 0f), pommelRadius, 10, 6);
        }

        private static Mesh Finish(MeshBuilder builder, Matrix4x4[] bindposes, int boneIndex)
        {
            // The bind pose maps mesh space into the bone's space, so its inverse takes the
            // bone-local geometry into mesh space. Skinning with that same bind pose then puts the
            // rapier exactly on the bone.
            Matrix4x4 toLocal = bindposes[boneIndex].inverse;
            for (int i = 0; i < builder.vertices.Count; i++)
            {
                builder.vertices[i] = toLocal.MultiplyPoint3x4(builder.vertices[i]);
                // MultiplyVector drops the translation, and renormalizing removes any length
                // change introduced by scale in the matrix.
                builder.normals[i] = toLocal.MultiplyVector(builder.normals[i]).normalized;
            }

            var mesh = new Mesh();
            mesh.name = "meshHexcasterRapier";
            mesh.SetVertices(builder.vertices);
            mesh.SetNormals(builder.normals);
            mesh.SetUVs(0, builder.uvs);
            mesh.SetTriangles(builder.triangles, 0);
            // Every vertex follows the one bone at full weight, so the rapier moves rigidly with
            // SwordBase.
            var boneWeights = new BoneWeight[builder.vertices.Count];
            for (int i = 0; i < boneWeights.Length; i++)
                boneWeights[i] = new BoneWeight { boneIndex0 = boneIndex, weight0 = 1f };
            mesh.boneWeights = boneWeights;
            // The full bindpose array is kept so that boneIndex still refers to the same slot in
            // the renderer's bones array.
            mesh.bindposes = bindposes;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Sweeps a diamond cross-section (edges at ±halfWidth on X, ±halfThickness on Z) through
        /// seven stations from base to bladeEnd. For example, step 3 gives t = 0.5, y = 0.53,
        /// halfWidth = 0.01 and halfThickness = 0.004.
        /// </summary>
        private static void AddBlade(MeshBuilder b)
        {
            const int steps = 6;
            Vector3[] previous = null;
            for (int step = 0; step <= steps; step++)
            {
                float t = step / (float)steps;
                float y = Mathf.Lerp(bladeStart, bladeEnd, t);
                float halfWidth = Mathf.Lerp(bladeBaseHalfWidth, bladeTipHalfWidth, t);
                float halfThickness = Mathf.Lerp(bladeBaseHalfThickness, bladeTipHalfThickness, t);
                var current = new[]
                {
                    new Vector3(halfWidth, y, 0f),
                    new Vector3(0f, y, halfThickness),
                    new Vector3(-halfWidth, y, 0f),
                    new Vector3(0f, y, -halfThickness),
                };
                // Consecutive stations are joined by a ring. The first station instead gets a flat
                // cap fanned to a center point on its own plane.
                if (previous != null) b.Ring(previous, current);
                else b.Cap(current, new Vector3(0f, bladeStart, 0f));
                previous = current;
            }
            // The last station at bladeEnd is fanned to a single point at tipEnd, forming the
            // pointed tip.
            b.Cap(previous, new Vector3(0f, tipEnd, 0f));
        }

        // +Y is the direction the sword points at, so the "cross" is always in the XZ plane.
        private static void AddBox(MeshBuilder b, Vector3 center, Vector3 halfSize)
        {
            var bottom = new[]
            {
                center + new Vector3(-halfSize.x, -halfSize.y, -halfSize.z),
                center + new Vector3(halfSize.x, -halfSize.y, -halfSize.z),
                center + new Vector3(halfSize.x, -halfSize.y, halfSize.z),
                center + new Vector3(-halfSize.x, -halfSize.y, halfSize.z),
            };
            var top = new[]
            {
                center + new Vector3(-halfSize.x, halfSize.y, -halfSize.z),
                center + new Vector3(halfSize.x, halfSize.y, -halfSize.z),
                center + new Vector3(halfSize.x, halfSize.y, halfSize.z),
                center + new Vector3(-halfSize.x, halfSize.y, halfSize.z),
            };
            // The ring forms the four sides, and the two quads close the bottom and top. Winding
            // doesn't matter because Tri emits both faces.
            b.Ring(bottom, top);
            b.Quad(bottom[0], bottom[1], bottom[2], bottom[3]);
            b.Quad(top[0], top[1], top[2], top[3]);
        }

        /// <summary>
        /// Builds a closed, possibly tapered cylinder around the Y axis from `segments` points per
        /// end, with fan caps on both ends.
        /// </summary>
        private static void AddCylinder(MeshBuilder b, float yBottom, float yTop, float radiusBottom, float radiusTop, int segments)
        {
            var bottom = new Vector3[segments];
            var top = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                bottom[i] = new Vector3(Mathf.Cos(angle) * radiusBottom, yBottom, Mathf.Sin(angle) * radiusBottom);
                top[i] = new Vector3(Mathf.Cos(angle) * radiusTop, yTop, Mathf.Sin(angle) * radiusTop);
            }
            b.Ring(bottom, top);
            b.Cap(bottom, new Vector3(0f, yBottom, 0f));
            b.Cap(top, new Vector3(0f, yTop, 0f));
        }

        /// <summary>
        /// Builds a UV-sphere from rings - 1 latitude loops with the poles closed by fans. rings
        /// must be at least 2, or Cap at the end receives a null loop.
        /// </summary>
        private static void AddSphere(MeshBuilder b, Vector3 center, float radius, int segments, int rings)
        {
            Vector3[] previous = null;
            for (int ring = 1; ring < rings; ring++)
            {
                // The polar angle is measured from +Y. For example, with rings = 5 the loops sit
                // at 36°, 72°, 108° and 144°, and the fans close them at the top and bottom poles.
                float angle = Mathf.PI * ring / rings;
                var current = new Vector3[segments];
                for (int i = 0; i < segments; i++)
                {
                    float theta = i * Mathf.PI * 2f / segments;
                    current[i] = center + new Vector3(Mathf.Sin(angle) * Mathf.Cos(theta), Mathf.Cos(angle), Mathf.Sin(angle) * Mathf.Sin(theta)) * radius;
                }
                if (previous == null) b.Cap(current, center + Vector3.up * radius);
                else b.Ring(previous, current);
                previous = current;
            }
            b.Cap(previous, center + Vector3.down * radius);
        }

        /// <summary>
        /// Both setters write only properties the shader declares, so a missing property is skipped
        /// instead of being set.
        /// </summary>
        private static void SetColor(Material material, string property, Color color)
        {
            if (material.HasProperty(property)) material.SetColor(property, color);
        }

        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }

        /// <summary>
        /// Accumulates flat-shaded geometry with no shared vertices. Each Tri adds six vertices
        /// (front and back copies), so a Quad adds twelve and a Ring with n corners adds 12n.
        /// </summary>
        private class MeshBuilder
        {
            public List<Vector3> vertices = new List<Vector3>();
            public List<Vector3> normals = new List<Vector3>();
            public List<int> triangles = new List<int>();
            public List<Vector2> uvs = new List<Vector2>();

            // Like Tri, but with per-corner normals and the UVs pointing at one spot in
            // the palette texture. Still adds the back-facing copy, so nothing is culled.
            public void TriWithUV(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector2 uv)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                normals.Add(na); normals.Add(nb); normals.Add(nc);
                uvs.Add(uv); uvs.Add(uv); uvs.Add(uv);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);

                start = vertices.Count;
                vertices.Add(a); vertices.Add(c); vertices.Add(b);
                // The back copy reverses the winding (a, c, b) and negates the normals so it is
                // lit from the other side.
                normals.Add(-na); normals.Add(-nc); normals.Add(-nb);
                uvs.Add(uv); uvs.Add(uv); uvs.Add(uv);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }

            // Also emitted back-facing (a second copy the other way around), so nothing is culled.
            // No shared vertices, so flat normals point each triangle the right way.
            public void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                var n = Vector3.Cross(b - a, c - a).normalized;
                Add(a, b, c, n);
                Add(a, c, b, -n);
            }

            private void Add(Vector3 a, Vector3 b, Vector3 c, Vector3 n)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                normals.Add(n); normals.Add(n); normals.Add(n);
                uvs.Add(Vector2.zero); uvs.Add(Vector2.zero); uvs.Add(Vector2.zero);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }

            /// <summary>
            /// Splits the quad along the a–c diagonal, which assumes a, b, c, d go in order around
            /// its edge.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                Tri(a, b, c);
                Tri(a, c, d);
            }

            public void Ring(Vector3[] lower, Vector3[] upper)
            {
                int count = lower.Length;
                for (int i = 0; i < count; i++)
                {
                    // The modulo wraps the last corner back to the first so the band is closed.
                    // Only lower's length is used, so upper must have at least as many points.
                    int next = (i + 1) % count;
                    Quad(lower[i], lower[next], upper[next], upper[i]);
                }
            }

            /// <summary>
            /// Fans each edge of the closed loop to the point, also wrapping the last edge back to
            /// the first corner.
            /// </summary>
            public void Cap(Vector3[] loop, Vector3 point)
            {
                for (int i = 0; i < loop.Length; i++)
                    Tri(loop[i], loop[(i + 1) % loop.Length], point);
            }
        }
    }
}
