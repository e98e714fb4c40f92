/*
 * Loads the game's and the asset bundle's prefabs that the survivor uses as they are: a crosshair
 * from the game's resources, an effect from the bundle (registered so EffectManager can spawn
 * it).
 */
using RoR2;
using UnityEngine;

namespace HexcasterMod.Modules
{
    public static class Asset
    {
        // e.g. "Standard" loads StandardCrosshair
        public static GameObject LoadCrosshair(string crosshairName)
        {
            GameObject crosshair = LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
            if (!crosshair)
            {
                Log.Error($"Couldn't load crosshair {crosshairName}");
            }
            return crosshair;
        }

        // null when the bundle has no such prefab
        public static GameObject LoadEffect(AssetBundle assetBundle, string resourceName)
        {
            GameObject effect = assetBundle ? assetBundle.LoadAsset<GameObject>(resourceName) : null;
            if (!effect)
            {
                Log.Error($"Couldn't load effect {resourceName} from the asset bundle");
                return null;
            }

            if (!effect.GetComponent<EffectComponent>())
            {
                effect.AddComponent<EffectComponent>();
            }
            Content.CreateAndAddEffectDef(effect);

            return effect;
        }
    }
}
