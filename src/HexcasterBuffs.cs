/*
 * Creates and registers the survivor's eight buffs through Content.CreateAndAddBuff and keeps each
 * one in a static field for other code to read. Icons come from the mod's own sprites first, and
 * otherwise from the game's buff assets. favorBuff and specterBossBuff are given no icon and are
 * marked hidden. hexDebuff must be created before patronBuff, because patronBuff can borrow its
 * icon.
 */
using HexcasterMod.Modules;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static partial class HexcasterBuffs
    {
        public static BuffDef hexDebuff;
        public static BuffDef favorBuff;

        public static BuffDef cursebrandBuff;

        public static BuffDef patronBuff;

        public static BuffDef specterBuff;

        public static BuffDef specterBossBuff;

        public static BuffDef agathysBuff;

        public static void Init(AssetBundle assetBundle)
        {
            // the vanilla death mark icon stands in when the bundle's icon can't load
            string deathMarkAddress = "RoR2/Base/DeathMark/bdDeathMark.asset";
            // Unlike LoadIcon, this fallback has no try block around it.
            Sprite icon = HexcasterIcons.Sprite("texHexIcon.png")
                ?? UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<BuffDef>(deathMarkAddress).WaitForCompletion().iconSprite;

            hexDebuff = Content.CreateAndAddBuff("HexcasterHex",
                icon,
                new Color(0.3f, 0.95f, 0.35f),
                false, true);

            // Falls back to the same game icon as the hex.
            cursebrandBuff = Content.CreateAndAddBuff("HexcasterCursebrand",
                HexcasterIcons.Sprite("texCursebrandIcon.png")
                    ?? LoadIcon(deathMarkAddress),
                new Color(0.55f, 1f, 0.4f),
                false, false);

            favorBuff = Content.CreateAndAddBuff("HexcasterPatronFavor",
                null,
                new Color(0.3f, 0.95f, 0.35f),
                true, false);
            // Hidden, so its missing icon never shows in the buff display.
            favorBuff.isHidden = true;

            patronBuff = Content.CreateAndAddBuff("HexcasterPatron",
                LoadIcon("RoR2/Base/Merc/bdMercExpose.asset") ?? hexDebuff.iconSprite,
                new Color(0.6f, 1f, 0.5f),
                false, false);

            specterBuff = Content.CreateAndAddBuff("HexcasterAccursedSpecter",
                UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<BuffDef>(deathMarkAddress).WaitForCompletion().iconSprite,
                new Color(0.4f, 0.9f, 0.7f),
                false, false);

            specterBossBuff = Content.CreateAndAddBuff("HexcasterAccursedSpecterBoss",
                null,
                Color.white,
                false, false);
            specterBossBuff.isHidden = true;

            agathysBuff = Content.CreateAndAddBuff("HexcasterArmorOfAgathys",
                LoadIcon("RoR2/Base/EliteIce/bdEliteIce.asset")
                    ?? LoadIcon("RoR2/Base/Common/bdArmorBoost.asset"),
                new Color(0.55f, 1f, 0.85f),
                false, false);

            InitHadar();
        }

        /// <summary>
        /// Loads one of the game's own buff icons, or null when it can't be loaded.
        /// </summary>
        private static Sprite LoadIcon(string address)
        {
            try
            {
                // A missing asset or an exception both end up as null, so callers can chain
                // alternatives with ??.
                BuffDef vanilla = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<BuffDef>(address)
                    .WaitForCompletion();
                return vanilla ? vanilla.iconSprite : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
