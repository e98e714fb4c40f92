/*
 * Loads a material from the asset bundle by name.
 */
using UnityEngine;

namespace HexcasterMod.Modules
{
    public static class Materials
    {
        // null when the bundle has no such material; the renderer then keeps its own
        public static Material LoadMaterial(AssetBundle assetBundle, string materialName)
        {
            Material material = assetBundle ? assetBundle.LoadAsset<Material>(materialName) : null;
            if (!material)
            {
                Log.Error($"Couldn't load material {materialName} from the asset bundle");
            }
            return material;
        }
    }
}
