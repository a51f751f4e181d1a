/*
 * Runtime helpers for objects placed by a loaded map. Buttons turns an object into an interactable
 * button with a slightly shrunken solid collider copy. MapLabel, MapSign and MapTitle put
 * TextMeshPro text into the world, each borrowing the font of an enabled text already in the
 * scene. MatTools makes cached flat-colour copies of materials and creates lamps. StartPlatform
 * adds a collider under the first level's spawn. Links walks a component's serialized fields by
 * reflection and passes each object reference through a swap function. MapLabel.Tick is static and
 * reads the All registry, which OnEnable and OnDisable keep current.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace WKMapLoader
{
    // Makes a map object a pressable button: interact layer, "Button" tag, a CL_Button and a solid core.
    internal static class Buttons
    {
        /// <summary>
        /// The object's own layer is replaced with Plugin.InteractLayer, and SolidCore then
        /// supplies a child collider on solidLayer. An existing CL_Button is reused. An
        /// ObjectTagger is added only when none exists, so an existing tagger does not get the
        /// Button tag.
        /// </summary>
        public static void Make(GameObject go, ENT_Player player, int solidLayer)
        {
            go.layer = Plugin.InteractLayer(player, solidLayer);
            if (go.GetComponent<ObjectTagger>() == null) go.AddComponent<ObjectTagger>().AddTag("Button");
            CL_Button button = go.GetComponent<CL_Button>() ?? go.AddComponent<CL_Button>();
            button.pressCooldown = 0.25f;
            SolidCore(go, solidLayer);
        }

        // A solid copy of the button's mesh collider, scaled just under its face.
        public static void SolidCore(GameObject go, int solidLayer)
        {
            MeshCollider mc = go.GetComponent<MeshCollider>();
            // Returns without doing anything if there is no mesh collider with a mesh. A repeat
            // call finds the existing solid_core child and returns, so the core is never
            // duplicated.
            if (mc == null || mc.sharedMesh == null || go.transform.Find("solid_core") != null) return;
            GameObject core = new GameObject("solid_core") { layer = solidLayer };
            core.transform.SetParent(go.transform, false);
            // The child is scaled by 0.96 about the object's origin, so the solid shell sits
            // inside the interact collider. For example, a 1 m button gets a 0.96 m core.
            core.transform.localScale = Vector3.one * 0.96f;
            core.AddComponent<MeshCollider>().sharedMesh = mc.sharedMesh;
        }
    }

    // A label on a map object: its title and description show above it while it is aimed at.
    public class MapLabel : MonoBehaviour
    {
        public string title = "";
        public string description = "";
        /// <summary>
        /// Holds every enabled label. It is shared by all instances and is scanned by Tick.
        /// </summary>
        internal static readonly List<MapLabel> All = new List<MapLabel>();
        /// <summary>
        /// A single text object serves all labels. shown records which label it is currently
        /// displaying.
        /// </summary>
        private static TMPro.TextMeshPro tmp;
        private static MapLabel shown;
        private const float Reach = 8f;

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); if (shown == this) Hide(); }

        /// <summary>
        /// Builds the union of the bounds of enabled MeshRenderers on the object and its children;
        /// other renderer kinds are ignored. If there are none, it falls back to the first child
        /// collider, and then to a 1 m cube at the object's position.
        /// </summary>
        Bounds WorldBounds()
        {
            List<Renderer> meshes = GetComponentsInChildren<Renderer>().Where(x => x.enabled && x is MeshRenderer).ToList();
            if (meshes.Count > 0)
            {
                Bounds b = meshes[0].bounds;
                foreach (Renderer m in meshes.Skip(1)) b.Encapsulate(m.bounds);
                return b;
            }
            Collider col = GetComponentInChildren<Collider>();
            return col != null ? col.bounds : new Bounds(transform.position, Vector3.one);
        }

        // The nearest aimed label within reach shows its text above itself.
        internal static void Tick()
        {
            Camera cam = Camera.main;
            if (cam == null) { Hide(); return; }
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            if (All.Count == 0) { Hide(); return; }
            MapLabel hit = null;
            // nearest starts at Reach, so a label whose bounds are met more than 8 m along the ray
            // is never picked, even if it is the only one hit.
            float nearest = Reach;
            Bounds bounds = new Bounds();
            foreach (MapLabel label in All)
            {
                // Each label's bounds are recomputed on every Tick, so labels on moving objects
                // follow them.
                Bounds b = label.WorldBounds();
                if (b.IntersectRay(ray, out float d) && d < nearest) { hit = label; nearest = d; bounds = b; }
            }
            // Aiming through a wall reads nothing.
            if (hit != null && Physics.Raycast(ray, out RaycastHit wall, nearest, ~0, QueryTriggerInteraction.Ignore)
                && wall.distance < nearest - 0.3f && !wall.transform.IsChildOf(hit.transform)) hit = null;
            // To get here with hit still set, no non-trigger collider outside the label's own
            // hierarchy can lie more than 0.3 m in front of where the ray enters its bounds. For
            // example, with bounds entered at 5 m, a wall at 4.8 m still lets the label show,
            // while a wall at 4 m hides it.
            if (hit == null) { Hide(); return; }
            shown = hit;
            // The title is bold and the description goes on its own smaller line only when it is
            // non-empty. The text sits 0.25 m above the top of the bounds, centred horizontally.
            Show("<b>" + hit.title + "</b>" + (string.IsNullOrEmpty(hit.description) ? "" : "\n<size=55%>" + hit.description + "</size>"),
                 new Vector3(bounds.center.x, bounds.max.y + 0.25f, bounds.center.z), cam, 0.5f);
        }

        private static bool Show(string text, Vector3 at, Camera cam, float minScale)
        {
            // The text object is created on first use. With no font available yet, Show returns
            // false and the next Tick tries again.
            if (tmp == null && !Make()) return false;
            // The text is assigned only when it differs, so an unchanged label isn't re-set every
            // frame.
            if (tmp.text != text) tmp.text = text;
            tmp.gameObject.SetActive(true);
            tmp.transform.position = at;
            // The text is rotated so its forward points from the camera to the text, which makes
            // it face the viewer.
            tmp.transform.rotation = Quaternion.LookRotation(at - cam.transform.position);
            float distance = Vector3.Distance(cam.transform.position, at);
            // The scale follows distance: distance / 5, clamped between minScale and 1.6. At 2 m,
            // 0.4 is raised to 0.5; at 5 m the scale is 1.0; at 10 m, 2.0 is capped at 1.6.
            tmp.transform.localScale = Vector3.one * Mathf.Clamp(distance / 5f, minScale, 1.6f);
            return true;
        }

        /// <summary>
        /// Returns false without creating anything when no font is found. The label object is
        /// created without a parent.
        /// </summary>
        private static bool Make()
        {
            TMPro.TMP_FontAsset font = HudFont();
            if (font == null) return false;
            tmp = new GameObject("map_label").AddComponent<TMPro.TextMeshPro>();
            tmp.font = font;
            tmp.fontSize = 2.2f;
            tmp.alignment = TMPro.TextAlignmentOptions.Bottom;
            // Pivot at the bottom edge: the box hangs entirely above the label.
            tmp.rectTransform.pivot = new Vector2(0.5f, 0f);
            // A 4 × 2 box with wrapping, so a long description wraps within 4 units and grows
            // upward from the bottom pivot.
            tmp.rectTransform.sizeDelta = new Vector2(4f, 2f);
            tmp.enableWordWrapping = true;
            tmp.color = Color.white;
            tmp.richText = true;
            return true;
        }

        // The font of the first enabled text in the scene.
        private static TMPro.TMP_FontAsset HudFont()
        {
            // FindObjectsByType with no sorting gives no fixed order, so when several enabled
            // texts exist, which one supplies the font is not determined.
            foreach (TMPro.TMP_Text t in Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None))
                if (t != null && t.font != null && t.isActiveAndEnabled) return t.font;
            return null;
        }

        private static void Hide()
        {
            shown = null;
            if (tmp != null) tmp.gameObject.SetActive(false);
        }
    }

    // A sign: its text is written on both faces of its thin side.
    public class MapSign : MonoBehaviour
    {
        public string text = "";
        public Vector3 size;
        /// <summary>
        /// Start runs as a coroutine and waits half a second before looking for a font, using the
        /// same test as MapLabel's HudFont. If no enabled text exists by then, the sign stays blank
        /// and never retries.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            yield return new WaitForSeconds(0.5f);
            TMPro.TMP_FontAsset font = null;
            foreach (TMPro.TMP_Text candidate in Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None))
                if (candidate != null && candidate.font != null && candidate.isActiveAndEnabled) { font = candidate.font; break; }
            if (font == null) yield break;

            // The thinner horizontal side decides where the faces go; if x equals z, the faces
            // point along z. For example, size (0.1, 1, 2) has x < z, so the faces lie along ±x at
            // 0.05 + 0.02 = 0.07 m from the centre, with a text box 1.8 wide and 0.8 tall.
            bool alongZ = size.x < size.z;
            Vector3 faceDir = alongZ ? Vector3.right : Vector3.forward;
            float halfThin = (alongZ ? size.x : size.z) / 2f + 0.02f;
            float longSide = alongZ ? size.z : size.x;
            // Uses f = 1 and f = -1 to mirror the position and flip the rotation, so each face's
            // text looks inward and reads from its own outside.
            foreach (float f in new[] { 1f, -1f })
            {
                GameObject go = new GameObject("sign_text");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = faceDir * f * halfThin;
                go.transform.localRotation = Quaternion.LookRotation(-faceDir * f);
                TMPro.TextMeshPro tmp = go.AddComponent<TMPro.TextMeshPro>();
                tmp.font = font;
                tmp.rectTransform.sizeDelta = new Vector2(longSide * 0.9f, size.y * 0.8f);
                // Auto-sizing picks a font size between 0.5 and 20 that fits the text in the box.
                tmp.enableAutoSizing = true;
                tmp.fontSizeMin = 0.5f;
                tmp.fontSizeMax = 20f;
                tmp.alignment = TMPro.TextAlignmentOptions.Center;
                tmp.color = Color.white;
                tmp.richText = true;
                tmp.text = text;
            }
        }
    }

    // A title above its object, yawed flat toward the camera each frame.
    public class MapTitle : MonoBehaviour
    {
        public string text = "";
        private TMPro.TextMeshPro tmp;

        System.Collections.IEnumerator Start()
        {
            // Deferred font lookup: the fonts are found among the scene's enabled texts.
            yield return new WaitForSeconds(0.5f);
            TMPro.TMP_FontAsset font = null;
            foreach (TMPro.TMP_Text candidate in Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None))
                if (candidate != null && candidate.font != null && candidate.isActiveAndEnabled) { font = candidate.font; break; }
            if (font == null) yield break;
            // The text is a child at the object's origin with no offset of its own.
            GameObject go = new GameObject("title_text");
            go.transform.SetParent(transform, false);
            tmp = go.AddComponent<TMPro.TextMeshPro>();
            tmp.font = font;
            tmp.fontSize = 3f;
            tmp.enableWordWrapping = false;
            tmp.alignment = TMPro.TextAlignmentOptions.Center;
            tmp.color = Color.white;
            tmp.outlineWidth = 0.2f;
            tmp.outlineColor = Color.black;
            tmp.richText = true;
            tmp.text = text;
        }

        /// <summary>
        /// Until Start has created the text, tmp is null and nothing rotates.
        /// </summary>
        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (tmp == null || cam == null) return;
            Vector3 toCam = tmp.transform.position - cam.transform.position;
            // Zeroing y keeps the title upright and turns it only about the vertical axis. The
            // sqrMagnitude check skips a camera straight above or below, where the direction would
            // be zero.
            toCam.y = 0f;
            if (toCam.sqrMagnitude > 0.0001f) tmp.transform.rotation = Quaternion.LookRotation(toCam);
        }
    }

    // Tinted copies of materials (cached per material, color and glow) and map lamps.
    public static class MatTools
    {
        /// <summary>
        /// Keyed by source material, exact colour and glow flag. A cached material that has since
        /// been destroyed fails the null check and is rebuilt. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<(Material, Color, bool), Material> cache = new Dictionary<(Material, Color, bool), Material>();
        /// <summary>
        /// Each colour gets one 2×2 point-filtered texture, shared by every tint of that colour.
        /// </summary>
        private static readonly Dictionary<Color, Texture2D> colorTex = new Dictionary<Color, Texture2D>();

        public static Material Tint(Material src, Color color, bool glow)
        {
            if (src == null) return null;
            if (cache.TryGetValue((src, color, glow), out Material mat) && mat != null) return mat;

            if (!colorTex.TryGetValue(color, out Texture2D tex) || tex == null)
            {
                tex = new Texture2D(2, 2) { filterMode = FilterMode.Point };
                tex.SetPixels(Enumerable.Repeat(color, 4).ToArray());
                tex.Apply();
                colorTex[color] = tex;
            }

            // The copy starts from all of src's properties. Its name records glow and the RGB hex;
            // for example, a dull red copy is named WKMap_GlowDull_FF0000.
            mat = new Material(src) { name = (glow ? "WKMap_GlowLit_" : "WKMap_GlowDull_") + ColorUtility.ToHtmlStringRGB(color) };
            // Every set texture but noise and normal maps becomes the plain color; a dull copy gets no emission map.
            foreach (string prop in mat.GetTexturePropertyNames())
            {
                string lower = prop.ToLowerInvariant();
                // Only textures already assigned are replaced. Names are matched by
                // case-insensitive substring, so properties containing "noise", "normal" or "bump"
                // keep their textures.
                if (mat.GetTexture(prop) == null || lower.Contains("noise") || lower.Contains("normal") || lower.Contains("bump")) continue;
                mat.SetTexture(prop, !glow && lower.Contains("emis") ? Texture2D.blackTexture : tex);
            }

            // A dull copy is made matte and non-emissive: emission colours go black, any float
            // whose name contains emis, gloss, smooth, metal or spec is set to 0, and the
            // _EMISSION keyword is turned off.
            if (!glow)
            {
                foreach (string prop in mat.GetPropertyNames(MaterialPropertyType.Vector))
                    if (prop.ToLowerInvariant().Contains("emis")) mat.SetColor(prop, Color.black);
                foreach (string prop in mat.GetPropertyNames(MaterialPropertyType.Float))
                {
                    string lower = prop.ToLowerInvariant();
                    if (lower.Contains("emis") || lower.Contains("gloss") || lower.Contains("smooth") || lower.Contains("metal") || lower.Contains("spec"))
                        mat.SetFloat(prop, 0f);
                }
                mat.DisableKeyword("_EMISSION");
            }

            // These extras are set only when the shader has them. A glowing copy gets an emission
            // multiplier of 3 and shimmer in the tint colour; a dull one gets 0 for both.
            if (mat.HasProperty("_EmissionMultiplier")) mat.SetFloat("_EmissionMultiplier", glow ? 3f : 0f);
            if (mat.HasProperty("_ShimmerColor")) mat.SetColor("_ShimmerColor", color);
            if (mat.HasProperty("_Shimmer")) mat.SetFloat("_Shimmer", glow ? 1f : 0f);
            if (mat.HasProperty("_ShimmerSpeed")) mat.SetFloat("_ShimmerSpeed", 2f);
            if (mat.HasProperty("_ShimmerFrequency")) mat.SetFloat("_ShimmerFrequency", 1f);

            cache[(src, color, glow)] = mat;
            return mat;
        }

        // A lit CL_Lamp at a world position.
        public static GameObject Lamp(Transform parent, Vector3 worldPos, Color color, float range)
        {
            // The world position is set after parenting, so the parent's transform does not offset
            // it. Range, colour and fade are each written to both of their paired fields.
            GameObject go = new GameObject("map_lamp");
            go.transform.SetParent(parent, false);
            go.transform.position = worldPos;
            CL_Lamp lamp = go.AddComponent<CL_Lamp>();
            lamp.lampActive = true;
            lamp.range = lamp.curRange = range;
            lamp.startColor = lamp.color = color;
            lamp.intensity = 1f;
            lamp.attentuation = 1;
            lamp.emissiveMult = 1f;
            lamp.bypassLightmap = 1f;
            lamp.fadeStart = lamp.fadeTarget = 1f;
            return go;
        }
    }

    // A platform under the first level's spawn, so a player never falls out of the map at the start.
    internal static class StartPlatform
    {
        internal const float Size = 27.57f;

        /// <summary>
        /// Acts only when the level is entry 0 of the current branch's tracker and has a spawn
        /// point. An existing start_platform child makes repeat calls do nothing.
        /// </summary>
        internal static void Check(M_Level level)
        {
            WorldLoader.BranchInfo branch = WorldLoader.instance?.GetCurrentBranch();
            if (branch == null || branch.levelTracker.Count == 0 || branch.levelTracker[0].GetLevel() != level || level.spawnPosition == null)
                return;
            if (level.transform.Find("start_platform") != null) return;

            Vector3 spawn = level.spawnPosition.position;
            ENT_Player player = ENT_Player.playerObject;
            // Casts 3.5 m down from 0.5 m above the spawn, ignoring triggers and anything under
            // the player's root, so the player's own colliders don't count as floor.
            RaycastHit[] floors = Physics.RaycastAll(spawn + Vector3.up * 0.5f, Vector3.down, 3.5f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => player == null || !h.collider.transform.IsChildOf(player.transform.root)).ToArray();
            // The platform height is the lowest hit minus 2.5 m, or 1.2 m under the spawn when
            // nothing is hit. For example, with the spawn at y 10 and floors at 9.8 and 8, floorY
            // is 5.5; with no hits it is 8.8. The 0.2 m box is centred 0.1 lower, so its top is at
            // floorY.
            float floorY = floors.Length != 0 ? floors.Min(h => h.point.y) - 2.5f : spawn.y - 1.2f;

            GameObject platform = new GameObject("start_platform");
            platform.transform.SetParent(level.transform, false);
            platform.transform.position = new Vector3(spawn.x, floorY - 0.1f, spawn.z);
            platform.transform.rotation = level.transform.rotation;
            platform.AddComponent<BoxCollider>().size = new Vector3(Size, 0.2f, Size);
            Plugin.Log.LogInfo($"Start platform under '{level.levelName}' at {platform.transform.position} " +
                               $"({(floors.Length != 0 ? "2.5 m under the floor" : "no floor under the spawn")}).");

            // A player already more than 0.5 m below the spawn is teleported back onto it.
            if (player != null && player.transform.position.y < spawn.y - 0.5f)
                player.Teleport(spawn, level.spawnPosition.rotation, false);
        }
    }

    // Rewires the object references of a component (fields, lists, serializable classes and the
    // persistent calls of unity events) through a swap function.
    internal static class Links
    {
        /// <summary>
        /// Only MonoBehaviours are walked. Any exception is logged at debug level and ends the walk
        /// for that component.
        /// </summary>
        public static void Each(Component c, System.Func<Object, Object> swap)
        {
            if (!(c is MonoBehaviour)) return;
            try { Walk(c, swap, 0); }
            catch (System.Exception e) { Plugin.Log.LogDebug("links: " + c.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// The depth limit stops nesting after a few levels of lists and serializable classes,
        /// which also ends reference cycles. A field is written back when its value changed, or
        /// always when its type is a value type, because GetValue returned a boxed copy that was
        /// edited.
        /// </summary>
        private static object Walk(object obj, System.Func<Object, Object> swap, int depth)
        {
            if (obj == null || depth > 4) return obj;
            foreach (FieldInfo field in Fields(obj.GetType()))
            {
                object v = field.GetValue(obj);
                if (v == null) continue;
                object w = Value(v, field.FieldType, swap, depth);
                if (w != v || field.FieldType.IsValueType) field.SetValue(obj, w);
            }
            return obj;
        }

        private static object Value(object v, System.Type type, System.Func<Object, Object> swap, int depth)
        {
            // A live object is replaced only when the swap returns an Object; a non-Object result,
            // including null, keeps the old reference. Destroyed objects are left as they are.
            if (v is Object o) return o == null ? v : (swap(o) is Object picked ? picked : v);
            if (v is UnityEventBase ev) { Event(ev, swap); return v; }
            if (v is string || type.IsPrimitive || type.IsEnum) return v;
            if (v is System.Collections.IList list)
            {
                // The element type comes from the array or the first generic argument. A
                // non-generic IList falls back to object, which is not Interesting, so that list
                // is skipped.
                System.Type elementType = type.IsArray ? type.GetElementType()
                                        : type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
                if (elementType.IsPrimitive || elementType.IsEnum || elementType == typeof(string) || !Interesting(elementType)) return v;
                for (int i = 0; i < list.Count; i++)
                {
                    object inner = list[i];
                    if (inner == null) continue;
                    // Each element is handled by its runtime type, so a list declared with a base
                    // type still reaches the fields of derived elements.
                    object replaced = Value(inner, inner.GetType(), swap, depth + 1);
                    // Struct elements are always written back, because list[i] returned a copy.
                    if (!ReferenceEquals(replaced, inner) || elementType.IsValueType) list[i] = replaced;
                }
                return v;
            }
            // A value type gets rebuilt and written back by the caller.
            if (Interesting(type) && !typeof(Object).IsAssignableFrom(type)) return Walk(v, swap, depth + 1);
            return v;
        }

        /// <summary>
        /// True for Unity objects, Unity events, and [Serializable] types from the game's
        /// Assembly-CSharp. Serializable classes from other assemblies are not descended into.
        /// </summary>
        private static bool Interesting(System.Type t)
        {
            return typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t) ||
                   (t.IsSerializable && t.Assembly.GetName().Name == "Assembly-CSharp");
        }

        // Targets and object arguments of persistent calls get the same swap.
        private static void Event(UnityEventBase ev, System.Func<Object, Object> swap)
        {
            // m_PersistentCalls and m_Calls are private to UnityEventBase and are read by
            // reflection. If either cannot be found, the event is left unchanged.
            object calls = PersistentCallsField?.GetValue(ev);
            if (calls == null) return;
            System.Collections.IList list = calls.GetType().GetField("m_Calls", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(calls) as System.Collections.IList;
            if (list == null) return;
            bool wired = false;
            foreach (object call in list)
            {
                if (call == null) continue;
                FieldInfo targetField = call.GetType().GetField("m_Target", BindingFlags.Instance | BindingFlags.NonPublic);
                // As with fields, a swap that returns nothing keeps the old reference.
                if (targetField?.GetValue(call) is Object target && target != null)
                {
                    if (swap(target) is Object picked && picked != target) { targetField.SetValue(call, picked); wired = true; }
                }
                object arg = call.GetType().GetField("m_Arguments", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(call);
                FieldInfo objectArg = arg?.GetType().GetField("m_ObjectArgument", BindingFlags.Instance | BindingFlags.NonPublic);
                if (objectArg?.GetValue(arg) is Object value && value != null)
                {
                    if (swap(value) is Object picked && picked != value) { objectArg.SetValue(arg, picked); wired = true; }
                }
            }
            // Re-wired calls need the event's call cache rebuilt.
            if (wired) DirtyPersistentCallsMethod?.Invoke(ev, null);
        }

        /// <summary>
        /// The field lists are computed once per type and reused for every component of that type.
        /// </summary>
        private static readonly Dictionary<System.Type, FieldInfo[]> fields = new Dictionary<System.Type, FieldInfo[]>();
        private static readonly FieldInfo PersistentCallsField = typeof(UnityEventBase).GetField("m_PersistentCalls", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo DirtyPersistentCallsMethod = typeof(UnityEventBase).GetMethod("DirtyPersistentCalls", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Gathers fields declared up the base-type chain, stopping at MonoBehaviour or object, so
        /// Unity's own base-class fields are never visited. A field counts only if Unity would
        /// serialize it (public or [SerializeField], not [NonSerialized], not readonly) and its
        /// type is Interesting or it is a list of Interesting elements.
        /// </summary>
        private static FieldInfo[] Fields(System.Type t)
        {
            if (fields.TryGetValue(t, out FieldInfo[] cached)) return cached;
            List<FieldInfo> all = new List<FieldInfo>();
            for (System.Type walk = t; walk != null && walk != typeof(MonoBehaviour) && walk != typeof(object); walk = walk.BaseType)
                foreach (FieldInfo fi in walk.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!fi.IsNotSerialized && !fi.IsInitOnly &&
                        ((fi.IsPublic || fi.GetCustomAttribute<SerializeField>() != null) && Interesting(fi.FieldType) || ListOf(fi)))
                        all.Add(fi);
            return fields[t] = all.ToArray();
        }

        /// <summary>
        /// Arrays and generic IList types qualify by their element type; for example,
        /// List&lt;GameObject&gt; qualifies and int[] does not.
        /// </summary>
        private static bool ListOf(FieldInfo fi)
        {
            if (fi.IsNotSerialized || fi.IsInitOnly || (!fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null)) return false;
            System.Type t = fi.FieldType;
            System.Type element = t.IsArray ? t.GetElementType()
                                : (t.IsGenericType && typeof(System.Collections.IList).IsAssignableFrom(t) ? t.GetGenericArguments()[0] : null);
            return element != null && Interesting(element);
        }
    }
}
