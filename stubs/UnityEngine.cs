// Stand-in for the Unity engine, which can't be had here: not the engine, only the members that the
// plugin, the other stand-ins, the start and the tests call, with the engine's null rule for destroyed
// objects, Awake on activation, and a game clock that Time.Advance moves on and that runs coroutines.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool _destroyed;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

        // As in the engine, a destroyed object compares equal to null and is false as a condition.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            if (obj is GameObject go) go.components.ForEach(c => c._destroyed = true);
        }

        // A copy named "<name>(Clone)", active as the original is, with field-by-field copies of its components.
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name + "(Clone)") { active = original.active };
            copy.transform.position = original.transform.position;
            foreach (var c in original.components) copy.Add((Component)c.Copy());
            return copy;
        }

        internal object Copy() => MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name) { this.name = name; }

        public string name { get; set; }
        public Transform transform { get; } = new Transform();
        public bool activeInHierarchy => active;

        public void SetActive(bool value)
        {
            active = value;
            if (value) components.ToList().ForEach(c => c.Wake());
        }

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        internal Component Add(Component c)
        {
            c.gameObject = this;
            c.awake = false;
            components.Add(c);
            if (active) c.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // The stand-in's objects have no children, so this looks at the object itself.
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Awake runs once, found by name as the engine finds it, private ones too.
        internal void Wake()
        {
            if (awake) return;
            awake = true;
            GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine at once up to its first yield; Time.Advance resumes it.
        public void StartCoroutine(IEnumerator routine) => Time.Resume(this, routine);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        static float _now;
        static readonly List<(float due, MonoBehaviour owner, IEnumerator routine)> Waiting =
            new List<(float, MonoBehaviour, IEnumerator)>();

        internal static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner && routine.MoveNext())
                Waiting.Add((_now + ((routine.Current as WaitForSeconds)?.seconds ?? 0f), owner, routine));
        }

        // Moves the game clock on, resuming each coroutine whose wait has run out, in time order.
        public static void Advance(float seconds)
        {
            float end = _now + seconds;
            while (true)
            {
                Waiting.RemoveAll(w => !w.owner);
                var next = Waiting.Where(w => w.due <= end).OrderBy(w => w.due).FirstOrDefault();
                if (next.routine == null) break;
                Waiting.Remove(next);
                _now = next.due;
                Resume(next.owner, next.routine);
            }
            _now = end;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)System.Math.Ceiling(f);
        public static int Min(int a, int b) => a < b ? a : b;
    }
}
