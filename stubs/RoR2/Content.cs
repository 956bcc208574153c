// Stand-in for the game's content loading (RoR2.ContentManagement): providers are collected, loaded,
// asked for their packs and finalised, and the packs fill the catalogs that give indices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.projectilePrefabs.Add(src.projectilePrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
        }
    }

    public abstract class ContentLoadArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float fraction) => progress = fraction;
    }
    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public class GetContentPackAsyncArgs : ContentLoadArgs { public readonly ContentPack output = new ContentPack(); }
    public class FinalizeAsyncArgs : ContentLoadArgs { }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        /// <summary>The game's content loading, which the host starts once the plug-ins are loaded.</summary>
        public static void LoadContentPacks()
        {
            RoR2Content.Load();
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            // Run drives each routine to its end at once in this stub, unlike the game, which
            // steps content loading over many frames.
            foreach (IContentPackProvider provider in providers) Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var packs = new List<ContentPack>();
            foreach (IContentPackProvider provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (IContentPackProvider provider in providers) Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            // Only buffs, bodies and survivors reach a catalog here, and survivors come only from
            // the providers' packs; the game also indexes the packs' skills, skill families, state
            // types and projectiles, and lists its own survivors.
            BuffCatalog.SetBuffDefs(RoR2Content.buffDefs.Concat(packs.SelectMany(p => p.buffDefs)));
            BodyCatalog.SetBodyPrefabs(RoR2Content.bodyPrefabs.Concat(packs.SelectMany(p => p.bodyPrefabs)));
            SurvivorCatalog.allSurvivorDefs = packs.SelectMany(p => p.survivorDefs).ToArray();
        }

        private static void Run(IEnumerator routine)
        {
            while (routine.MoveNext()) if (routine.Current is IEnumerator inner) Run(inner);
        }
    }
}
