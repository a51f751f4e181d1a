using HarmonyLib;

namespace WKMapLoader
{
    // A level list asking for a "map_" level that the game doesn't know gets the map built from its file.
    [HarmonyPatch(typeof(CL_AssetManager), "GetLevelAsset")]
    internal static class MapLevelLookupPatch
    {
        private static bool building;

        static void Postfix(string name, ref M_Level.LevelAssetHolder __result)
        {
            // Only misses count, because a level the game found is kept. The flag stops a lookup
            // made during a build from building again. The prefix test ignores case.
            if (__result != null || building || name == null || !name.StartsWith("map_", System.StringComparison.OrdinalIgnoreCase))
                return;

            // Substring(4) drops the "map_" prefix, so "map_cave" looks for "cave".
            string mapPath = Plugin.Instance?.FindMapPath(name.Substring(4));
            if (mapPath == null) return;

            // Without a player nothing can be built yet: a placeholder with the name is enough.
            if (ENT_Player.playerObject == null)
            {
                // This placeholder has only an id and no built level.
                __result = new M_Level.LevelAssetHolder { id = name };
                return;
            }

            // The finally block clears the flag even when the build throws, so later lookups are
            // not blocked.
            building = true;
            try { __result = Plugin.Instance.BuildHolder(mapPath); }
            catch (System.Exception e) { Plugin.Log.LogError($"Building {name} for a level list failed: {e}"); }
            finally { building = false; }

            if (__result != null)
                Plugin.Log.LogInfo("Built '" + __result.id + "' from " + mapPath + " for a level list.");
        }
    }
}
