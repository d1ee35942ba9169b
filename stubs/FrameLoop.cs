// Stand-in for the Unity engine's player loop: runs the scripts' messages, coroutines and posted
// callbacks frame by frame, as Unity does, for the start to drive. A plain replacement, not Unity's
// code.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class FrameLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
        static ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static int made;

        public static int frameCount { get; private set; }
        public static bool quitting { get; private set; }

        /// <summary>
        /// Forgets every object and callback, for a new run in the same process.
        /// </summary>
        public static void Reset()
        {
            objects.Clear();
            coroutines.Clear();
            posted = new ConcurrentQueue<Action>();
            quitting = false;
        }

        /// <summary>
        /// Runs the action on the loop's thread at the start of the next frame; any thread may call
        /// it.
        /// </summary>
        public static void Post(Action _action)
        {
            posted.Enqueue(_action);
        }

        public static void Frame()
        {
            frameCount++;
            ConcurrentQueue<Action> queue = posted;
            for (int count = queue.Count; count > 0 && queue.TryDequeue(out Action action); count--)
            {
                Call(action);
            }

            foreach (MonoBehaviour behaviour in Behaviours())
            {
                if (!behaviour.started && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                if (behaviour.started && behaviour.gameObject.activeInHierarchy)
                {
                    Send(behaviour, "Update");
                }
            }

            foreach (var coroutine in coroutines.ToList())
            {
                if (!coroutine.owner.gameObject.activeInHierarchy)
                {
                    coroutines.Remove(coroutine);
                }
                else if (!(coroutine.routine.Current is AsyncOperation operation) || operation.isDone)
                {
                    Step(coroutine.owner, coroutine.routine);
                }
            }
        }

        internal static void Quit()
        {
            // Unity follows OnApplicationQuit with OnDisable and OnDestroy on every object; this
            // stub sends only OnApplicationQuit.
            foreach (MonoBehaviour behaviour in Behaviours().Where(x => x.awoken))
            {
                Send(behaviour, "OnApplicationQuit");
            }
            quitting = true;
        }

        internal static int Register(GameObject _object)
        {
            objects.Add(_object);
            return made++;
        }

        internal static void StartCoroutine(MonoBehaviour _owner, IEnumerator _routine)
        {
            coroutines.Add((_owner, _routine));
            Step(_owner, _routine);
        }

        static void Step(MonoBehaviour _owner, IEnumerator _routine)
        {
            bool more = false;
            Call(() => more = _routine.MoveNext());
            if (!more)
            {
                coroutines.Remove((_owner, _routine));
            }
        }

        internal static void SetActive(GameObject _object, bool _value)
        {
            if (_object.active == _value)
            {
                return;
            }
            List<GameObject> wasActive = Tree(_object).Where(x => x.activeInHierarchy).ToList();
            _object.active = _value;
            if (_value)
            {
                WakeTree(_object);
            }
            else
            {
                foreach (GameObject gameObject in wasActive)
                {
                    foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
                    {
                        Send(behaviour, "OnDisable");
                    }
                }
            }
        }

        /// <summary>
        /// Awake the first time, then OnEnable.
        /// </summary>
        internal static void Wake(MonoBehaviour _behaviour)
        {
            if (!_behaviour.awoken)
            {
                _behaviour.awoken = true;
                Send(_behaviour, "Awake");
            }
            Send(_behaviour, "OnEnable");
        }

        static void WakeTree(GameObject _root)
        {
            foreach (GameObject gameObject in Tree(_root).OrderBy(x => x.order))
            {
                foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
                {
                    if (gameObject.activeInHierarchy)
                    {
                        Wake(behaviour);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the object with its children and components; references inside the copy point at
        /// the copy's own parts.
        /// </summary>
        internal static GameObject Copy(GameObject _original, Transform _parent)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(_original, copies);
            copy.name = _original.name + "(Clone)";
            foreach (Component component in copies.Values.OfType<Component>())
            {
                for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object reference && copies.TryGetValue(reference, out Object own))
                        {
                            field.SetValue(component, own);
                        }
                    }
                }
            }
            copy.transform.SetParent(_parent);
            WakeTree(copy);
            return copy;
        }

        static GameObject CopyTree(GameObject _original, Dictionary<Object, Object> _copies)
        {
            GameObject copy = new GameObject(_original.name) { active = _original.active };
            _copies[_original] = copy;
            _copies[_original.transform] = copy.transform;
            foreach (Component component in _original.components.Where(x => x is not Transform))
            {
                // MemberwiseClone leaves lists and other non-Object references shared between the
                // original and the copy, and it also copies private fields that aren't serialized.
                // Unity's Instantiate copies only serialized fields, and each copy gets its own
                // lists and [Serializable] objects.
                Component own = (Component)component.Clone();
                if (own is MonoBehaviour behaviour)
                {
                    behaviour.awoken = false;
                    behaviour.started = false;
                }
                copy.components.Add(own);
                _copies[component] = own;
            }
            foreach (Transform child in _original.transform.children)
            {
                CopyTree(child.gameObject, _copies).transform.SetParent(copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Unity keeps a destroyed object until the end of the frame and sends OnDestroy. Here the
        /// object is detached and marked destroyed at once, and no OnDestroy is sent.
        /// </summary>
        internal static void Destroy(GameObject _object)
        {
            SetActive(_object, false);
            _object.transform.SetParent(null);
            foreach (GameObject gameObject in Tree(_object).ToList())
            {
                gameObject.destroyed = true;
                gameObject.components.ForEach(x => x.destroyed = true);
                objects.Remove(gameObject);
            }
        }

        /// <summary>
        /// Unity's serializer gives each null public field of a [Serializable] class type a new
        /// instance.
        /// </summary>
        internal static void FillSerializableFields(Component _component)
        {
            // Only public fields are filled here; Unity also fills private [SerializeField] fields
            // of such types.
            foreach (FieldInfo field in _component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                Type type = field.FieldType;
                if (field.GetValue(_component) == null && type.IsClass && type != typeof(string) && type.IsDefined(typeof(SerializableAttribute), false)
                    && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type))
                {
                    field.SetValue(_component, type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : RuntimeHelpers.GetUninitializedObject(type));
                }
            }
        }

        static IEnumerable<GameObject> Tree(GameObject _root)
        {
            return new[] { _root }.Concat(_root.transform.children.SelectMany(x => Tree(x.gameObject)));
        }

        static List<MonoBehaviour> Behaviours()
        {
            return objects.ToList().SelectMany(x => x.GetComponents<MonoBehaviour>()).ToList();
        }

        static void Send(MonoBehaviour _behaviour, string _message)
        {
            MethodInfo method = _behaviour.GetType().GetMethod(_message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (method != null)
            {
                Call(() => method.Invoke(_behaviour, null));
            }
        }

        static void Call(Action _action)
        {
            try
            {
                _action();
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
    }
}
