/*
 * Takes over the generation list of custom game modes. Before M_Gamemode.GetGenerationList runs,
 * the prefix looks the mode up in CustomMenu.ModeToMap. If the mode is found, it builds a level
 * holder from the mapped file and makes that holder the only entry in playlistLevelAssets. After
 * the call, the postfix goes through the returned list and sets lastLevel on each "map_" level, so
 * only the final entry is marked true. A failed or thrown build is logged and leaves the mode's
 * existing playlist in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace WKMapLoader
{
    // When a custom mode asks for its generation list, the mode's map is built and becomes its playlist.
    [HarmonyPatch(typeof(M_Gamemode), nameof(M_Gamemode.GetGenerationList))]
    internal static class CustomModeGenerationPatch
    {
        static void Prefix(M_Gamemode __instance)
        {
            Plugin.Log.LogInfo($"[card] GetGenerationList on '{__instance?.gamemodeName}' " +
                               $"(ours: {CustomMenu.ModeToMap.ContainsKey(__instance)}, type {__instance?.modeType}, " +
                               $"player {(ENT_Player.playerObject != null ? "yes" : "no")})");

            // Modes that are not in ModeToMap keep the game's own playlist. The log line above
            // still runs for every mode.
            if (!CustomMenu.ModeToMap.TryGetValue(__instance, out string mapPath))
                return;
            try
            {
                M_Level.LevelAssetHolder holder = Plugin.Instance.BuildHolder(mapPath);
                if (holder != null)
                {
                    // Exactly this run's map.
                    __instance.playlistLevelAssets = new List<M_Level.LevelAssetHolder> { holder };
                    Plugin.Log.LogInfo($"[card] built '{holder.id}' from {mapPath}");
                }
                else Plugin.Log.LogError($"[card] could not build map '{mapPath}'.");
            }
            catch (Exception e) { Plugin.Log.LogError("[card] building map failed: " + e); }
        }

        // Of the maps in the list, only the last one is marked as the last level.
        static void Postfix(M_Gamemode __instance, List<M_Level.LevelAssetHolder> __result)
        {
            if (__result != null)
                for (int i = 0; i < __result.Count; i++)
                {
                    M_Level level = __result[i]?.level;
                    // Only levels named "map_…" are touched, so the game's own levels keep their
                    // lastLevel. For example, three map levels in a row get false, false, true.
                    if (level != null && level.levelName != null && level.levelName.StartsWith("map_"))
                        level.lastLevel = i == __result.Count - 1;
                }

            if (!CustomMenu.ModeToMap.ContainsKey(__instance)) return;
            Plugin.Log.LogInfo("[card] generation list: " + (__result == null ? "null" : string.Join(", ", __result.Select(h => h?.id ?? "null"))));
        }
    }
}
