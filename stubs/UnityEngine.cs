// Stand-in for the Unity engine (UnityEngine), which a .NET build can't have: a plain replacement
// with only the members that the game's scripts call, plus the few that the start needs to build
// scenes. The frame loop that runs them is in FrameLoop.cs. Written from the callers, not Unity's
// code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        /// <summary>
        /// False for null and for a destroyed object, as in Unity.
        /// </summary>
        public static implicit operator bool(Object _object)
        {
            return _object is not null && !_object.destroyed;
        }

        public static GameObject Instantiate(GameObject _original, Transform _parent)
        {
            return FrameLoop.Copy(_original, _parent);
        }

        /// <summary>
        /// This takes only a GameObject; Unity's Destroy takes any Object, including components and
        /// assets.
        /// </summary>
        public static void Destroy(GameObject _object)
        {
            FrameLoop.Destroy(_object);
        }

        internal Object Clone()
        {
            return (Object)MemberwiseClone();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly int order;
        internal bool active = true;

        public GameObject(string _name)
        {
            name = _name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            order = FrameLoop.Register(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool _value)
        {
            FrameLoop.SetActive(this, _value);
        }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() where T : class
        {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>() where T : class
        {
            // This also searches inactive children; Unity's default call skips components on
            // inactive objects.
            return GetComponent<T>() ?? transform.children.Select(x => x.gameObject.GetComponentInChildren<T>()).FirstOrDefault(x => x != null);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            FrameLoop.FillSerializableFields(component);
            components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                FrameLoop.Wake(behaviour);
            }
            return component;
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

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }
    }

    /// <summary>
    /// Enumerates its children, as in Unity.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform _parent)
        {
            parent?.children.Remove(this);
            parent = _parent;
            _parent?.children.Add(this);
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToList().GetEnumerator();
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
        internal bool started;

        /// <summary>
        /// This returns nothing and starts the routine even on an inactive object. Unity's
        /// StartCoroutine returns a Coroutine, and on an inactive object it logs an error and
        /// starts nothing.
        /// </summary>
        public void StartCoroutine(IEnumerator _routine)
        {
            FrameLoop.StartCoroutine(this, _routine);
        }
    }

    public class ScriptableObject : Object
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string _header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenuAttribute : Attribute
    {
        public readonly string menuItem;

        public ContextMenuAttribute(string _menuItem)
        {
            menuItem = _menuItem;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName;
        public string menuName;
        public int order;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object _message, Object _context = null)
        {
            Console.WriteLine(_message);
        }

        public static void LogWarning(object _message, Object _context = null)
        {
            Console.WriteLine("Warning: " + _message);
        }

        public static void LogError(object _message, Object _context = null)
        {
            Console.WriteLine("Error: " + _message);
        }

        public static void LogException(Exception _exception, Object _context = null)
        {
            Console.WriteLine("Exception: " + _exception);
        }
    }

    /// <summary>
    /// Kept in memory for the run.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static bool HasKey(string _key) => values.ContainsKey(_key);

        public static string GetString(string _key) => values.GetValueOrDefault(_key, "");

        public static void SetString(string _key, string _value)
        {
            values[_key] = _value;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Sends OnApplicationQuit to every woken component, then the frame loop stops; the process
        /// goes on.
        /// </summary>
        public static void Quit()
        {
            FrameLoop.Quit();
        }

        /// <summary>
        /// There is no browser here: the address is printed.
        /// </summary>
        public static void OpenURL(string _url)
        {
            Console.WriteLine("Opening " + _url);
        }
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static int Range(int _min, int _max) => random.Next(_min, _max);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float _r, float _g, float _b, float _a = 1f)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }

        public static Color blue => new Color(0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f);

        /// <summary>
        /// The cast truncates without rounding or clamping. For example, 0.5 gives 127 here, where
        /// Unity rounds to 128, and a value above 1 isn't clamped to 255 as Unity does.
        /// </summary>
        public static implicit operator Color32(Color _color) => new Color32((byte)(_color.r * 255), (byte)(_color.g * 255), (byte)(_color.b * 255), (byte)(_color.a * 255));
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte _r, byte _g, byte _b, byte _a)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float _x, float _y, float _width, float _height)
        {
            x = _x;
            y = _y;
            width = _width;
            height = _height;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public static Vector2 zero => new Vector2();
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored; Unity's sprite shows only the part of the texture inside
        /// the rect.
        /// </summary>
        public static Sprite Create(Texture2D _texture, Rect _rect, Vector2 _pivot) => new Sprite { texture = _texture };
    }

    public static class Resources
    {
        /// <summary>
        /// This does nothing and returns nothing; Unity's frees unreferenced assets and returns an
        /// AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets()
        {
        }
    }

    /// <summary>
    /// A blank placeholder: only its name.
    /// </summary>
    public class AudioClip : Object
    {
    }

    /// <summary>
    /// There is no sound here: it only holds its clip.
    /// </summary>
    public class AudioSource : Component
    {
        public AudioClip clip;

        public void Play()
        {
        }

        public void Stop()
        {
        }

        public void PlayOneShot(AudioClip _clip)
        {
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>
    /// Its encoded form is binary PPM (P6), the stand-in renderer's image format, whatever the
    /// Encode method's name says.
    /// </summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D(int _width, int _height)
        {
            width = _width;
            height = _height;
            pixels = new Color32[_width * _height];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] _pixels)
        {
            pixels = (Color32[])_pixels.Clone();
        }

        public void SetPixels(Color[] _pixels)
        {
            pixels = _pixels.Select(x => (Color32)x).ToArray();
        }

        public void Apply()
        {
        }

        public byte[] EncodeToJPG()
        {
            byte[] header = Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n");
            return header.Concat(pixels.SelectMany(x => new[] { x.r, x.g, x.b })).ToArray();
        }

        internal static Texture2D Decode(byte[] _bytes)
        {
            string[] header = Encoding.ASCII.GetString(_bytes, 0, Math.Min(_bytes.Length, 32)).Split('\n');
            if (header[0] != "P6")
            {
                throw new FormatException("not a P6 image");
            }
            string[] size = header[1].Split(' ');
            Texture2D texture = new Texture2D(int.Parse(size[0]), int.Parse(size[1]));
            int start = header[0].Length + header[1].Length + header[2].Length + 3;
            for (int i = 0; i < texture.pixels.Length; i++)
            {
                texture.pixels[i] = new Color32(_bytes[start + 3 * i], _bytes[start + 3 * i + 1], _bytes[start + 3 * i + 2], 255);
            }
            return texture;
        }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    /// <summary>
    /// A device, so a plain stand-in: a rear and a front camera of 320x240. Each shows its own
    /// colour with a bar that moves while it plays.
    /// </summary>
    public class WebCamTexture : Texture
    {
        public static WebCamDevice[] devices { get; } =
        {
            new WebCamDevice { name = "Rear Camera", isFrontFacing = false },
            new WebCamDevice { name = "Front Camera", isFrontFacing = true },
        };

        readonly bool front;
        bool playing;
        int frame;

        public WebCamTexture(string _deviceName)
        {
            width = 320;
            height = 240;
            front = devices.FirstOrDefault(x => x.name == _deviceName).isFrontFacing;
        }

        public void Play()
        {
            playing = true;
        }

        public void Stop()
        {
            playing = false;
        }

        public Color[] GetPixels(int _x, int _y, int _width, int _height)
        {
            if (playing)
            {
                frame = FrameLoop.frameCount;
            }
            Color background = front ? new Color(0.2f, 0.4f, 0.8f) : new Color(0.8f, 0.5f, 0.2f);
            Color[] pixels = new Color[_width * _height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (_y + i / _width + frame) % height < 8 ? new Color(1f, 1f, 1f) : background;
            }
            return pixels;
        }
    }

    /// <summary>
    /// On Newtonsoft.Json: writes public fields and leaves out Dictionary fields, as Unity's
    /// serializer does.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new PublicFieldsResolver() };

        public static string ToJson(object _object) => _object == null ? "" : JsonConvert.SerializeObject(_object, settings);

        public static T FromJson<T>(string _json) => string.IsNullOrEmpty(_json) ? default : JsonConvert.DeserializeObject<T>(_json, settings);

        class PublicFieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type _objectType)
            {
                // Public fields of any type are written, and private [SerializeField] fields are
                // left out. Unity writes those private fields and skips fields whose type it can't
                // serialize.
                return _objectType.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(x => !typeof(IDictionary).IsAssignableFrom(x.FieldType))
                    .Cast<MemberInfo>().ToList();
            }
        }
    }
}
