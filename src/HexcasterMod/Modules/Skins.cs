/*
 * Builds a SkinDef for a model. The skin gets its own copy of the renderer infos it is given, so
 * changing a material in the skin leaves the model's defaults alone.
 */
using RoR2;
using UnityEngine;

namespace HexcasterMod.Modules
{
    public static class Skins
    {
        public static SkinDef CreateSkinDef(string skinName, Sprite skinIcon, CharacterModel.RendererInfo[] defaultRendererInfos, GameObject root)
        {
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = skinName;
            skinDef.nameToken = skinName;
            skinDef.icon = skinIcon;
            skinDef.rootObject = root;

            skinDef.rendererInfos = new CharacterModel.RendererInfo[defaultRendererInfos.Length];
            defaultRendererInfos.CopyTo(skinDef.rendererInfos, 0);

            skinDef.gameObjectActivations = new SkinDef.GameObjectActivation[0];
            skinDef.meshReplacements = new SkinDef.MeshReplacement[0];

            return skinDef;
        }
    }
}
