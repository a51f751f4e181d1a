// Stand-in for the engine's addressable assets: asset references and loads by key, which finish at
// once. A host says what a key loads with Addressables.Register.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID;

        public AssetReference(string guid) { m_AssetGUID = guid; }

        public object RuntimeKey => m_AssetGUID;
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReference
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }

    public static class Addressables
    {
        static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // Host hook: the asset that a key loads.
        public static void Register(object key, Object asset) => assets[key] = asset;
        internal static void Reset() => assets.Clear();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
            => key != null && assets.TryGetValue(key, out var a) && a is TObject t
                ? new AsyncOperationHandle<TObject>(t, null)
                : new AsyncOperationHandle<TObject>(default, new KeyNotFoundException($"Invalid key '{key}' for a {typeof(TObject).Name}."));
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result, Exception error)
        {
            Result = result;
            OperationException = error;
        }

        public TObject Result { get; }
        public Exception OperationException { get; }
        public AsyncOperationStatus Status => OperationException == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject WaitForCompletion() => Result;
    }
}
