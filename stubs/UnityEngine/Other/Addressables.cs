// Stand-in for Unity's Addressables (not available here): keys the game stand-in registered give their
// placeholder at once; other keys give a failed handle with a null Result.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<string, object> assets = new Dictionary<string, object>();

        internal static void Register(string key, object asset) => assets[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            object found = null;
            if (key is string s) assets.TryGetValue(s, out found);
            return new AsyncOperationHandle<T>(found is T t ? t : default, found is T);
        }
    }

    public class AssetReference
    {
        public string AssetGUID { get; }
        public AssetReference(string guid) { AssetGUID = guid; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public bool IsDone => true;

        internal AsyncOperationHandle(TObject result, bool found)
        {
            Result = result;
            Status = found ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        }

        public TObject WaitForCompletion() => Result;

        // the load is already done, so a handler runs as soon as it is added
        public event Action<AsyncOperationHandle<TObject>> Completed { add => value(this); remove { } }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation { }
}
