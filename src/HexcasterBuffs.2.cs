using HexcasterMod.Modules;
using R2API;
using RoR2;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static class HexcasterBuffs
    {
        public static BuffDef armorBuff;
        public static BuffDef hexDebuff;
        public static BuffDef hadarBuff;
        public static BuffDef favorBuff;
        public static BuffDef cursebrandBuff;
        public static BuffDef patronBuff;

        public static BuffDef specterBuff;
        public static BuffDef specterBossBuff;

        public static void Init(AssetBundle assetBundle)
        {
            armorBuff = Content.CreateAndAddBuff("HexcasterArmorBuff",
                LegacyResourcesAPI.Load<BuffDef>("BuffDefs/HiddenInvincibility").iconSprite,
                Color.white,
                false,
                false);

            // the Hex: our embedded icon, or the game's death mark icon as a fallback
            string hexIconFile = "texHexIcon.png";
            // If the embedded icon cannot be loaded, the death mark icon is used instead.
            Sprite hexIcon = LoadEmbeddedIcon(hexIconFile) ?? Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/DeathMark/bdDeathMark.asset").WaitForCompletion().iconSprite;
            hexDebuff = Content.CreateAndAddBuff("HexcasterHex",
                hexIcon,
                new Color(0.3f, 0.95f, 0.35f),
                false,
                isDebuff: true);

            // Hadar's tendrils: the game's entangle icon
            hadarBuff = Content.CreateAndAddBuff("HexcasterArmsOfHadar",
                Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/Treebot/bdEntangle.asset").WaitForCompletion().iconSprite,
                new Color(0.3f, 0.95f, 0.35f),
                false, false);

            // the Cursebrand from the curse-burst
            cursebrandBuff = Content.CreateAndAddBuff("HexcasterCursebrand",
                LoadEmbeddedIcon("texCursebrandIcon.png") ?? LoadIcon("RoR2/Base/DeathMark/bdDeathMark.asset"),
                new Color(0.55f, 1f, 0.4f),
                false, false);

            // Favor: a hidden, stacking resource
            favorBuff = Content.CreateAndAddBuff("HexcasterPatronFavor", null, new Color(0.3f, 0.95f, 0.35f), true, false);
            favorBuff.isHidden = true;

            // the Patron, out and fighting
            patronBuff = Content.CreateAndAddBuff("HexcasterPatron",
                LoadIcon("RoR2/Base/Merc/bdMercExpose.asset") ?? hexDebuff.iconSprite,
                new Color(0.6f, 1f, 0.5f),
                false, false);

            specterBuff = Content.CreateAndAddBuff("HexcasterAccursedSpecter",
                Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/DeathMark/bdDeathMark.asset").WaitForCompletion().iconSprite,
                new Color(0.4f, 0.9f, 0.7f),
                false, false);

            // A hidden, iconless flag that marks boss specters apart from ordinary ones.
            specterBossBuff = Content.CreateAndAddBuff("HexcasterAccursedSpecterBoss", null, Color.white, false, false);
            specterBossBuff.isHidden = true;
        }

        /// <summary>
        /// Reads a PNG embedded under HexcasterMod.Assets. It returns null for a missing resource,
        /// an undecodable image, or any thrown error, so the caller's fallback is used.
        /// </summary>
        private static Sprite LoadEmbeddedIcon(string file)
        {
            try
            {
                using (Stream stream = typeof(HexcasterBuffs).Assembly.GetManifestResourceStream("HexcasterMod.Assets." + file))
                {
                    if (stream == null) { Log.Warning("Missing icon " + file); return null; }

                    // The buffer is sized from the stream length, which assumes a single Read
                    // fills it.
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);

                    // LoadImage replaces the 2x2 placeholder with the image's real size.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };

                    if (!texture.LoadImage(bytes)) return null;

                    // The pivot is centred and the scale is 100 pixels per unit.
                    return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception ex) { Log.Warning("Couldn't load icon " + file + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// Returns null instead of throwing when the address cannot be loaded, so it can be chained
        /// with ??.
        /// </summary>
        private static Sprite LoadIcon(string address)
        {
            try
            {
                BuffDef buff = Addressables.LoadAssetAsync<BuffDef>(address).WaitForCompletion();
                return buff ? buff.iconSprite : null;
            }
            catch { return null; }
        }
    }
}
