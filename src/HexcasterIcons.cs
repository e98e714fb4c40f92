/*
 * Loads image data embedded in the assembly under the HexcasterMod.Assets. prefix and turns it
 * into a Texture2D or a centred Sprite. Sprite builds on Texture. Both return null rather than
 * throw when the resource is missing, can't be read, or fails to decode, and they log a warning
 * for the first two cases.
 */
using System;
using System.IO;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    // Textures and sprites read straight from the dll's embedded resources.
    // Keyed by file name, e.g. Texture("eldritchBlast.png") reads HexcasterMod.Assets.eldritchBlast.png
    public static class HexcasterIcons
    {
        public static Texture2D Texture(string file)
        {
            try
            {
                using (Stream stream = typeof(HexcasterIcons).Assembly
                    .GetManifestResourceStream("HexcasterMod.Assets." + file))
                {
                    if (stream == null)
                    {
                        Log.Warning("Missing icon " + file);
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The 2x2 size is only a placeholder, because LoadImage replaces it with the
                    // image's own size.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.name = Path.GetFileNameWithoutExtension(file);
                    return ImageConversion.LoadImage(texture, bytes) ? texture : null;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Couldn't load icon " + file + ": " + ex.Message);
                return null;
            }
        }

        public static Sprite Sprite(string file)
        {
            Texture2D texture = Texture(file);
            // A null texture tests false here, so a failed load gives a null sprite. The pivot is
            // the centre, at 100 pixels per unit.
            return texture ? UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f) : null;
        }
    }
}
