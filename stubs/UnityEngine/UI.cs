// Stand-in for the engine's events (UnityEvent and UnityAction), its UI components (buttons,
// selectables, layout groups, content size fitters) and its scene management (scenes, the active
// scene and its change event, the scene of a game object); EngineState.Reset clears the static state
// of these stand-ins for a fresh start.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // Listeners added in code. Events here carry no persistent (editor-made) calls, and a copy made
    // by Instantiate starts without the original's listeners, as in the engine.
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] private protected List<Delegate> listeners = new List<Delegate>();

        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;

        // Listeners added while the event runs wait for its next Invoke.
        private protected void Each<T>(Action<T> call) where T : Delegate
        {
            foreach (var d in listeners.ToArray()) call((T)d);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() => Each<UnityAction>(a => a());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0) => Each<UnityAction<T0>>(a => a(arg0));
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour { }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public abstract class LayoutGroup : MonoBehaviour { }
    public class HorizontalLayoutGroup : LayoutGroup { }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }

        public string name => SceneManager.NameOf(handle);
        public bool IsValid() => handle != 0;

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        // Scene names by handle; handle 0 is no scene.
        static readonly List<string> names = new List<string> { null, "Main" };
        static readonly Scene active = new Scene(1);

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static void Reset() => activeSceneChanged = null;

        internal static string NameOf(int handle) => handle > 0 && handle < names.Count ? names[handle] : null;

        public static Scene GetActiveScene() => active;
    }
}

namespace UnityEngine
{
    public partial class GameObject
    {
        readonly Scene createdIn = SceneManager.GetActiveScene();

        // The scene that was active when the object's root was made.
        public Scene scene => transform.parent == null ? createdIn : transform.root.gameObject.scene;
    }

    // What a fresh game process starts without: shader globals, pressed keys, scenes and their
    // listeners, the active render texture.
    internal static class EngineState
    {
        internal static void Reset()
        {
            Shader.ResetGlobals();
            InputState.NextFrame();
            SceneManager.Reset();
            RenderTexture.active = null;
        }
    }
}
