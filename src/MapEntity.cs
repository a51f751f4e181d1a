/*
 * When the object starts, each of its tags is read once. "placeprefab" tags place a prefab. Every
 * other tag places entities named by its first argument, with an optional count, just above the
 * object's renderer.
 */
using UnityEngine;

namespace WKMapLoader
{
    /// <summary>
    /// Places the entities and prefabs named in its tags when it starts.
    /// </summary>
    public class MapEntity : MonoBehaviour
    {
        public string[] tags = new string[0];

        private void Start()
        {
            var at = Entities.SpotOn(gameObject);
            foreach (var t in tags)
            {
                var a = Tags.Args(t);
                if (Tags.Word(t) == "placeprefab")
                {
                    Prefabs.Place(a[0], Prefabs.Wall(a, transform).HasValue ? transform.position : at,
                        transform.rotation * Vector3.forward, transform, Prefabs.Wall(a, transform), Prefabs.Size(a));
                    continue;
                }
                // A missing, unparsable or too-small count gives one entity, so "0" or "-3" both
                // place 1.
                int n = a.Length > 1 && int.TryParse(a[1], out var figure) ? Mathf.Max(1, figure) : 1;
                Entities.Place(a[0], n, at, transform);
            }
        }
    }
}
