/*
 * Adds a sword-shaped favor bar to every HUD and updates it each frame from the PatronController
 * on the HUD's current target body. The two sprites are built once and shared by all HUDs: from
 * the rapier side-view render when it is available, otherwise by supersampling the built-in hilt
 * and blade shapes. Building also records where the blade begins and ends across the sprite and
 * where its top edge sits, and these drive both the fill mapping and the label position. Update
 * reads DisplayFraction and PatronActive, showing filling favor as a percentage and a running
 * patron as seconds left.
 */
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    // The patron's favor bar on the HUD: a sword above the health bar, shown while
    // the HUD's target has a patron. The blade fills with favor, and while the
    // patron is out it shows the time left.
    //
    // Two textures do the drawing: "texHexcasterFavorSword" is the whole sword as
    // the back layer, and "texHexcasterFavorBlade" is the blade alone in white,
    // which the fill image clips. Both come from the rapier model's side view when
    // it renders, otherwise from a simple built-in drawing.
    public class PatronFavorHud : MonoBehaviour
    {
        /// <summary>
        /// Fill tint while favor builds; while the patron is out, Update pulses between this and
        /// fullColor.
        /// </summary>
        private static readonly Color favorColor = new Color(0.2f, 0.85f, 0.3f, 1f);
        private static readonly Color fullColor = new Color(0.6f, 1f, 0.55f, 1f); // while the patron is out

        // Fallback drawing in a 512x64 texture: hilt on the left, blade from x=74
        // to the tip at x=508, tapering from x=430.
        private const int texWidth = 512, texHeight = 64;
        private const float midY = 32f;
        private const float outline = 2.5f;
        private const float pommelX = 14f, pommelRadius = 9f;
        private const float gripStart = 20f, gripEnd = 62f, gripHalf = 5.5f;
        private const float guardStart = 60f, guardEnd = 74f, guardHalf = 25f;
        private const float bladeStart = 74f, taperStart = 430f, tipX = 508f, bladeHalf = 10f;

        /// <summary>
        /// Static, so the first HUD to build creates them and later HUDs reuse them; fillFrom,
        /// fillTo and bladeTop are fractions of the sprite's width and height.
        /// </summary>
        private static Sprite backSprite, bladeSprite;
        private static int spriteWidth, spriteHeight;
        private static float fillFrom, fillTo, bladeTop;

        /// <summary>
        /// Inset shrinks each shape by that many pixels, which is how the outline band is found;
        /// the guard narrows 1.2 pixels per pixel left of x=68, so at x=60 its half-height is 25 -
        /// 9.6 = 15.4.
        /// </summary>
        private static bool InHilt(float x, float y, float inset)
        {
            float dy = Mathf.Abs(y - midY);
            if ((x - pommelX) * (x - pommelX) + dy * dy <= (pommelRadius - inset) * (pommelRadius - inset)) return true;
            if (x >= gripStart + inset && x <= gripEnd - inset && dy <= gripHalf - inset) return true;
            if (x >= guardStart + inset && x <= guardEnd - inset
                && dy <= guardHalf - inset - Mathf.Max(0f, guardEnd - x - 6f) * 1.2f) return true;
            return false;
        }

        private static bool InBlade(float x, float y, float inset)
        {
            // The inset moves only the blade's start; the tip end stays at tipX.
            if (x < bladeStart + inset || x > tipX) return false;
            // Full width up to taperStart, then linear to zero at the tip: at x=469 the half-width
            // is 10 * 39 / 78 = 5.
            float half = x < taperStart ? bladeHalf : bladeHalf * (tipX - x) / (tipX - taperStart);
            return Mathf.Abs(y - midY) <= half - inset;
        }

        /// <summary>
        /// Last value the label was built from; favor keys run 0..100 and patron keys from 1000, so
        /// a switch between states always relabels.
        /// </summary>
        private int lastKey = -1;

        private static void BuildSprites()
        {
            // The back sprite doubles as the built-once flag.
            if (backSprite) return;
            try
            {
                var side = RapierModel.RenderSideView(texWidth);
                if (side != null)
                {
                    spriteWidth = side.width;
                    spriteHeight = side.height;
                    backSprite = MakeSprite(ToColors(side.back), "texHexcasterFavorSword", side.width, side.height);
                    bladeSprite = MakeSprite(ToColors(side.blade), "texHexcasterFavorBlade", side.width, side.height);
                    fillFrom = side.bladeStart;
                    fillTo = side.bladeEnd;
                    // The blade's top edge, measured at the horizontal middle of the blade.
                    int probeX = Mathf.Clamp(Mathf.RoundToInt((fillFrom + fillTo) * 0.5f * side.width), 0, side.width - 1);
                    bladeTop = 0.5f;
                    // Texture rows count from the bottom, so scanning down from the top row finds
                    // the highest pixel whose blade alpha exceeds 127; if none does, bladeTop
                    // stays at half height.
                    for (int row = side.height - 1; row >= 0; row--)
                        if (side.blade[(row * side.width + probeX) * 4 + 3] > 127)
                        {
                            bladeTop = (row + 1f) / side.height;
                            break;
                        }
                    return;
                }
            }
            catch (System.Exception exception)
            {
                Log.Warning($"Patron HUD: couldn't draw the sword model, using the simple one: {exception.Message}");
            }

            // Reached both when the side view returns null and when rendering throws.
            BuildSimpleSprites();
        }

        private static Color32[] ToColors(byte[] rgba)
        {
            // Four bytes per pixel in R, G, B, A order.
            var colors = new Color32[rgba.Length / 4];
            for (int i = 0; i < colors.Length; i++)
                colors[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            return colors;
        }

        // Antialiased rasterisation of the fallback drawing.
        private static void BuildSimpleSprites()
        {
            spriteWidth = texWidth;
            spriteHeight = texHeight;
            // These follow from the constants: the blade's inner edge starts at 74 + 2.5 = 76.5
            // pixels (76.5 / 512), the tip is at 508 / 512, and the top edge is at 32 + 10 = 42 of
            // 64 rows.
            fillFrom = 0.14941406f;
            fillTo = 0.9921875f;
            bladeTop = 42f / 64f;
            var back = new Color32[texWidth * texHeight];
            var blade = new Color32[texWidth * texHeight];
            Color metal = new Color(0.85f, 0.92f, 0.85f, 0.95f);
            Color rib = new Color(0.55f, 0.57f, 0.63f, 1f);
            Color bladeColor = new Color(0.04f, 0.05f, 0.06f, 0.8f);
            Color fullerColor = new Color(0.1f, 0.12f, 0.13f, 0.85f);
            // 4 x 4 subsamples per pixel, so every coverage value is a count out of 16.
            const int samples = 4;
            for (int row = 0; row < texHeight; row++)
                for (int col = 0; col < texWidth; col++)
                {
                    int fullHits = 0, hiltInsetHits = 0, bladeInsetHits = 0;
                    for (int sy = 0; sy < samples; sy++)
                        for (int sx = 0; sx < samples; sx++)
                        {
                            float x = col + (sx + 0.5f) / samples;
                            float y = row + (sy + 0.5f) / samples;
                            bool hilt = InHilt(x, y, 0f);
                            bool onBlade = InBlade(x, y, 0f);
                            if (hilt || onBlade) fullHits++;
                            bool innerHilt = InHilt(x, y, outline);
                            bool innerBlade = InBlade(x, y, outline);
                            // Inner hilt samples take precedence, so a sample counts toward the
                            // blade interior only when it is not inside the inner hilt.
                            if (innerHilt) hiltInsetHits++; else if (innerBlade) bladeInsetHits++;
                        }

                    float n = samples * samples;
                    float coverage = fullHits / n;
                    float hiltCoverage = hiltInsetHits / n;
                    float bladeCoverage = bladeInsetHits / n;
                    // A strip about 4 pixels tall on the centre line between x=83 and the taper
                    // start gets fullerColor; the rest of the blade interior gets bladeColor.
                    bool inFuller = Mathf.Abs(row + 0.5f - midY) < 2f && col > 82 && col < taperStart;
                    Color interiorColor = inFuller ? fullerColor : bladeColor;
                    Color pixel = metal;
                    // Hilt interior blends toward the rib colour, blade interior toward its own
                    // colour, and the uncovered border stays metal, forming the outline.
                    pixel = Color.Lerp(pixel, rib, hiltCoverage);
                    pixel = Color.Lerp(pixel, interiorColor, bladeCoverage);
                    // Alpha follows total coverage, which antialiases the silhouette.
                    pixel.a *= coverage;
                    back[row * texWidth + col] = pixel;
                    // The blade mask is white with the interior's coverage as alpha, so the fill
                    // image's colour alone decides its tint.
                    blade[row * texWidth + col] = new Color(1f, 1f, 1f, bladeCoverage);
                }

            backSprite = MakeSprite(back, "texHexcasterFavorSword", texWidth, texHeight);
            bladeSprite = MakeSprite(blade, "texHexcasterFavorBlade", texWidth, texHeight);
        }

        private static Sprite MakeSprite(Color32[] pixels, string name, int width, int height)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            // Apply uploads the pixels; Clamp wrapping keeps bilinear filtering from sampling the
            // opposite edge.
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
        }

        // The bar's fill fraction for a favor fraction — the blade's span of the
        // sprite, so full reads as a clean full sword.
        private static float BladeFill(float fraction)
        {
            // Maps favor onto the blade's horizontal span rather than the whole sprite: with the
            // fallback drawing, a half-full bar fills to 0.149 + 0.5 * 0.843, about 0.571 of the
            // width.
            return fillFrom + Mathf.Clamp01(fraction) * (fillTo - fillFrom);
        }

        internal static void Hook()
        {
            // Runs after the HUD's own Awake, and the component check keeps it to one bar per HUD.
            On.RoR2.UI.HUD.Awake += (orig, self) =>
            {
                orig(self);
                if (!self.GetComponent<PatronFavorHud>()) self.gameObject.AddComponent<PatronFavorHud>();
            };
        }

        private RoR2.UI.HUD hud;

        private void Start()
        {
            hud = GetComponent<RoR2.UI.HUD>();
            try
            {
                // Failures are logged and leave root unset, so Update then returns straight away.
                Build();
            }
            catch (System.Exception exception)
            {
                Log.Warning($"Patron HUD failed to build: {exception.Message}");
            }
        }

        private GameObject root;
        private Image fillImage;
        private RoR2.UI.HGTextMeshProUGUI label;

        private void Build()
        {
            // Prefers the HUD's main panel and falls back to the HUD's own transform.
            Transform parent = hud && hud.mainUIPanel ? hud.mainUIPanel.transform : (hud ? hud.transform : null);
            if (!parent) return;

            BuildSprites();

            root = new GameObject("HexcasterFavorBar", typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);

            // 320 wide at the artwork's aspect, centred near the bottom of the screen.
            rect.sizeDelta = new Vector2(320f, 320f * spriteHeight / spriteWidth);
            rect.anchoredPosition = new Vector2(0f, 132f);

            var backImage = root.AddComponent<Image>();
            backImage.sprite = backSprite;
            backImage.color = Color.white;
            backImage.raycastTarget = false;

            // Stretched over the whole root, so the blade mask lines up pixel for pixel with the
            // back sprite.
            var fill = new GameObject("Fill", typeof(RectTransform));
            var fillRect = (RectTransform)fill.transform;
            fillRect.SetParent(rect, false);
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
            fillImage = fill.AddComponent<Image>();
            fillImage.sprite = bladeSprite;
            fillImage.type = Image.Type.Filled;
            fillImage.fillMethod = Image.FillMethod.Horizontal;
            fillImage.fillOrigin = 0; // fills from the pommel side
            fillImage.fillAmount = 0f;
            fillImage.color = favorColor;
            fillImage.raycastTarget = false;

            // Built in its own try so the bar still works without a label; Update checks the label
            // before writing to it.
            try
            {
                var labelObject = new GameObject("Label", typeof(RectTransform));
                var labelRect = (RectTransform)labelObject.transform;
                labelRect.SetParent(rect, false);
                // Anchored at the middle of the blade's top edge with the pivot at the
                // bottom of the text, so the label sits just above the sword.
                labelRect.anchorMax = labelRect.anchorMin = new Vector2((fillFrom + fillTo) * 0.5f, bladeTop);
                labelRect.pivot = new Vector2(0.5f, 0f);
                labelRect.sizeDelta = new Vector2(240f, 22f);
                labelRect.anchoredPosition = new Vector2(0, 1f); // snug to the blade
                label = labelObject.AddComponent<RoR2.UI.HGTextMeshProUGUI>();
                label.fontSize = 16f;
                label.alignment = TMPro.TextAlignmentOptions.Bottom; // flush at the blade's top edge, growing upward
                label.color = new Color(0.75f, 1f, 0.75f);
                label.raycastTarget = false;
            }
            catch (System.Exception exception)
            {
                Log.Warning($"Patron HUD label failed: {exception.Message}");
            }

            // Starts hidden until Update finds a target with a PatronController.
            root.SetActive(false);
        }

        // The bar follows the HUD's target body, and hides when that body has no patron.
        private GameObject cachedTarget;
        private CharacterBody cachedBody;
        private PatronController cachedController;

        private void Update()
        {
            if (!root) return;

            // Components are looked up only when the target changes.
            GameObject target = hud ? hud.targetBodyObject : null;
            // Unity's destroyed-object equality means a destroyed target also counts as a change.
            if (target != cachedTarget)
            {
                cachedTarget = target;
                cachedBody = target ? target.GetComponent<CharacterBody>() : null;
                cachedController = cachedBody ? cachedBody.GetComponent<PatronController>() : null;
            }

            var controller = cachedController;
            if (!controller)
            {
                // Hidden whenever the target has no controller, including when there is no target
                // at all.
                if (root.activeSelf) root.SetActive(false);
                return;
            }

            if (!root.activeSelf) root.SetActive(true);
            // While the patron is out this is the time left over the buff's duration, so the blade
            // empties as the patron runs down.
            float fraction = controller.DisplayFraction(out float remaining);
            if (controller.PatronActive)
            {
                // Unscaled time keeps the pulse going while game time is paused or slowed.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f);
                fillImage.color = Color.Lerp(favorColor, fullColor, pulse);
                // Re-labelled only on whole-second steps (and on entering the state).
                int key = 1000 + (remaining > 0f ? Mathf.CeilToInt(remaining) : 0);
                if (label && key != lastKey)
                {
                    lastKey = key;
                    label.text = key > 1000 ? $"PATRON  {key - 1000}s" : "PATRON";
                }
            }
            else
            {
                fillImage.color = favorColor;
                // Whole-number steps only, so the label is rebuilt only when it changes.
                int key = Mathf.RoundToInt(fraction * 100f);
                if (label && key != lastKey)
                {
                    lastKey = key;
                    label.text = $"PATRON'S FAVOR  {key}%";
                }
            }

            // The blade fills with the bar.
            fillImage.fillAmount = fraction <= 0f ? 0f : BladeFill(fraction);
        }
    }
}
