// Stand-in for the engine's addressable assets: asset references and loads by key, which finish at
// once.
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
        // The stand-in world keeps its levels in the asset databases, so no key loads anything here.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
            => new AsyncOperationHandle<TObject>(default, new KeyNotFoundException($"Invalid key '{key}' for a {typeof(TObject).Name}."));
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
