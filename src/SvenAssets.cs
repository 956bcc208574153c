/*
 * Finds assets in the plugin's bundle, first by exact name and then by matching each bundled
 * path's file name, without its extension, case-insensitively. Icon falls back from a Sprite to a
 * Texture2D that it wraps as a sprite.
 */
using System;
using System.IO;
using UnityEngine;

namespace SvenMod
{
    internal static class SvenAssets
    {
        internal static T Load<T>(string name) where T : UnityEngine.Object
        {
            AssetBundle bundle = SvenPlugin.bundle;
            T asset = bundle.LoadAsset<T>(name);
            if (asset) return asset;
            // Runs only after the exact lookup fails. Every path is scanned, and a match that
            // fails to load as T does not stop the search.
            foreach (string candidate in bundle.GetAllAssetNames())
                if (Path.GetFileNameWithoutExtension(candidate).Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    asset = bundle.LoadAsset<T>(candidate);
                    if (asset) return asset;
                }
            return null;
        }

        internal static Sprite Icon(string name)
        {
            Sprite sprite = Load<Sprite>(name);
            if (sprite) return sprite;
            Texture2D texture = Load<Texture2D>(name);
            // The sprite covers the whole texture with a centered pivot. The result is null when
            // neither a sprite nor a texture is found.
            return texture ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)) : null;
        }
    }
}
