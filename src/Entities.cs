using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>Entities a map can scatter: crates, conveyors, or anything the
    /// game itself can spawn.</summary>
    internal static class Entities
    {
        /// <summary>
        /// Find an entity by name: the game manager's entity prefabs first,
        /// then the game's item prefabs. Exact name, then the shortest name
        /// holding every word; explosive ones only when asked for.
        /// </summary>
        public static GameObject Find(string name)
        {
            // Entity prefabs come before item prefabs, so on equal matches an entity wins.
            var pool = new List<GameObject>();
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.gameEntityPrefabs != null)
                pool.AddRange(CL_GameManager.gMan.gameEntityPrefabs
                    .Where(e => e != null).Select(e => e.gameObject));
            pool.AddRange(CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs.Where(p => p != null));

            // An exact name, in any case, beats any partial match.
            var exact = pool.FirstOrDefault(p => p.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            var lower = name.ToLowerInvariant();
            // Each word split on '_', '-' or a space must appear in the name. For example, "small
            // crate" matches "Crate_Small". The shortest match wins, and ties keep pool order.
            var words = lower.Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return pool.Where(p => words.All(w => p.name.ToLowerInvariant().Contains(w)))
                       .Where(p => lower.Contains("explo") || !p.name.ToLowerInvariant().Contains("explo"))
                       .OrderBy(p => p.name.Length)
                       .FirstOrDefault();
        }

        public static int Place(string name, int count, Vector3 at, Transform near)
        {
            var entity = Find(name);
            if (entity == null)
            {
                Plugin.Say($"placeentity: nothing called '{name}'.");
                return 0;
            }
            // Copies go under the enclosing M_Level. Without one they go to the scene root.
            var parent = near != null ? near.GetComponentInParent<M_Level>()?.transform : null;

            for (int i = 0; i < count; i++)
            {
                // Stacked entities fan out; a single one is dropped dead on top.
                var off = count == 1 ? Vector3.zero
                          : Quaternion.Euler(0, 360f * i / count, 0) * Vector3.forward * (0.35f + 0.08f * count);
                var pos = at + off;
                var rot = Quaternion.identity;

                // Down onto whatever lies below, up to 6 m.
                bool hit = Physics.Raycast(pos + Vector3.up * 0.5f, -Vector3.up, out var hitInfo, 6f,
                                           ~0, QueryTriggerInteraction.Ignore);
                if (hit) { pos = hitInfo.point; rot = Quaternion.FromToRotation(Vector3.up, hitInfo.normal); }

                // Pickups lie at a random turn and tilt.
                if (entity.GetComponentInChildren<Item_Object>(true) != null)
                    rot = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f),
                                               hit ? hitInfo.normal : Vector3.up) * rot
                        * Quaternion.AngleAxis(UnityEngine.Random.Range(10f, 25f), Vector3.right);

                var go = UnityEngine.Object.Instantiate(entity, pos, rot, parent);
                if (hit)
                {
                    var ge = go.GetComponent<GameEntity>();
                    if (ge != null && ge.spawnWithBounds)
                    {
                        var col = go.GetComponent<Collider>();
                        // The copy is pushed out along the surface normal by half its collider's
                        // diagonal, so it does not sink into the ground.
                        if (col != null) go.transform.position += hitInfo.normal * col.bounds.extents.magnitude;
                    }
                }

                // No spawn-chance roll on start for a placed copy.
                foreach (var ch in go.GetComponentsInChildren<UT_SpawnChance>(true))
                    ch.checkOnStart = false;

                // Instantiate copies the prefab's active state, so an inactive prefab is switched
                // on here.
                go.SetActive(true);
            }
            // This returns the count asked for, whether or not each copy stayed.
            return count;
        }

        /// <summary>Just above the top of the object's renderer, or its
        /// position if it has none.</summary>
        public static Vector3 SpotOn(GameObject go)
        {
            // Only a renderer on the object itself is used, not one on its children.
            var r = go.GetComponent<Renderer>();
            if (r == null) return go.transform.position;
            var b = r.bounds;
            return new Vector3(b.center.x, b.max.y + 0.3f, b.center.z);
        }
    }
}
