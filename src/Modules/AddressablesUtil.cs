/*
 * Loads an Addressables asset by key, blocking the calling thread until the load finishes.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace SvenMod.Modules
{
    internal static class AddressablesUtil
    {
        public static T Load<T>(string key) where T : Object
        {
            try
            {
                T loaded = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
                // A missing asset is logged but still returned as null, the same result a thrown
                // exception yields.
                if (!loaded) Log.Error("Addressables key resolved to null: " + key);
                return loaded;
            }
            catch (System.Exception exception) { Log.Error($"Addressables load failed for {key}: {exception}"); return default; }
        }
    }
}
