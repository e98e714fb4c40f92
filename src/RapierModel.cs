/*
 * Builds the character's rapier mesh from an embedded binary model, or from simple shapes made in
 * code if that model can't be read, and supplies the matching material. LoadStaby reads the model
 * once into static lists that every other method shares, so each public entry point calls it first
 * and checks its result. UsePaintedTexture decides once whether the model's painted texture or a
 * one-row palette texture is used, and the mesh UVs and the material must agree on that choice.
 * Build puts the mesh onto an existing skinned sword's bone, BuildStatic gives an unskinned copy,
 * and the height map and side view reuse the same model data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class RapierModel
    {
        //the built-in blade's steel and the Staby Staby model's material
        static Material steelMaterial;
        static Material stabyMaterial;

        //the Staby Staby rapier model. If the mod was built without it or loading it goes wrong,
        //we fall back to the basic rapier built right here in code.
        static bool triedStaby;
        /// <summary>
        /// Each list entry is one vertex, and every three consecutive entries form a triangle; the
        /// normal, palette index and UV lists line up with it by index.
        /// </summary>
        static List<Vector3> stabyVertices, stabyNormals;
        static List<int> stabyMaterialIndices;
        /// <summary>
        /// Colours read from the model with alpha always 1; a vertex's palette index picks one of
        /// them.
        /// </summary>
        static Color[] stabyPalette;
        static List<Vector2> stabyUVs;
        /// <summary>
        /// Sizes for the built-in rapier in model units along the sword's up (y) axis: the blade
        /// runs from 0.06 to 1 and its point reaches 1.05, and the grip spans -0.1 to 0.04 below
        /// the guard at 0.045.
        /// </summary>
        const float bladeStart = 0.06f;
        const float bladeEnd = 1f;
        const float tipEnd = 1.05f;
        const float bladeBaseHalfWidth = 0.016f;
        const float bladeTipHalfWidth = 0.004f;
        const float bladeBaseHalfThickness = 0.006f;
        const float bladeTipHalfThickness = 0.002f;
        const float guardY = 0.045f;
        const float quillonHalfLength = 0.11f;
        const float quillonHalfSize = 0.007f;
        const float cupY = 0.056f;
        const float cupRadius = 0.042f;
        const float cupHalfThickness = 0.004f;
        const float gripBottom = -0.1f;
        const float gripTop = 0.04f;
        const float gripRadius = 0.013f;
        const float pommelY = -0.118f;
        const float pommelRadius = 0.021f;

        /// <summary>
        /// Null until UsePaintedTexture first runs, then holds its answer for every later call.
        /// </summary>
        static bool? paintedAvailable;
        /// <summary>
        /// Height along the model's y axis where the blade begins; the height map treats everything
        /// below it as hilt, and it is also passed to SwordSpriteRenderer.Render.
        /// </summary>
        public const float BladeBase = 0.07f;

        public static Material GetMaterial()
        {
            if (LoadStaby())
            {
                // Built once and then shared, so every call returns the same material instance.
                if (stabyMaterial) return stabyMaterial;

                //if the artist's full colour blade is there, it's the whole material and the palette isn't used at all
                Texture2D painted = UsePaintedTexture() ? HexcasterIcons.Texture("texHexSword.png") : null;

                // A one-pixel-high strip with one pixel per palette colour, point-filtered and
                // clamped, so a UV in the middle of a pixel picks exactly one colour with no
                // blending from its neighbours.
                Texture2D palette = new Texture2D(stabyPalette.Length, 1, TextureFormat.RGBA32, false);
                palette.filterMode = FilterMode.Point;
                palette.wrapMode = TextureWrapMode.Clamp;
                for (int i = 0; i < stabyPalette.Length; i++) palette.SetPixel(i, 0, stabyPalette[i]);
                palette.Apply();

                stabyMaterial = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion());
                stabyMaterial.name = "matHexcasterStabyStaby";
                stabyMaterial.mainTexture = painted ? painted : palette;
                SetColor(stabyMaterial, "_Color", Color.white);
                SetFloat(stabyMaterial, "_Smoothness", 0.85f);
                SetFloat(stabyMaterial, "_SpecularStrength", 0.9f);
                SetFloat(stabyMaterial, "_SpecularExponent", 14f);

                return stabyMaterial;
            }
            // Without the model the grey steel material stands in, which matches the built-in
            // shapes.
            return GetSteelMaterial();
        }

        //the newer model's UVs (matching paint) plus the right texture
        static bool UsePaintedTexture()
        {
            if (paintedAvailable == null)
            {
                // Needs one UV per vertex, which only files with the UV marker provide, and the
                // texture embedded as a resource; LoadStaby must have succeeded first, since
                // stabyVertices is read here.
                paintedAvailable = stabyUVs != null && stabyUVs.Count == stabyVertices.Count
                                && typeof(RapierModel).Assembly.GetManifestResourceInfo("HexcasterMod.Assets.texHexSword.png") != null;
            }
            return paintedAvailable.Value;
        }

        /// <summary>The rapier seen from the side, for the cast UI sword - or null if there's no Staby Staby model</summary>
        public static SwordSpriteRenderer.Result RenderSideView(int width)
        {
            // Returns null without the model or its painted texture, since the side view takes its
            // colours through the model's UVs.
            if (!LoadStaby() || !UsePaintedTexture()) return null;
            Texture2D tex = HexcasterIcons.Texture("texHexSword.png");
            if (!tex) return null;

            // Flattens the texture into RGBA bytes, four per pixel in the order GetPixels32 gives
            // (rows from the bottom), and the model into flat xyz and uv float arrays for
            // SwordSpriteRenderer.Render.
            Color32[] px = tex.GetPixels32();
            byte[] pixels = new byte[px.Length * 4];
            for (int i = 0; i < px.Length; i++)
            {
                pixels[i * 4] = px[i].r;
                pixels[i * 4 + 1] = px[i].g;
                pixels[i * 4 + 2] = px[i].b;
                pixels[i * 4 + 3] = px[i].a;
            }
            float[] vertices = new float[stabyVertices.Count * 3];
            float[] uvs = new float[stabyVertices.Count * 2];
            for (int i = 0; i < stabyVertices.Count; i++)
            {
                vertices[i * 3] = stabyVertices[i].x;
                vertices[i * 3 + 1] = stabyVertices[i].y;
                vertices[i * 3 + 2] = stabyVertices[i].z;
                uvs[i * 2] = stabyUVs[i].x;
                uvs[i * 2 + 1] = stabyUVs[i].y;
            }
            // Width and height are read before the texture is destroyed; after that only the
            // copied bytes are used.
            int tw = tex.width, th = tex.height;
            UnityEngine.Object.Destroy(tex);
            return SwordSpriteRenderer.Render(vertices, uvs, pixels, tw, th, BladeBase, width);
        }

        //the blade as a height map in the texture's UV space: 0 at the blade base up to 1 at the tip,
        //-1 where there's no blade
        public static float[] BladeHeightMap(int size)
        {
            if (!LoadStaby() || !UsePaintedTexture()) return null;

            // Highest point and bounding box over every vertex, hilt included.
            float top = float.MinValue;
            Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
            foreach (Vector3 v in stabyVertices)
            {
                top = Mathf.Max(top, v.y);
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            // A model with nothing above BladeBase has no blade to map, and stopping here also
            // keeps top - BladeBase, used as a divisor below, above zero.
            if (top <= BladeBase) return null;

            // The blade is wider than it is thick, so whichever of x or z has the larger spread is
            // taken as its width axis.
            bool widthX = max.x - min.x >= max.z - min.z;
            float centre = 0;
            float halfWidth = 0;
            //the centre and width of the blade, using the far part so guards don't count
            int counted = 0;
            foreach (Vector3 v in stabyVertices)
            {
                // Only vertices strictly between 30% and 80% of the way from BladeBase to the top
                // count; with BladeBase 0.07 and top 1.07 that is y between 0.37 and 0.87, clear
                // of the guard.
                if (v.y <= BladeBase + 0.3f * (top - BladeBase) || v.y >= BladeBase + 0.8f * (top - BladeBase)) continue;
                centre += widthX ? v.x : v.z;
                counted++;
            }
            // No vertices in that band means no blade width can be measured.
            if (counted == 0) return null;
            centre /= counted;
            foreach (Vector3 v in stabyVertices)
            {
                if (v.y <= BladeBase + 0.3f * (top - BladeBase) || v.y >= BladeBase + 0.8f * (top - BladeBase)) continue;
                halfWidth = Mathf.Max(halfWidth, Mathf.Abs((widthX ? v.x : v.z) - centre));
            }
            // Widened by 15% so that pixels whose interpolated position falls just past the widest
            // measured vertex are still kept.
            halfWidth *= 1.15f;

            // Row-major with index y * size + x, where x comes from U and y from V, each scaled by
            // size.
            float[] map = new float[size * size];
            for (int i = 0; i < map.Length; i++) map[i] = -1;

            //each blade triangle drawn into UV space with its height along the blade
            for (int t = 0; t + 2 < stabyVertices.Count; t += 3)
            {
                Vector3 p0 = stabyVertices[t], p1 = stabyVertices[t + 1], p2 = stabyVertices[t + 2];
                // Triangles whose average height lies below BladeBase belong to the hilt and are
                // skipped.
                if ((p0.y + p1.y + p2.y) / 3 < BladeBase) continue;
                Vector2 a = stabyUVs[t] * size, b = stabyUVs[t + 1] * size, c = stabyUVs[t + 2] * size;
                // Twice the signed area in UV space; a triangle that has collapsed in UV is
                // skipped so nothing is divided by almost zero.
                float den = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                if (Mathf.Abs(den) < 1e-6f) continue;
                // Walks the triangle's UV bounding box, clamped to the map's edges.
                for (int y = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y)))); y <= Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y)))); y++)
                for (int x = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)))); x <= Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)))); x++)
                {
                    // Barycentric weights of the pixel centre: u belongs to b, vv to c and w to a.
                    float px = x + 0.5f - a.x, py = y + 0.5f - a.y;
                    float u = (px * (c.y - a.y) - py * (c.x - a.x)) / den;
                    float vv = ((b.x - a.x) * py - (b.y - a.y) * px) / den;
                    float w = 1 - u - vv;
                    // The small negative tolerance fills pixels just over a shared edge, so
                    // neighbouring triangles leave no gaps; where triangles overlap, the later one
                    // wins.
                    if (w < -0.05f || u < -0.05f || vv < -0.05f) continue;
                    float height = p0.y * w + p1.y * u + p2.y * vv;
                    float across = (widthX ? p0.x * w + p1.x * u + p2.x * vv : p0.z * w + p1.z * u + p2.z * vv) - centre;
                    // Points below BladeBase, or farther across than halfWidth such as guard arms,
                    // stay at -1.
                    if (height < BladeBase || Mathf.Abs(across) > halfWidth) continue;
                    // Normalised height: with BladeBase 0.07 and top 1.07, a point at y 0.57 gets
                    // (0.57 - 0.07) / 1 = 0.5.
                    map[y * size + x] = Mathf.Clamp01((height - BladeBase) / (top - BladeBase));
                }
            }
            //a little growth over the edges so the blade's full width is covered
            for (int pass = 0; pass < 2; pass++)
            {
                // Reads from map and writes into a copy, so each pass grows the filled area by
                // exactly one pixel, and two passes grow it by two.
                float[] next = (float[])map.Clone();
                for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    // Filled pixels keep their value; an empty one takes the highest of its four
                    // neighbours and stays -1 if all of them are empty.
                    if (map[i] >= 0) continue;
                    float spread = -1;
                    if (x > 0) spread = Mathf.Max(spread, map[i - 1]);
                    if (x < size - 1) spread = Mathf.Max(spread, map[i + 1]);
                    if (y > 0) spread = Mathf.Max(spread, map[i - size]);
                    if (y < size - 1) spread = Mathf.Max(spread, map[i + size]);
                    next[i] = spread;
                }
                map = next;
            }
            return map;
        }

        //the staby staby model from the embedded resource: a colour palette, then per vertex a position,
        //a normal, a palette index and (in files marked with 'S') UVs
        static bool LoadStaby()
        {
            // The read happens only once; later calls report whether that first read produced
            // vertices.
            if (triedStaby) return stabyVertices != null;
            triedStaby = true;
            try
            {
                // A missing resource gives a null stream, which the BinaryReader constructor
                // rejects with an exception, so that case lands in the catch like any other read
                // failure.
                using (var stream = typeof(RapierModel).Assembly.GetManifestResourceStream("HexcasterMod.Assets.staby_staby.bin"))
                using (var reader = new System.IO.BinaryReader(stream))
                {
                    // Little-endian layout: an optional four-byte marker, an int colour count,
                    // three floats per colour, an int vertex count, then per vertex three position
                    // floats, three normal floats, one index byte and, with the marker, two UV
                    // floats.
                    bool withUVs = reader.PeekChar() == 'S';
                    if (withUVs) reader.ReadBytes(4); //the marker, to support other files that lack UVs too
                    int count = reader.ReadInt32();
                    stabyPalette = new Color[count];
                    for (int i = 0; i < count; i++) stabyPalette[i] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1);
                    int vertexCount = reader.ReadInt32();
                    stabyVertices = new List<Vector3>(vertexCount);
                    stabyNormals = new List<Vector3>(vertexCount);
                    stabyMaterialIndices = new List<int>(vertexCount);
                    for (int i = 0; i < vertexCount; i++)
                    {
                        stabyVertices.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                        stabyNormals.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                        stabyMaterialIndices.Add(reader.ReadByte());
                        if (withUVs)
                        {
                            // The UV list is only created when the marker is present; without it
                            // the list stays null and UsePaintedTexture answers no.
                            stabyUVs = stabyUVs ?? new List<Vector2>(vertexCount);
                            stabyUVs.Add(new Vector2(reader.ReadSingle(), reader.ReadSingle()));
                        }
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                Log.Warning("Couldn't load the Staby Staby rapier, using the built-in one: " + e.Message);
                // Clearing the vertices makes this call and every later one report no model, even
                // if some other lists were partly filled.
                stabyVertices = null;
                return false;
            }
        }

        public static Material GetSteelMaterial()
        {
            // Created once and shared; it has a grey colour and no texture.
            if (steelMaterial) return steelMaterial;
            steelMaterial = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion());
            steelMaterial.name = "matHexcasterRapierSteel";
            SetColor(steelMaterial, "_Color", new Color(0.72f, 0.74f, 0.78f));
            SetFloat(steelMaterial, "_Smoothness", 0.85f);
            SetFloat(steelMaterial, "_SpecularStrength", 0.9f);
            SetFloat(steelMaterial, "_SpecularExponent", 12f);
            return steelMaterial;
        }

        //a fixed pose with no bones
        public static Mesh BuildStatic()
        {
            MeshBuilder b = new MeshBuilder();
            if (LoadStaby())
            {
                // Every three vertices make one triangle; with the painted texture each keeps its
                // own UVs, otherwise all three share one UV at the centre of the first vertex's
                // palette pixel, so index 2 of a 4-colour palette gives u = 2.5 / 4 = 0.625.
                for (int t = 0; t + 2 < stabyVertices.Count; t += 3)
                {
                    if (UsePaintedTexture()) b.TriWithUVs(stabyVertices[t], stabyVertices[t + 1], stabyVertices[t + 2], stabyNormals[t], stabyNormals[t + 1], stabyNormals[t + 2],
                                         stabyUVs[t], stabyUVs[t + 1], stabyUVs[t + 2]);
                    else b.TriWithUV(stabyVertices[t], stabyVertices[t + 1], stabyVertices[t + 2], stabyNormals[t], stabyNormals[t + 1], stabyNormals[t + 2],
                                     new Vector2((stabyMaterialIndices[t] + 0.5f) / stabyPalette.Length, 0.5f));
                }
            }
            else BuildSimpleRapier(b);
            // Positions stay in model space, with no bone weights or bindposes.
            Mesh mesh = new Mesh();
            mesh.name = "meshHexcasterRapierStatic";
            mesh.SetVertices(b.vertices);
            mesh.SetNormals(b.normals);
            mesh.SetUVs(0, b.uvs);
            mesh.SetTriangles(b.triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh Build(SkinnedMeshRenderer swordRenderer)
        {
            // Returns null on any missing piece so the caller can keep the original sword.
            if (!swordRenderer || !swordRenderer.sharedMesh) return null;
            Transform[] bones = swordRenderer.bones;
            int boneIndex = -1;
            for (int i = 0; i < bones.Length; i++)
            {
                // The bone's index is also used as the index into the mesh's bindposes, so it must
                // be in range for both arrays.
                if (bones[i] && bones[i].name == "SwordBase") { boneIndex = i; break; }
            }
            Matrix4x4[] bindposes = swordRenderer.sharedMesh.bindposes;
            if (boneIndex < 0 || boneIndex >= bindposes.Length)
            {
                Log.Error("RapierModel: couldn't find the SwordBase bone, keeping the original sword");
                return null;
            }
            MeshBuilder b = new MeshBuilder();
            if (LoadStaby())
            {
                for (int t = 0; t + 2 < stabyVertices.Count; t += 3)
                {
                    if (UsePaintedTexture()) b.TriWithUVs(stabyVertices[t], stabyVertices[t + 1], stabyVertices[t + 2], stabyNormals[t], stabyNormals[t + 1], stabyNormals[t + 2],
                                         stabyUVs[t], stabyUVs[t + 1], stabyUVs[t + 2]);
                    else b.TriWithUV(stabyVertices[t], stabyVertices[t + 1], stabyVertices[t + 2], stabyNormals[t], stabyNormals[t + 1], stabyNormals[t + 2],
                                     new Vector2((stabyMaterialIndices[t] + 0.5f) / stabyPalette.Length, 0.5f));
                }
            }
            else BuildSimpleRapier(b);
            // Same triangles as BuildStatic, then moved into mesh space and bound to the SwordBase
            // bone.
            return Finish(b, bindposes, boneIndex);
        }

        //the basic rapier: long slim blade, straight quillons with round tips, short flat cup, round grip,
        //little pommel, all drawn as clean low poly shapes along the sword's up axis.
        static void BuildSimpleRapier(MeshBuilder b)
        {
            AddBlade(b);
            AddBox(b, new Vector3(0f, guardY, 0f), new Vector3(quillonHalfLength, quillonHalfSize, quillonHalfSize));
            // Round knobs at both quillon tips, with a radius 1.8 times the quillon's half size.
            AddSphere(b, new Vector3(quillonHalfLength, guardY, 0f), quillonHalfSize * 1.8f, 8, 5);
            AddSphere(b, new Vector3(-quillonHalfLength, guardY, 0f), quillonHalfSize * 1.8f, 8, 5);
            // A thin frustum just above the guard, spanning y 0.052 to 0.060 and narrowing in
            // radius from 0.042 to 0.0357.
            AddCylinder(b, cupY - cupHalfThickness, cupY + cupHalfThickness, cupRadius, cupRadius * 0.85f, 16);
            AddCylinder(b, gripBottom, gripTop, gripRadius, gripRadius, 10);
            // The pommel's top at -0.097 overlaps the grip's bottom at -0.1, so no gap shows
            // between them.
            AddSphere(b, new Vector3(0f, pommelY, 0f), pommelRadius, 10, 6);
        }

        static Mesh Finish(MeshBuilder b, Matrix4x4[] bindposes, int boneIndex)
        {
            // A bindpose maps mesh space into the bone's space, so its inverse takes points given
            // relative to SwordBase to where that bone sits in the bind pose; the rapier is
            // therefore laid out in the bone's own frame.
            Matrix4x4 inverse = bindposes[boneIndex].inverse;
            for (int i = 0; i < b.vertices.Count; i++)
            {
                b.vertices[i] = inverse.MultiplyPoint3x4(b.vertices[i]);
                // Normalised again because the bindpose may carry scale.
                b.normals[i] = inverse.MultiplyVector(b.normals[i]).normalized;
            }
            Mesh mesh = new Mesh();
            mesh.name = "meshHexcasterRapier";
            mesh.SetVertices(b.vertices);
            mesh.SetNormals(b.normals);
            mesh.SetUVs(0, b.uvs);
            mesh.SetTriangles(b.triangles, 0);
            BoneWeight[] weights = new BoneWeight[b.vertices.Count];
            // Each vertex follows the SwordBase bone alone, at full weight.
            for (int i = 0; i < weights.Length; i++) weights[i] = new BoneWeight { boneIndex0 = boneIndex, weight0 = 1f };
            mesh.boneWeights = weights;
            // The original bindposes are reused so the bone indices line up with the renderer's
            // bones array.
            mesh.bindposes = bindposes;
            mesh.RecalculateBounds();
            return mesh;
        }

        static void AddBlade(MeshBuilder b)
        {
            // Seven diamond cross-sections (i from 0 to 6) tapering linearly along the blade; at i
            // = 3, t = 0.5 gives y 0.53, half width 0.01 and half thickness 0.004.
            const int steps = 6;
            Vector3[] lastRing = null;
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float y = Mathf.Lerp(bladeStart, bladeEnd, t);
                float halfWidth = Mathf.Lerp(bladeBaseHalfWidth, bladeTipHalfWidth, t);
                float halfThickness = Mathf.Lerp(bladeBaseHalfThickness, bladeTipHalfThickness, t);
                Vector3[] ring = new[]
                {
                    new Vector3(halfWidth, y, 0),
                    new Vector3(0, y, halfThickness),
                    new Vector3(-halfWidth, y, 0),
                    new Vector3(0, y, -halfThickness),
                };
                if (lastRing != null) b.Ring(lastRing, ring);
                else b.Cap(ring, new Vector3(0, y, 0));
                lastRing = ring;
            }
            //the tip: a single point up the centre line
            b.Cap(lastRing, new Vector3(0, tipEnd, 0));
        }

        static void AddBox(MeshBuilder b, Vector3 centre, Vector3 half)
        {
            Vector3[] lower = new[]
            {
                centre + new Vector3(-half.x, -half.y, -half.z),
                centre + new Vector3(half.x, -half.y, -half.z),
                centre + new Vector3(half.x, -half.y, half.z),
                centre + new Vector3(-half.x, -half.y, half.z),
            };
            Vector3[] upper = new[]
            {
                centre + new Vector3(-half.x, half.y, -half.z),
                centre + new Vector3(half.x, half.y, -half.z),
                centre + new Vector3(half.x, half.y, half.z),
                centre + new Vector3(-half.x, half.y, half.z),
            };
            // The ring makes the four sides and the two quads close the bottom and top; since
            // every Tri adds both faces, their winding doesn't matter.
            b.Ring(lower, upper);
            b.Quad(lower[0], lower[1], lower[2], lower[3]);
            b.Quad(upper[0], upper[1], upper[2], upper[3]);
        }

        static void AddCylinder(MeshBuilder b, float y0, float y1, float r0, float r1, int segments)
        {
            Vector3[] lower = new Vector3[segments];
            Vector3[] upper = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                // Points go around the y axis; different r0 and r1 give a frustum, and both ends
                // are capped.
                float angle = i * Mathf.PI * 2 / segments;
                lower[i] = new Vector3(Mathf.Cos(angle) * r0, y0, Mathf.Sin(angle) * r0);
                upper[i] = new Vector3(Mathf.Cos(angle) * r1, y1, Mathf.Sin(angle) * r1);
            }
            b.Ring(lower, upper);
            b.Cap(lower, new Vector3(0, y0, 0));
            b.Cap(upper, new Vector3(0, y1, 0));
        }

        //a low-poly sphere of triangle rings
        static void AddSphere(MeshBuilder b, Vector3 centre, float r, int segments, int rings)
        {
            Vector3[] top = null;
            // Makes rings - 1 latitude loops from the top pole down, with each pole closed by a
            // fan to its point; rings must be at least 2, or top is still null for the last cap.
            for (int ring = 1; ring < rings; ring++)
            {
                float theta = Mathf.PI * ring / rings;
                Vector3[] loop = new Vector3[segments];
                for (int i = 0; i < segments; i++)
                {
                    float phi = i * Mathf.PI * 2 / segments;
                    loop[i] = centre + new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * r;
                }
                if (top == null) b.Cap(loop, centre + Vector3.up * r);
                else b.Ring(top, loop);
                top = loop;
            }
            b.Cap(top, centre + Vector3.down * r);
        }

        /// <summary>
        /// Vertices are never shared: every triangle gets its own three, so normals don't blend
        /// between faces, and vertices, normals and uvs always grow together.
        /// </summary>
        class MeshBuilder
        {
            public List<Vector3> vertices = new List<Vector3>();
            public List<Vector3> normals = new List<Vector3>();
            public List<int> triangles = new List<int>();
            public List<Vector2> uvs = new List<Vector2>();

            //a triangle with its own per-vertex UVs, with the back face too
            public void TriWithUVs(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector2 ua, Vector2 ub, Vector2 uc)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                normals.Add(na); normals.Add(nb); normals.Add(nc);
                uvs.Add(ua); uvs.Add(ub); uvs.Add(uc);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                start = vertices.Count;
                vertices.Add(a); vertices.Add(c); vertices.Add(b);
                // The back copy swaps b and c to reverse the winding and negates the normals, so
                // it is lit as a surface facing the other way.
                normals.Add(-na); normals.Add(-nc); normals.Add(-nb);
                uvs.Add(ua); uvs.Add(uc); uvs.Add(ub);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }

            public void TriWithUV(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector2 uv)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                normals.Add(na); normals.Add(nb); normals.Add(nc);
                uvs.Add(uv); uvs.Add(uv); uvs.Add(uv);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                //the back face, so the thin blade and flat guards read from every side
                start = vertices.Count;
                vertices.Add(a); vertices.Add(c); vertices.Add(b);
                normals.Add(-na); normals.Add(-nc); normals.Add(-nb);
                uvs.Add(uv); uvs.Add(uv); uvs.Add(uv);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }

            public void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                // One flat face normal taken from the winding; the built-in shapes get UV zero.
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                Add(a, b, c, n);
                Add(a, c, b, -n); //the back face too, for the thin blade
            }

            void Add(Vector3 a, Vector3 b, Vector3 c, Vector3 n)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                normals.Add(n); normals.Add(n); normals.Add(n);
                uvs.Add(Vector2.zero); uvs.Add(Vector2.zero); uvs.Add(Vector2.zero);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                Tri(a, b, c); Tri(a, c, d);
            }

            public void Ring(Vector3[] lower, Vector3[] upper)
            {
                int n = lower.Length;
                for (int i = 0; i < n; i++)
                {
                    // Wraps around to the first point so the ring is closed; lower and upper must
                    // have the same length.
                    int j = (i + 1) % n;
                    Quad(lower[i], lower[j], upper[j], upper[i]);
                }
            }

            public void Cap(Vector3[] loop, Vector3 point)
            {
                // A fan of triangles from each edge of the loop to the point.
                for (int i = 0; i < loop.Length; i++)
                    Tri(loop[i], loop[(i + 1) % loop.Length], point);
            }
        }

        static void SetColor(Material m, string prop, Color c)
        {
            // Only sets properties the shader declares; the others are left alone.
            if (m.HasProperty(prop)) m.SetColor(prop, c);
        }

        static void SetFloat(Material m, string prop, float v)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, v);
        }
    }
}
