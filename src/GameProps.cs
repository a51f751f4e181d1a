using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace WKMapLoader
{
    /// <summary>
    /// The game's own props, looked up by mesh name in a few of the game's
    /// levels (or anything already loaded) and reused as they are.
    /// </summary>
    internal static class GameProps
    {
        static void LoadSources()
        {
            // Tried once per run, even if every source level failed; failures are only logged.
            if (sourcesTried) return;
            sourcesTried = true;
            foreach (var name in SourceLevels)
            {
                try
                {
                    var holder = CL_AssetManager.GetLevelAsset(name);
                    if (holder?.levelAssetReference == null)
                    {
                        Plugin.Log.LogWarning($"Prop source level '{name}' not in the game's database.");
                        continue;
                    }
                    var h = Addressables.LoadAssetAsync<GameObject>(holder.levelAssetReference.RuntimeKey);
                    // Blocks until the level prefab is loaded, so the first lookup may stall a
                    // frame.
                    var go = h.WaitForCompletion();
                    // Handles are kept alive so the loaded levels, and the meshes borrowed from
                    // them, stay in memory.
                    if (h.Status == AsyncOperationStatus.Succeeded && go != null) { handles.Add(h); sources.Add(go); }
                    else Plugin.Log.LogWarning($"Prop source level '{name}' failed to load: {h.OperationException?.Message}");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Prop source level '{name}': {e.Message}"); }
            }
        }

        // Levels loaded only to borrow their props' meshes. Loaded once, kept.
        static readonly string[] SourceLevels = {
            "Training_Level_01",
            "M3_Habitation_Pier_03",
        };
        static bool sourcesTried;
        static readonly List<GameObject> sources = new List<GameObject>();
        static readonly List<AsyncOperationHandle<GameObject>> handles = new List<AsyncOperationHandle<GameObject>>();
        static readonly Dictionary<string, MeshFilter> cache = new Dictionary<string, MeshFilter>();

        /// <summary>
        /// The game's own mesh by name, from the source levels or else from
        /// anything loaded; found once, then cached.
        /// </summary>
        public static bool TryGet(string meshName, out Mesh mesh, out Material[] mats, out CL_Button button)
        {
            mesh = null; mats = null; button = null;
            // A cached filter whose object was destroyed compares equal to null under Unity, so it
            // is looked up again.
            if (!cache.TryGetValue(meshName, out var mf) || mf == null)
            {
                LoadSources();
                // Source levels are searched first; FindObjectsOfTypeAll also sees inactive and
                // asset objects. The first match by mesh name wins, so duplicate names resolve to
                // whichever comes first.
                mf = sources.SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                            .FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == meshName)
                  ?? Resources.FindObjectsOfTypeAll<MeshFilter>()
                            .FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == meshName);
                // A miss is not cached, so each later call for an unknown name searches again.
                if (mf == null) return false;
                cache[meshName] = mf;
                Plugin.Log.LogInfo($"Prop '{meshName}' from '{mf.transform.root.name}/{mf.name}'");
            }
            mesh = mf.sharedMesh;
            // A filter with no renderer yields an empty material array, never null.
            mats = mf.GetComponent<MeshRenderer>()?.sharedMaterials ?? new Material[0];
            button = mf.GetComponent<CL_Button>();
            return true;
        }

        /// <summary>A source-level object with the named mesh, preferring one with buttons under it.</summary>
        public static MeshFilter FindTree(string meshName)
        {
            LoadSources();
            // Unlike TryGet, this is never cached and never falls back to loaded scene objects; it
            // returns null if no source level has the mesh.
            var mf = sources.SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                        .Where(m => m.sharedMesh != null && m.sharedMesh.name == meshName)
                        .OrderByDescending(m => m.GetComponentsInChildren<CL_Button>(true).Length > 0)
                        .FirstOrDefault();
            if (mf != null) Plugin.Log.LogInfo($"Prop tree '{meshName}' from '{mf.transform.root.name}/{mf.name}'");
            return mf;
        }
    }
}
