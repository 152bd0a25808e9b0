// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems, TMPro): the
// object tree, copies of it, the UI components, events, textures and the maths that the mod, the
// other stand-ins and the host use. Nothing is drawn: each value is only kept, for the host to read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Object, this class does not override == or Equals, so a destroyed object
    /// still compares unequal to null.
    /// </summary>
    public class Object
    {
        private static int lastId;
        private int id = ++lastId;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        /// <summary>Copies the component's whole GameObject, children included, and returns the copy's counterpart.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            GameObject copy = original.gameObject.Copy(parent);
            return (T)copy.components[original.gameObject.components.IndexOf(original)];
        }

        /// <summary>
        /// The third argument is ignored in this stub, unlike Unity, where it decides whether the
        /// copy keeps its world position under the new parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
            original.Copy(parent);

        /// <summary>
        /// Destroy acts at once here: a component leaves its GameObject's list, and a GameObject is
        /// only detached from its parent, keeping its components and active state; Unity defers
        /// destruction to the end of the frame and destroys a GameObject with all its children.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
            else if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
            }
        }

        // A copy is a new object, so it takes an id of its own.
        protected internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            // A UI object's transform is a RectTransform, as in Unity.
            transform = componentTypes.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in componentTypes.Where(t => t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive GameObject, where Unity waits until the object
            // is activated.
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            // Unity runs Awake as the component is added.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal GameObject Copy(Transform parent)
        {
            // Unlike Unity's Instantiate, no Awake runs on the copied components.
            GameObject copy = (GameObject)CloneObject();
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                copy.Attach((Component)component.CloneObject());
            }

            copy.transform = (Transform)copy.components[components.IndexOf(transform)];
            copy.transform.SetParent(parent);
            foreach (Transform child in transform)
            {
                child.gameObject.Copy(copy.transform);
            }

            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        private List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 position;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only direct children are matched by their exact name; Unity's Find also follows paths
        /// separated by '/'.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        // Walks a copy, so a loop may move or copy the children it meets.
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        protected internal override Object CloneObject()
        {
            Transform copy = (Transform)base.CloneObject();
            copy.children = new List<Transform>();
            copy.parentTransform = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        // With both anchors at one point, as here, the size is the size delta itself.
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                sizeDelta.x = size;
            }
            else
            {
                sizeDelta.y = size;
            }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Abs(float f) => Math.Abs(f);
    }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }

        public int height { get; }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // There is no graphics card to upload the pixels to; they stay readable here.
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept; the rect, pivot and pixelsPerUnit that Unity's Sprite.Create
        /// uses are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public class Material : Object
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        internal List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
    }

    public interface ISelectHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface ISubmitHandler
    {
        void OnSubmit(BaseEventData eventData);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public Material material;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public bool fillCenter = true;
    }

    public class Outline : Behaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData) => Press();

        public void OnSubmit(BaseEventData eventData) => Press();

        // A greyed out or hidden button ignores the press.
        private void Press()
        {
            if (interactable && gameObject.activeInHierarchy)
            {
                onClick.Invoke();
            }
        }

        // The copy gets its own event, holding the same listeners.
        protected internal override Object CloneObject()
        {
            Button copy = (Button)base.CloneObject();
            copy.onClick = new ButtonClickedEvent();
            copy.onClick.listeners.AddRange(onClick.listeners);
            return copy;
        }

        public class ButtonClickedEvent : Events.UnityEvent
        {
        }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    }
}
