/*
 * Builds skin materials by cloning a source material and swapping its main texture: a generated
 * palette strip when the source colour map is missing or at most 256 pixels wide, or the embedded
 * garment texture when it is wider. Culling is switched off on shaders that expose it. MakePalette
 * turns hex strings into a strip of 16x16 solid squares and serves PaletteMaterial too. The sigil
 * helpers convert Blender points to bone-parented objects and build an emissive eye mesh from
 * strips and a disc, sharing one cached material. AttachSigils measures the Head bone to get the
 * scale factor k but places nothing, so it returns an empty list.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster
{
    /// <summary>
    /// Skin art: the body material is copied from the original and either recoloured with a
    /// generated palette texture or given the embedded garment texture.
    /// </summary>
    public static class HexcasterSkinArt
    {
        // Palette colours used when the original material has no large colour map.
        public static readonly string[] fallbackPalette = {
            "15121C",
            "4B3478",
            "4B3478",
            "07060B",
            "4B3478",
            "4B3478",
            "4A4458",
            "3B3647"
        };

        /// <summary>
        /// Returns a new material; the original is left unchanged, and its colour map is read only
        /// to choose the replacement texture.
        /// </summary>
        public static Material BodyMaterial(Material original)
        {
            var painted = new Material(original);
            painted.name = "matHexcasterBody";
            var colorTexture = original.mainTexture;
            // The threshold splits at 256: a 256-wide map gets the palette, a 257-wide one reaches
            // the garment branch further down.
            if (!colorTexture || colorTexture.width <= 256)
            {
                // no or small colour map: use the generated palette instead
                painted.mainTexture = MakePalette(fallbackPalette);
            }

            // A value of 0 matches Unity's CullMode.Off; the HasProperty test leaves shaders
            // without _Cull untouched.
            if (painted.HasProperty("_Cull"))
            {
                // never cull back faces
                painted.SetFloat("_Cull", 0f);
            }

            // large colour maps are replaced by the embedded garment texture
            if (colorTexture && colorTexture.width > 256)
            {
                // The garment is loaded anew on every call; if loading fails, the clone keeps the
                // original large colour map.
                var garment = HexcasterIcons.Texture("texHexBody.png");
                if (garment)
                {
                    garment.wrapMode = TextureWrapMode.Clamp;
                    painted.mainTexture = garment;
                }
            }
            return painted;
        }

        /// <summary>A 16px-per-column strip, one solid colour each.</summary>
        public static Texture2D MakePalette(string[] hex)
        {
            // Width is 16 pixels per colour, so the eight fallback colours give 128x16. Point
            // filtering keeps the squares' edges sharp.
            var palette = new Texture2D(16 * hex.Length, 16, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            // Pixels are row-major, so index = y * width + x.
            var pixels = new Color[palette.width * palette.height];
            for (var column = 0; column < hex.Length; column++)
            {
                // The '#' is added because entries are stored as bare hex digits, which is the
                // form TryParseHtmlString expects to follow it.
                ColorUtility.TryParseHtmlString("#" + hex[column], out var color);
                for (var y = 0; y < 16; y++)
                {
                    for (var x = 0; x < 16; x++)
                    {
                        // Example with width 128: column 2, y 3, x 5 writes index 3*128 + 32 + 5 =
                        // 421.
                        pixels[y * palette.width + column * 16 + x] = color;
                    }
                }
            }
            palette.SetPixels(pixels);
            // Apply uploads the pixel array to the GPU; SetPixels alone only changes the CPU copy.
            palette.Apply();
            return palette;
        }

        /// <summary>
        /// Unlike BodyMaterial, this always uses the palette, with no width test and no culling
        /// change.
        /// </summary>
        public static Material PaletteMaterial(Material original, string[] palette, string name)
        {
            var painted = new Material(original);
            painted.name = name;
            painted.mainTexture = MakePalette(palette);
            return painted;
        }

        public const string visorSigilName = "HexSigilVisor";
        public const string chestSigilName = "HexSigilChest";

        static Material sigilMaterial;
        /// <summary>
        /// Head height in Blender units; dividing the model's real head height by it gives the
        /// scale factor k.
        /// </summary>
        const float blenderHeadHeight = 2.42f;

        // Blender model points (exported -x, y=z, z=-y).
        static readonly Vector3 visorPoint = new Vector3(0f, -0.225f, 2.515f);
        static readonly Vector3 chestPoint = new Vector3(0.12f, -0.262f, 2.16f);

        /// <summary>
        /// Checks the model's Head bone and scale and returns the attached sigil renderers;
        /// no sigils are placed at present, so the list is empty.
        /// </summary>
        public static List<Renderer> AttachSigils(GameObject model)
        {
            var renderers = new List<Renderer>();
            var locator = model ? model.GetComponent<ChildLocator>() : null;
            if (!locator)
            {
                return renderers;
            }
            var head = locator.FindChild("Head");
            locator.FindChild("Chest");
            if (!head)
            {
                return renderers;
            }
            // Example: a head bone 1.21 units above the model root gives k = 1.21 / 2.42 = 0.5;
            // the absolute value keeps k positive if that height is negative.
            var k = Mathf.Abs(model.transform.InverseTransformPoint(head.position).y) / blenderHeadHeight;
            // A head at root height gives k = 0, and the empty list is returned.
            if (k <= 0f)
            {
                return renderers;
            }
            renderers.RemoveAll(r => !r);
            return renderers;
        }

        /// <summary>
        /// Returns null when the bone is missing or already has a child with this name, so repeated
        /// calls do not stack duplicates.
        /// </summary>
        static Renderer Place(Transform root, Transform bone, string name, Vector3 blenderPoint, float width,
                              float yawOut, float k)
        {
            if (!bone || bone.Find(name))
            {
                return null;
            }
            // The axis swap maps (x, y, z) to (-x, z, -y); the visor point (0, -0.225, 2.515) at k
            // = 1 becomes (0, 2.515, 0.225).
            var local = new Vector3(-blenderPoint.x, blenderPoint.z, -blenderPoint.y) * k; // Blender->Unity
            var pivot = new GameObject(name);
            pivot.transform.SetParent(bone, false);
            // World position is set after parenting, so the point is placed in the root's space
            // regardless of the bone's pose, moved 0.006*k along the root's forward axis.
            pivot.transform.position = root.TransformPoint(local + Vector3.forward * 0.006f * k);
            pivot.transform.rotation = root.rotation * Quaternion.Euler(0f, -yawOut, 0f);
            // cancel the bone's scale
            var boneScale = bone.lossyScale;
            // Inverting the bone's lossy scale makes the sigil keep its mesh size: a bone scaled 2
            // gives a local scale of 0.5.
            pivot.transform.localScale = new Vector3(1f / Safe(boneScale.x), 1f / Safe(boneScale.y), 1f / Safe(boneScale.z));
            var filter = pivot.AddComponent<MeshFilter>();
            filter.sharedMesh = EyeMesh(width);
            var eye = pivot.AddComponent<MeshRenderer>();
            eye.sharedMaterial = SigilMaterial();
            eye.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return eye;
        }

        /// <summary>
        /// Values within 1e-5 of zero become 1 to avoid dividing by zero; other values, negative
        /// ones included, pass through.
        /// </summary>
        static float Safe(float v) => Mathf.Abs(v) < 1e-5f ? 1f : v;

        // Two 16-segment lens arcs, a central disc and three rays above.
        static Mesh EyeMesh(float width)
        {
            // For width 1: half width 0.5, arc height 0.26, line thickness 0.07.
            var halfWidth = width * 0.5f;
            var rise = width * 0.26f;
            var stroke = width * 0.07f;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var upper = new List<Vector2>();
            var lower = new List<Vector2>();
            const int segments = 16;
            for (int i = 0; i <= segments; i++)
            {
                float x = Mathf.Lerp(-halfWidth, halfWidth, i / (float)segments);
                // A parabola, y = rise * (1 - (x/halfWidth)^2): rise at the centre and 0 at both
                // ends, so the upper and lower arcs meet to form a lens.
                float y = rise * (1f - x / halfWidth * (x / halfWidth));
                upper.Add(new Vector2(x, y));
                lower.Add(new Vector2(x, -y));
            }
            Strip(verts, tris, upper, stroke);
            Strip(verts, tris, lower, stroke);
            Disc(verts, tris, Vector2.zero, rise * 0.55f, 14);
            for (int i = -1; i <= 1; i++)
            {
                // Rays point at 55, 90 and 125 degrees and run from 1.45 to 2.3 times the arc
                // height from the centre.
                var angle = (90f + i * 35f) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Strip(verts, tris, new List<Vector2> { dir * (rise * 1.45f), dir * (rise * 2.3f) }, stroke * 0.85f);
            }
            var mesh = new Mesh { name = "HexcasterEyeSigil" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Each pair of consecutive points becomes a four-vertex quad, lengthened by 0.3*width past
        /// both ends so neighbouring quads overlap at joints.
        /// </summary>
        static void Strip(List<Vector3> v, List<int> t, List<Vector2> pts, float width)
        {
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                var dir = (b - a).normalized;
                var side = new Vector2(-dir.y, dir.x) * (width * 0.5f);
                var ext = dir * (width * 0.3f);
                var i0 = v.Count;
                v.Add(new Vector3(a.x - ext.x + side.x, a.y - ext.y + side.y, 0f));
                v.Add(new Vector3(b.x + ext.x + side.x, b.y + ext.y + side.y, 0f));
                v.Add(new Vector3(b.x + ext.x - side.x, b.y + ext.y - side.y, 0f));
                v.Add(new Vector3(a.x - ext.x - side.x, a.y - ext.y - side.y, 0f));
                t.Add(i0); t.Add(i0 + 1); t.Add(i0 + 2); t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 3);
                // The same two triangles are added in reverse winding, so the flat strip renders
                // from both sides.
                t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 1); t.Add(i0); t.Add(i0 + 3); t.Add(i0 + 2);
            }
        }

        /// <summary>
        /// A triangle fan of n+1 vertices; the modulo joins the last rim vertex back to the first,
        /// and each triangle is doubled in both windings.
        /// </summary>
        static void Disc(List<Vector3> v, List<int> t, Vector2 c, float r, int n)
        {
            int i0 = v.Count;
            v.Add(new Vector3(c.x, c.y, 0f));
            for (int i = 0; i < n; i++)
            {
                var angle = i * Mathf.PI * 2f / n;
                v.Add(new Vector3(c.x + Mathf.Cos(angle) * r, c.y + Mathf.Sin(angle) * r, 0f));
            }
            for (int i = 0; i < n; i++)
            {
                int a = i0 + 1 + i;
                int b = i0 + 1 + (i + 1) % n;
                t.Add(i0); t.Add(a); t.Add(b); t.Add(i0); t.Add(b); t.Add(a);
            }
        }

        /// <summary>Shared glowing green material for the sigils, created once.</summary>
        static Material SigilMaterial()
        {
            // This is Unity's object test, so a destroyed cached material is rebuilt.
            if (sigilMaterial)
            {
                return sigilMaterial;
            }
            // WaitForCompletion blocks until the shader has loaded.
            sigilMaterial = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion());
            sigilMaterial.name = "matHexcasterSigil";
            if (sigilMaterial.HasProperty("_Color"))
            {
                sigilMaterial.SetColor("_Color", new Color(0.55f, 1f, 0.55f));
            }
            if (sigilMaterial.HasProperty("_EmColor"))
            {
                sigilMaterial.SetColor("_EmColor", new Color(0.35f, 1f, 0.4f));
            }
            if (sigilMaterial.HasProperty("_EmPower"))
            {
                sigilMaterial.SetFloat("_EmPower", 2.5f);
            }
            return sigilMaterial;
        }
    }
} // namespace HexcasterMod.Survivors.Hexcaster
