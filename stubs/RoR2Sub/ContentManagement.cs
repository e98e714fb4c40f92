// Stand-in for the game's RoR2.ContentManagement and RoR2.ExpansionManagement (game not available here):
// content pack providers are collected and run when the host calls ContentManager.LoadContent().
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();

        public int Count => assets.Count;
        public void Add(T[] newAssets) { assets.AddRange(newAssets); }
        public T[] ToArray() => assets.ToArray();
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.masterPrefabs.Add(src.masterPrefabs.ToArray());
            dest.projectilePrefabs.Add(src.projectilePrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.itemDefs.Add(src.itemDefs.ToArray());
            dest.effectDefs.Add(src.effectDefs.ToArray());
            dest.networkSoundEventDefs.Add(src.networkSoundEventDefs.ToArray());
            dest.unlockableDefs.Add(src.unlockableDefs.ToArray());
        }
    }

    public class LoadStaticContentAsyncArgs
    {
        /// <summary>
        /// This does nothing here, whereas the game's args pass the fraction on to its loading
        /// progress.
        /// </summary>
        public void ReportProgress(float progress) { }
    }

    public class GetContentPackAsyncArgs
    {
        public ContentPack output = new ContentPack();
        public void ReportProgress(float progress) { }
    }

    public class FinalizeAsyncArgs
    {
        public void ReportProgress(float progress) { }
    }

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

        public static ContentPack[] allLoadedContentPacks = new ContentPack[0];

        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new ContentPack[providers.Count];
            foreach (IContentPackProvider provider in providers) Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            for (int i = 0; i < providers.Count; i++)
            {
                var args = new GetContentPackAsyncArgs();
                Run(providers[i].GenerateContentPackAsync(args));
                packs[i] = args.output;
                packs[i].identifier = packs[i].identifier ?? providers[i].identifier;
                SkillCatalog.Add(packs[i].skillDefs.ToArray(), packs[i].skillFamilies.ToArray());
                ProjectileCatalog.Add(packs[i].projectilePrefabs);
            }
            allLoadedContentPacks = SkillCatalog.Concat(allLoadedContentPacks, packs);
            ContentPackCatalogs.Assign(packs);
            foreach (IContentPackProvider provider in providers) Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
        }

        private static void Run(IEnumerator routine)
        {
            // This runs a routine, and every routine it yields, to the end at once inside one
            // call, whereas the game spreads content loading over frames.
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner) Run(inner);
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject { }
}
