/*
 * Registers the Arms of Hadar buff with a green tint and the game's entangle icon; hadarBuff stays
 * null until InitHadar runs.
 */
using HexcasterMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HexcasterMod.Survivors.Hexcaster
{
    public static partial class HexcasterBuffs
    {
        public static BuffDef hadarBuff;

        // Hadar's tendrils: the game's entangle icon
        private static void InitHadar()
        {
            // WaitForCompletion blocks until the addressable loads, so the icon is ready here.
            hadarBuff = Content.CreateAndAddBuff("HexcasterArmsOfHadar",
                Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/Treebot/bdEntangle.asset").WaitForCompletion().iconSprite,
                new Color(0.3f, 0.95f, 0.35f),
                false, false);
        }
    }
}
