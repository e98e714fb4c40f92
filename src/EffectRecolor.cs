/*
 * Pulls an effect's colours toward the static `green` colour, scaled by each colour's own
 * brightness, so dark parts stay dark and bright parts stay bright. Recolor walks an object's
 * particles, renderers and lights. Materials are copied and tinted, and any _RemapTex lookup
 * texture is rebuilt by RampFrom, which caches results per source texture and colour. The
 * overloads that take a colour swap `green` for the length of the call and restore it in finally,
 * so the helpers that read the field use that colour and an exception still puts the default back.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    // recolors game effects, materials and colour ramps into Hexcaster's green
    public static class EffectRecolor
    {
        //how strongly colours are pulled toward the tint
        const float strength = 0.9f;


        // recolors an object in place in a target color - see Recolor(obj) for more info
        public static void Recolor(GameObject obj, Color color)
        {
            var saved = green;
            green = color;
            rampOverride = MakeRamp(color);
            try
            {
                // The one-argument Recolor, TintMaterial and RampFrom all read `green`, so they
                // pick up the requested colour here.
                Recolor(obj);
            }
            finally
            {
                green = saved;
                Object.Destroy(rampOverride);
                rampOverride = null;
            }
        }


        // clones a game effect and gives the clone recolored VFX
        // returns null if original is destroyed
        public static GameObject CloneAndRecolor(GameObject original, string newName, bool registerAsEffect)
        {
            // Unity's bool test on an object is false for a destroyed object as well as for null.
            if (!original)
                return null;

            // Only the clone is recoloured, so the game's own effect keeps its colours.
            var clone = R2API.PrefabAPI.InstantiateClone(original, newName, false);
            Recolor(clone);

            // Only clones that carry an EffectComponent are registered; asking for registration on
            // any other object skips it without a message.
            if (registerAsEffect && clone.GetComponent<EffectComponent>())
                Modules.Content.CreateAndAddEffectDef(clone);

            return clone;
        }


        // recolors every recolorable piece of an existing object -- in place in the green color
        public static void Recolor(GameObject obj)
        {
            // particles
            foreach (var s in obj.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = s.main;
                // main and colorOverLifetime are struct views into the particle system, so
                // assigning through them writes back to the system.
                main.startColor = Tint(main.startColor);


                var col = s.colorOverLifetime;

                // A disabled colour-over-lifetime module is left as it is.
                if (col.enabled)
                    col.color = Tint(col.color);
            }

          
            // all the materials
            foreach (var r in obj.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns an array copy. Each entry is replaced by a new Material
                // before tinting, so assets shared with other objects are untouched, and the array
                // is assigned back so the change takes effect.
                var mats = r.sharedMaterials;

                for (int i = 0; i < mats.Length; i++)
                {
                    // Empty slots stay null.
                    if (!mats[i])
                        continue;

                    mats[i] = new Material(mats[i]);
                    TintMaterial(mats[i]);
                }

                r.sharedMaterials = mats;

                //LineRenderers & TrailRenderers have their own colour gradients on top of their materials
                switch (r)
                {
                    case LineRenderer lr: lr.colorGradient = Tint(lr.colorGradient); break;
                    case TrailRenderer tr: tr.colorGradient = Tint(tr.colorGradient); break;
                }
            }


            // lights
            foreach (var l in obj.GetComponentsInChildren<Light>(true))
                l.color = green;
        }


        // color-tinted material clones...
        // specific to single materials as well for very specific use cases
        public static Material RecolorMaterial(Material original)
        {
            // Uses the current `green` through TintMaterial.
            var m = new Material(original);
            TintMaterial(m);
            return m;
        }

        public static Material RecolorMaterial(Material original, Color color)
        {
            var saved = green;
            green = color;
            try
            {
                var m = new Material(original);
                // Same steps as TintMaterial, but the ramp is built for the given colour.
                foreach (var prop in colorProperties)
                    if (m.HasProperty(prop))
                        m.SetColor(prop, Tint(m.GetColor(prop)));
                if (m.HasProperty("_RemapTex"))
                    m.SetTexture("_RemapTex", RampFrom(m.GetTexture("_RemapTex"), color));
                return m;
            }
            finally
            {
                green = saved;
            }
        }


        // recolors an already existing gradient lookup texture in a desired color
        // caches each combo so its not remaking the same ramp every time
        public static Texture2D RampFrom(Texture original, Color color)
        {
            // With no source texture, a freshly generated ramp is returned, and that result is not
            // cached.
            if (!original)
                return MakeRamp(color);

            // The second test rejects a cached ramp that Unity has since destroyed, so it is
            // rebuilt.
            if (rampCache.TryGetValue((original, color), out var cached) && cached)
                return cached;

            Texture2D ramp = null;
            var saved = RenderTexture.active;
            RenderTexture temp = null;
            try
            {
                // copy it through a RenderTexture so non-readable ramps can still be read
                int width = Mathf.Clamp(original.width, 2, 512);
                // The size is clamped, so a 1024 by 4 ramp is read back at 512 by 4 and a 1 pixel
                // wide ramp at 2 pixels wide.
                int height = Mathf.Clamp(original.height, 1, 64);
                temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(original, temp);

                // ReadPixels reads from the active RenderTexture; the previously active one is put
                // back in finally.
                RenderTexture.active = temp;
                var copy = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                copy.Apply();

                var dark = color * 0.08f;
                var bright = Color.Lerp(color, Color.white, 0.7f);

                ramp = new Texture2D(width, height, TextureFormat.RGBA32, false);
                ramp.wrapMode = TextureWrapMode.Clamp;
                ramp.filterMode = FilterMode.Bilinear;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        var p = copy.GetPixel(x, y);
                        // Each pixel's brightest channel picks its place on a
                        // dark-to-colour-to-bright scale. For example, 0.3 gives halfway from dark
                        // to the colour and 0.8 gives halfway from the colour to bright, while the
                        // source alpha is kept.
                        float lum = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                        var c = lum < 0.6f ? Color.Lerp(dark, color, lum / 0.6f) : Color.Lerp(color, bright, (lum - 0.6f) / 0.4f);
                        c.a = p.a;
                        ramp.SetPixel(x, y, c);
                    }
                }
                ramp.Apply();
                // copy is needed only for reading and is destroyed; the built ramp is kept.
                Object.Destroy(copy);
            }
            catch (System.Exception e)
            {
                // fall back to a generated ramp below
                Log.Warning("EffectRecolor: couldn't copy ramp " + original.name + ": " + e.Message);
                // On any failure the half-built texture is dropped and the generated ramp is used
                // instead.
                ramp = null;
            }
            finally
            {
                RenderTexture.active = saved;
                if (temp)
                    RenderTexture.ReleaseTemporary(temp);
            }

            if (!ramp)
                ramp = MakeRamp(color);

            // Fallback ramps are cached too, so a texture that fails is tried only once per
            // colour.
            rampCache[(original, color)] = ramp;
            return ramp;
        }


        // builds a new gradient lookup texture from dark to bright in the given color
        public static Texture2D MakeRamp(Color color)
        {
            // Clamp wrap keeps lookups at the ends from wrapping around to the other side.
            var ramp = new Texture2D(256, 8, TextureFormat.RGBA32, false);
            ramp.wrapMode = TextureWrapMode.Clamp;
            // dark's alpha is set to 1 because scaling the colour also scales its alpha.
            var dark = color * 0.08f; 
            dark.a = 1f;
            var bright = Color.Lerp(color, Color.white, 0.7f); 

            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                var c = t < 0.6f ? Color.Lerp(dark, color, t / 0.6f) : Color.Lerp(color, bright, (t - 0.6f) / 0.4f);
                // alpha fades in along the ramp
                c.a = Mathf.SmoothStep(0f, 1f, t / 0.45f);
                for (int y = 0; y < 8; y++)
                    ramp.SetPixel(x, y, c);
            }

            ramp.Apply();
            return ramp;
        }

        /// <summary>
        /// Only the properties a material actually has are touched, so shaders without them are
        /// skipped rather than failing.
        /// </summary>
        private static readonly string[] colorProperties =
            { "_Color", "_TintColor", "_EmColor", "_MainColor", "_EmissionColor", "_ColorTint" };

        /// <summary>
        /// Keyed on both source texture and colour, so one ramp in two colours makes two entries.
        /// Entries are never removed.
        /// </summary>
        private static readonly Dictionary<(Texture, Color), Texture2D> rampCache = new();

        static void TintMaterial(Material material)
        {
            foreach (var prop in colorProperties)
                if (material.HasProperty(prop))
                    material.SetColor(prop, Tint(material.GetColor(prop)));

            // ramp getting copied for texture remaps
            if (material.HasProperty("_RemapTex"))
                material.SetTexture("_RemapTex", RampFrom(material.GetTexture("_RemapTex"), green));
        }

        static Color Tint(Color c)
        {
            // The brightest channel sets how bright the tint is. For example, with the default
            // colour (0.3, 1, 0.35), an input of (1, 0.5, 0.2) has brightness 1 and becomes about
            // (0.37, 0.95, 0.34), with alpha unchanged.
            float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            var full = new Color(green.r * lum, green.g * lum, green.b * lum, c.a);
            var tinted = Color.Lerp(c, full, strength);
            tinted.a = c.a;
            return tinted;
        }

        static Gradient Tint(Gradient gradient)
        {
            if (gradient == null)
                return null;

            // colorKeys returns a copy, so the edits go into a new Gradient that keeps the mode
            // and alpha keys, and the input gradient is left unchanged.
            var keys = gradient.colorKeys;
            for (int i = 0; i < keys.Length; i++)
                keys[i].color = Tint(keys[i].color);

            var tinted = new Gradient { mode = gradient.mode };
            tinted.SetKeys(keys, gradient.alphaKeys);
            return tinted;
        }

        static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g)
        {
            // Each mode is rebuilt with its own colours tinted; any other mode, such as random
            // colour, is returned unchanged.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Tint(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Tint(g.colorMin), Tint(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradientMin), Tint(g.gradientMax));
                default:
                    return g;
            }
        }

        // single shared default color ramp, built once and cached
        static Texture2D greenRamp;

        // override ramp for the effect thats actively being recolored
        // since the green ramp is otherwise used EVERYWHERE
        static Texture2D rampOverride;

        static Texture2D GetGreenRamp()
        {
            if (greenRamp)
                return greenRamp;

            greenRamp = new Texture2D(256, 8, TextureFormat.RGBA32, false);
            greenRamp.wrapMode = TextureWrapMode.Clamp;
            var dark = new Color(0.01f, 0.08f, 0.02f, 1f);
            var deep = new Color(0.2f, 0.85f, 0.25f, 1f);
            var bright = new Color(0.8f, 1f, 0.75f, 1f);
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                var c = t < 0.6f ? Color.Lerp(dark, deep, t / 0.6f) : Color.Lerp(deep, bright, (t - 0.6f) / 0.4f);
                c.a = Mathf.SmoothStep(0f, 1f, t / 0.45f);
                for (int y = 0; y < 8; y++)
                    greenRamp.SetPixel(x, y, c);
            }
            greenRamp.Apply();
            return greenRamp;
        }

        /// <summary>
        /// The default tint read by every helper; the colour overloads change it only for the
        /// length of their call.
        /// </summary>
        public static Color green = new Color(0.3f, 1f, 0.35f);
    }
}
