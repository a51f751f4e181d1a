// Stand-in for the game's asset databases and their manager.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<M_Level.LevelAssetHolder> levelAssets = new List<M_Level.LevelAssetHolder>();
    public List<M_Gamemode> gamemodeAssets = new List<M_Gamemode>();
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<Perk> perkAssets = new List<Perk>();
}

public static class CL_AssetManager
{
    private static readonly Dictionary<string, WKAssetDatabase> databases = new Dictionary<string, WKAssetDatabase>();
    private static WKAssetDatabase combined;

    public static void AddNewDatabase(string id, WKAssetDatabase database)
    {
        databases[id] = database;
        RefreshDatabaseList();
    }

    public static void RemoveDatabase(string id)
    {
        databases.Remove(id);
        RefreshDatabaseList();
    }

    // The combined database is rebuilt on its next request.
    public static void RefreshDatabaseList() => combined = null;

    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        if (combined != null) return combined;
        combined = ScriptableObject.CreateInstance<WKAssetDatabase>();
        combined.id = "combined";
        foreach (WKAssetDatabase db in databases.Values)
        {
            if (db == null) continue;
            combined.levelAssets.AddRange(db.levelAssets);
            combined.gamemodeAssets.AddRange(db.gamemodeAssets);
            combined.itemPrefabs.AddRange(db.itemPrefabs);
            combined.perkAssets.AddRange(db.perkAssets);
        }
        return combined;
    }

    // The holder whose id or level is named 'name', searched in one database when one is named.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static M_Level.LevelAssetHolder GetLevelAsset(string name, string databaseId = "")
    {
        foreach (var kv in databases)
        {
            if (kv.Value == null || (!string.IsNullOrEmpty(databaseId) && kv.Key != databaseId)) continue;
            foreach (M_Level.LevelAssetHolder holder in kv.Value.levelAssets)
                if (holder != null && (holder.id == name || (holder.level != null && holder.level.levelName == name)))
                    return holder;
        }
        return null;
    }
}
