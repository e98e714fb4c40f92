/*
 * Reads a PNG embedded in the mod assembly under "HexcasterMod.Assets." plus the given name,
 * decodes it into an RGBA32 texture, and can wrap that texture in a centred sprite. A missing
 * resource or an exception logs a warning and yields null, and a failed decode yields null without
 * a warning, so callers must test the result.
 */
using System;
using System.IO;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster
{
    /// <summary>Loads icons/sprites embedded in the mod DLL (Assets/*.png). Missing or failed loads return null.</summary>
    public static class HexcasterIcons
    {
        public static Texture2D Texture(string file)
        {
            try
            {
                // The name is appended as given, so it must carry its extension, for example
                // "texHexBody.png" looks up "HexcasterMod.Assets.texHexBody.png".
                var manifest = typeof(HexcasterIcons).Assembly.GetManifestResourceStream("HexcasterMod.Assets." + file);
                if (manifest == null)
                {
                    Log.Warning("Missing icon " + file);
                    return null;
                }
                using (manifest)
                {
                    var data = new byte[manifest.Length];
                    manifest.Read(data, 0, data.Length);
                    // The 2x2 size is only a placeholder, because LoadImage resizes the texture to
                    // the decoded image's dimensions; mipmaps are off.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        name = Path.GetFileNameWithoutExtension(file)
                    };
                    // LoadImage returns false for bytes it cannot decode, and that case returns
                    // null here with no log entry.
                    return ImageConversion.LoadImage(texture, data) ? texture : null;
                }
            }
            catch (Exception e)
            {
                Log.Warning("Couldn't load icon " + file + ": " + e.Message);
                return null;
            }
        }

        /// <summary>Same, as a sprite.</summary>
        public static Sprite Sprite(string file)
        {
            var texture = Texture(file);
            // The rect covers the whole texture, the pivot is its centre, and at 100 pixels per
            // unit a 200-pixel-wide icon spans 2 world units.
            return texture ? UnityEngine.Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f) : null;
        }
    }
}
