// Stand-in for the Unity engine's AssetBundle and for Addressables. A bundle here is a placeholder
// text file, one asset a line or block ('#' starts a comment):
//   texture NAME [WIDTH HEIGHT]           a blank Texture2D
//   shader NAME SHADER-NAME [PROPERTY...]  a Shader that Shader.Find then knows by SHADER-NAME
//   prefab NAME ... end                    a prefab: an empty root named NAME, holding
//     node PATH                            empty transforms along a '/' path of names
//     renderer PATH TEXTURE                a SkinnedMeshRenderer on PATH with a blank mesh and one
//                                          "Standard" material whose _MainTex is the bundle's TEXTURE
//     animator PATH                        an Animator on PATH ('.' is the root) with a controller
//     state STATE SECONDS                  a controller state "Base Layer.STATE" and its clip NAME_STATE
//     parameter NAME Bool|Float            a controller parameter
// Asset paths are "assets/sven/<lower-case name>" with .png, .shader or .prefab.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<(string path, Object asset)> assets = new List<(string, Object)>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject prefab = null;
            RuntimeAnimatorController controller = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string[] w = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                switch (w[0])
                {
                    case "texture":
                        var texture = new Texture2D(w.Length > 2 ? int.Parse(w[2]) : 4, w.Length > 3 ? int.Parse(w[3]) : 4) { name = w[1] };
                        bundle.Add(texture, ".png");
                        break;
                    case "shader":
                        Shader shader = Shader.Register(w[2], w.Skip(3).ToArray());
                        bundle.assets.Add(("assets/sven/" + w[1].ToLowerInvariant() + ".shader", shader));
                        break;
                    case "prefab":
                        prefab = new GameObject(w[1], false) { m_IsPrefab = true };
                        controller = null;
                        bundle.Add(prefab, ".prefab");
                        break;
                    case "node":
                        Node(prefab, w[1]);
                        break;
                    case "renderer":
                        var renderer = Node(prefab, w[1]).gameObject.AddComponent<SkinnedMeshRenderer>();
                        renderer.sharedMesh = new Mesh { name = w[1] };
                        var material = new Material(Shader.Find("Standard")) { name = w[2] };
                        material.mainTexture = bundle.LoadAsset<Texture2D>(w[2]);
                        renderer.sharedMaterial = material;
                        break;
                    case "animator":
                        controller = new RuntimeAnimatorController { name = prefab.name };
                        Node(prefab, w[1]).gameObject.AddComponent<Animator>().runtimeAnimatorController = controller;
                        break;
                    case "state":
                        controller.states.Add("Base Layer." + w[1]);
                        controller.animationClips = controller.animationClips.Append(new AnimationClip
                        { name = controller.name + "_" + w[1], length = float.Parse(w[2], CultureInfo.InvariantCulture) }).ToArray();
                        break;
                    case "parameter":
                        controller.parameters.Add(new AnimatorControllerParameter { name = w[1], type = (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), w[2]) });
                        break;
                    case "end":
                        prefab = null;
                        break;
                    default:
                        throw new InvalidDataException("Unknown bundle entry: " + raw);
                }
            }
            return bundle;
        }

        private void Add(Object asset, string extension) => assets.Add(("assets/sven/" + asset.name.ToLowerInvariant() + extension, asset));

        private static Transform Node(GameObject prefab, string path)
        {
            Transform current = prefab.transform;
            if (path == ".") return current;
            foreach (string part in path.Split('/'))
            {
                Transform next = current.Find(part);
                if (!next)
                {
                    next = new GameObject(part, false).transform;
                    next.AttachTo(current);
                }
                current = next;
            }
            return current;
        }

        /// <summary>The asset of type T whose name or path is name, in any case; null when there is none.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (var (path, asset) in assets)
                if (asset is T match && (string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(path, name, StringComparison.OrdinalIgnoreCase)))
                    return match;
            return null;
        }

        public string[] GetAllAssetNames() => assets.Select(a => a.path).ToArray();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        internal TObject result;
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>Not an engine member: the key table, which the game stand-in fills with its own assets.</summary>
        public static readonly Dictionary<string, Object> table = new Dictionary<string, Object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (!(key is string name) || !table.TryGetValue(name, out Object asset))
                throw new InvalidOperationException("InvalidKeyException: No Location found for Key=" + key);
            return new AsyncOperationHandle<TObject> { result = asset is TObject match ? match : default };
        }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] private string m_AssetGUID;
        public AssetReference(string guid) { m_AssetGUID = guid; }
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}
