// Stand-in for the game's (RoR2) content loading and application start: content packs and their providers, the load event, layer indices, and the host calls that run them.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public partial class LoadStaticContentAsyncArgs
    {
        public float progress;
        public void ReportProgress(float value) => progress = value;
    }

    public partial class GetContentPackAsyncArgs
    {
        public ContentPack output = new ContentPack();
        public float progress;
        public void ReportProgress(float value) => progress = value;
    }

    public partial class FinalizeAsyncArgs
    {
        public float progress;
        public void ReportProgress(float value) => progress = value;
    }

    public partial class NamedAssetCollection<T>
    {
        private readonly List<T> assets = new List<T>();
        public int Length => assets.Count;
        public T this[int index] => assets[index];
        public void Add(T[] items) => assets.AddRange(items);
        internal void CopyFrom(NamedAssetCollection<T> source)
        {
            assets.Clear();
            assets.AddRange(source.assets);
        }
    }

    public partial class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
        }
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        internal static List<IContentPackProvider> CollectProviders()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            return providers;
        }
    }
}

namespace RoR2
{
    public static partial class RoR2Application
    {
        public static Action onLoad;
    }

    public partial struct LayerIndex
    {
        public int intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public int mask => 1 << intVal;
    }

    public static partial class StandInHost
    {
        // The packs the last RunContentLoad made, one per provider.
        public static readonly List<ContentPack> contentPacks = new List<ContentPack>();

        // As the game does: collects the providers, then runs each one's three steps to the end.
        public static List<ContentPack> RunContentLoad()
        {
            contentPacks.Clear();
            // Each provider runs all three steps before the next provider starts, whereas the
            // game's ContentManager finishes one step across all providers before beginning the
            // next.
            foreach (IContentPackProvider provider in ContentManager.CollectProviders())
            {
                var generate = new GetContentPackAsyncArgs();
                RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                RunToEnd(provider.GenerateContentPackAsync(generate));
                RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                contentPacks.Add(generate.output);
            }
            return contentPacks;
        }

        public static void FireOnLoad() => RoR2Application.onLoad?.Invoke();

        private static void RunToEnd(IEnumerator routine)
        {
            // A yielded nested enumerator runs to its end inline; any other yielded value, such as
            // a wait, is stepped past at once, so nothing here waits on time or frames.
            while (routine.MoveNext())
                if (routine.Current is IEnumerator nested) RunToEnd(nested);
        }
    }
}

namespace HG
{
    internal static class HGNamespace { }
}
