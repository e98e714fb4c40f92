/*
 * Builds the materials for Hexcaster's body and skins, and the pieces of a glowing eye sigil.
 * BodyMaterial and PaletteMaterial copy a stock material and swap its texture, either for a
 * bundled body texture or for a strip of flat colour swatches made by MakePalette. EyeMesh
 * assembles a flat, double-sided eye outline from Strip and Disc pieces. SigilMaterial creates a
 * shared emissive material once, and Place puts a mesh and that material under a bone.
 */
using System.Collections.Generic;
using HexcasterMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterSkinArt
    {
        public const string visorSigilName = "HexSigilVisor";
        public const string chestSigilName = "HexSigilChest";
        private static Material sigilMaterial;
        const float blenderHeadHeight = 2.42f;

        public static readonly string[] fallbackPalette = { "15121C", "4B3478", "4B3478", "07060B", "4B3478", "4B3478", "4A4458", "3B3647" };
        private static readonly Vector3 visorPoint = new Vector3(0f, -0.225f, 2.515f);
        private static readonly Vector3 chestPoint = new Vector3(0.12f, -0.262f, 2.16f);

        public static Material BodyMaterial(Material original)
        {
            Texture diffuse = original.mainTexture;
            // A new Material is made on every call, so the stock material is never changed.
            Material m = new Material(original) { name = "matHexcasterBody" };
            // The swatch texture is used when there is no original texture or its width is 256 or
            // less.
            if (!diffuse || diffuse.width <= 256) m.mainTexture = MakePalette(fallbackPalette);
            // A cull value of 0 turns face culling off, so faces seen from behind are still drawn.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f); //the cloak's back faces
            if (diffuse && diffuse.width > 256)
            {
                Texture2D body = HexcasterIcons.Texture("texHexBody.png");
                // If the bundled texture can't be loaded, the copied original texture stays in
                // place.
                if (body) { body.wrapMode = TextureWrapMode.Clamp; m.mainTexture = body; }
            }
            return m;
        }
        public static Texture2D MakePalette(string[] hex)
        {
            // Each colour gets a 16×16 swatch in a single row, so eight colours make a 128×16
            // texture. Point filtering keeps neighbouring swatches from blending.
            Texture2D t = new Texture2D(16 * hex.Length, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Color[] px = new Color[t.width * t.height];
            for (int i = 0; i < hex.Length; i++)
            {
                ColorUtility.TryParseHtmlString("#" + hex[i], out Color c);
                // The pixel array is row-major, so swatch i covers columns i×16 to i×16+15 in
                // every row.
                for (int x = 0; x < 16; x++) for (int y = 0; y < 16; y++) px[y * t.width + i * 16 + x] = c;
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }
        public static Material PaletteMaterial(Material original, string[] palette, string name)
        {
            Material m = new Material(original) { name = name };
            m.mainTexture = MakePalette(palette);
            return m;
        }

        public static List<Renderer> AttachSigils(GameObject model)
        {
            List<Renderer> bright = new List<Renderer>();
            ChildLocator l = model ? model.GetComponent<ChildLocator>() : null;
            // Returns an empty list when the model has no ChildLocator or no Head bone.
            if (!l) return bright;
            Transform head = l.FindChild("Head"), chest = l.FindChild("Chest");
            if (!head) return bright;
            if (Mathf.Abs(model.transform.InverseTransformPoint(head.position).y) / blenderHeadHeight <= 0f) return bright;
            bright.RemoveAll(r => !r);
            return bright;
        }

        //the point is in Blender's frame: his is (-x, z, -y) times k
        private static Renderer Place(Transform root, Transform bone, string name, Vector3 blenderPoint, float width, float yawOut, float k)
        {
            // Returns null when the bone is missing or already has a child with this name, so a
            // repeated call adds no second sigil.
            if (!bone || bone.Find(name)) return null;
            Vector3 p = new Vector3(-blenderPoint.x, blenderPoint.z, -blenderPoint.y) * k;
            GameObject go = new GameObject(name);
            go.transform.SetParent(bone, false);
            // The sigil is placed in root space and pushed slightly forward, 0.006×k, then
            // parented under the bone so it follows the bone.
            go.transform.position = root.TransformPoint(p + Vector3.forward * 0.006f * k);
            go.transform.rotation = root.rotation * Quaternion.Euler(0f, -yawOut, 0f);
            Vector3 s = bone.lossyScale;
            // Cancels the bone's world scale so the mesh keeps the size it was built at.
            go.transform.localScale = new Vector3(1f / Safe(s.x), 1f / Safe(s.y), 1f / Safe(s.z));
            go.AddComponent<MeshFilter>().sharedMesh = EyeMesh(width);
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = SigilMaterial();
            r.shadowCastingMode = ShadowCastingMode.Off;
            return r;
        }

        private static float Safe(float v) => Mathf.Abs(v) < 1e-5f ? 1f : v;

        //an eye outline of two arcs, a pupil disc and three rays above it
        private static Mesh EyeMesh(float width)
        {
            // Proportions are taken from the width. For example, a width of 0.1 gives half 0.05,
            // arc height 0.026 and line thickness 0.007.
            float half = width * 0.5f, height = width * 0.26f, thick = width * 0.07f;
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> upper = new List<Vector2>(), lower = new List<Vector2>();
            for (int i = 0; i <= 16; i++)
            {
                float x = Mathf.Lerp(-half, half, i / 16f);
                // A parabola that is zero at both ends and full height at the centre. With the
                // numbers above, x = 0.025 gives y = 0.026 × 0.75 = 0.0195.
                float y = height * (1f - x / half * (x / half));
                upper.Add(new Vector2(x, y));
                lower.Add(new Vector2(x, -y));
            }
            Strip(verts, tris, upper, thick);
            Strip(verts, tris, lower, thick);
            Disc(verts, tris, Vector2.zero, height * 0.55f, 14);
            for (int n = -1; n <= 1; n++)
            {
                // The three rays point at 55°, 90° and 125°, each running from 1.45 to 2.3 arc
                // heights out from the centre.
                float angle = (90f + n * 35f) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Strip(verts, tris, new List<Vector2> { dir * (height * 1.45f), dir * (height * 2.3f) }, thick * 0.85f);
            }
            Mesh m = new Mesh { name = "HexcasterEyeSigil" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        //a double-sided quad per segment
        private static void Strip(List<Vector3> v, List<int> t, List<Vector2> pts, float width)
        {
            // A point list with fewer than two points adds nothing.
            for (int i = 0; i < pts.Count - 1; i++)
            {
                Vector2 a = pts[i], b = pts[i + 1];
                Vector2 dir = (b - a).normalized;
                Vector2 side = new Vector2(-dir.y, dir.x) * (width * 0.5f);
                // Each segment is lengthened by 0.3 width at both ends so neighbouring quads
                // overlap at the joints.
                Vector2 start = a - dir * width * 0.3f, end = b + dir * width * 0.3f;
                int i0 = v.Count;
                v.Add(new Vector3(start.x + side.x, start.y + side.y, 0f));
                v.Add(new Vector3(end.x + side.x, end.y + side.y, 0f));
                v.Add(new Vector3(end.x - side.x, end.y - side.y, 0f));
                v.Add(new Vector3(start.x - side.x, start.y - side.y, 0f));
                t.Add(i0); t.Add(i0 + 1); t.Add(i0 + 2);
                t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 3);
                // The same two triangles are added again with reversed winding, so the quad is
                // drawn from both sides.
                t.Add(i0); t.Add(i0 + 2); t.Add(i0 + 1);
                t.Add(i0); t.Add(i0 + 3); t.Add(i0 + 2);
            }
        }

        /// <summary>
        /// Triangle fan of n rim vertices around a centre vertex, added in both windings like
        /// Strip.
        /// </summary>
        private static void Disc(List<Vector3> v, List<int> t, Vector2 c, float r, int n)
        {
            int centre = v.Count;
            v.Add(new Vector3(c.x, c.y, 0f));
            for (int i = 0; i < n; i++)
            {
                float angle = i * Mathf.PI * 2f / n;
                v.Add(new Vector3(c.x + Mathf.Cos(angle) * r, c.y + Mathf.Sin(angle) * r, 0f));
            }
            for (int i = 0; i < n; i++)
            {
                int a = centre + 1 + i, b = centre + 1 + (i + 1) % n;
                t.Add(centre); t.Add(a); t.Add(b);
                t.Add(centre); t.Add(b); t.Add(a);
            }
        }

        private static Material SigilMaterial()
        {
            // The material is built once and shared by every sigil renderer.
            if (sigilMaterial) return sigilMaterial;
            // The shader is loaded synchronously, so the first call blocks until Addressables
            // finishes.
            sigilMaterial = new Material(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion()) { name = "matHexcasterSigil" };
            if (sigilMaterial.HasProperty("_Color")) sigilMaterial.SetColor("_Color", new Color(0.55f, 1f, 0.55f));
            if (sigilMaterial.HasProperty("_EmColor")) sigilMaterial.SetColor("_EmColor", new Color(0.35f, 1f, 0.4f));
            if (sigilMaterial.HasProperty("_EmPower")) sigilMaterial.SetFloat("_EmPower", 2.5f);
            return sigilMaterial;
        }
    }
}
