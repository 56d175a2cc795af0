// Stand-in for the Unity engine, its UI, TextMeshPro and Netcode: plain objects that hold the values
// EqualInteriors and the example set and read. Nothing is laid out or drawn.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// This destroys at once, children first, and a destroyed component stays in its object's
        /// list. Unity destroys at the end of the frame and removes the component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                foreach (Transform child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
            GameObject.All.Remove(obj as GameObject);
            obj.destroyed = true;
        }

        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            // Unity gives a new GameObject a plain Transform. Here every object gets a
            // RectTransform, which Graphic.rectTransform relies on when it casts.
            AddComponent<RectTransform>();
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            return component;
        }

        /// <summary>
        /// This includes inactive children, which Unity's parameterless overload skips.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        /// <summary>The first active object of that name, or null.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, since nothing here has a position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public record struct Vector2(float x, float y);

    public record struct Color(float r, float g, float b, float a);

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>Set and advanced by whoever loads the scene.</summary>
    public class AsyncOperation
    {
        public float progress { get; set; }
        public bool isDone { get; set; }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new(1f, 1f, 1f, 1f);
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        /// <summary>
        /// Unity clamps fillAmount to 0..1, but this setter keeps any value.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class TMP_FontAsset : ScriptableObject { }

    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}

namespace Unity.Netcode
{
    using UnityEngine;

    public sealed class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool ShutdownInProgress { get; }
        public ulong LocalClientId { get; private set; }

        /// <summary>Listens as server and as client, so this process is client 0.</summary>
        public bool StartHost()
        {
            Singleton = this;
            LocalClientId = 0;
            return IsListening = IsServer = true;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton?.IsServer == true;
    }
}
