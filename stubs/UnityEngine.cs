// Stand-in for the Unity engine (UnityEngine): vector math, GameObject and its components, the keyboard, window focus and box overlaps.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>
        /// Turns a toward b through the angle between them, t of the way, and blends their lengths.
        /// </summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float length = a.magnitude + (b.magnitude - a.magnitude) * t;
            Vector3 from = a.normalized;
            Vector3 to = b.normalized;
            float angle = Mathf.Acos(Mathf.Clamp(Dot(from, to), -1f, 1f));
            Vector3 axis = Cross(from, to);
            if (axis.sqrMagnitude < 1e-12f)
            {
                if (angle < 1e-3f)
                {
                    return (from + (to - from) * t).normalized * length;
                }
                axis = Cross(from, Mathf.Abs(from.x) < 0.9f ? right : up);
            }
            return Quaternion.AngleAxis(angle * t * Mathf.Rad2Deg, axis) * from * length;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString()
        {
            return string.Format("({0:F1}, {1:F1}, {2:F1})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float half = degrees * Mathf.Deg2Rad * 0.5f;
            float s = Mathf.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, Mathf.Cos(half));
        }

        /// <summary>
        /// The shortest rotation that turns the direction from into the direction to.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized;
            Vector3 b = to.normalized;
            float dot = Mathf.Clamp(Vector3.Dot(a, b), -1f, 1f);
            Vector3 axis = Vector3.Cross(a, b);
            if (axis.sqrMagnitude < 1e-12f)
            {
                if (dot > 0f)
                {
                    return identity;
                }
                axis = Vector3.Cross(a, Mathf.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up);
            }
            return AngleAxis(Mathf.Acos(dot) * Mathf.Rad2Deg, axis);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u × v) + 2u × (u × v), with u the vector part.
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public class Object
    {
        /// <summary>
        /// Takes a GameObject out of the scene, so its colliders no longer overlap anything.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unity delays destruction to the end of the frame and also destroys components; here
            // only a GameObject's colliders leave the overlap list, at once, and the object stays
            // usable.
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                Physics.Colliders.RemoveAll(c => c.gameObject == gameObject);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public string name;
        public int layer;

        /// <summary>
        /// No Transform is attached here, while Unity gives every GameObject one.
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        /// <summary>
        /// Attaches a new component and, as the engine does, runs its Awake at once.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            Collider collider = component as Collider;
            if (collider != null)
            {
                Physics.Colliders.Add(collider);
            }
            // Only Awake runs here; Unity also calls OnEnable right after it, and Start before the
            // first Update.
            Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                T found = component as T;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the named method on every component that has one, as the frame loop runs Update.
        /// </summary>
        public void SendMessage(string methodName)
        {
            // A message that no component takes is dropped silently here, while Unity's
            // SendMessage by default logs an error.
            foreach (Component component in _components.ToArray())
            {
                Invoke(component, methodName);
            }
        }

        private static void Invoke(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    /// <summary>
    /// The keyboard: Press and Release stand in for the player's hands, NextFrame for the frame loop.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>
        /// True only in the frame the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        public static void Press(KeyCode key)
        {
            if (Held.Add(key))
            {
                Pressed.Add(key);
            }
        }

        public static void Release(KeyCode key)
        {
            Held.Remove(key);
        }

        public static void NextFrame()
        {
            Pressed.Clear();
        }
    }

    public static class Application
    {
        /// <summary>
        /// A writable field here, while in Unity it is a read-only property that follows the real
        /// window focus.
        /// </summary>
        public static bool isFocused = true;
    }

    /// <summary>
    /// A box: its world centre, rotation and half extents.
    /// </summary>
    public class Collider : Component
    {
        /// <summary>
        /// Unity's Collider has no such fields; here every collider is a box given directly in
        /// world space, and that box is what OverlapBoxNonAlloc tests.
        /// </summary>
        public Vector3 center;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 extents;
    }

    /// <summary>
    /// Only Collide exists here, and OverlapBoxNonAlloc ignores the argument; Unity also has
    /// UseGlobal and Ignore, which can leave trigger colliders out.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        Collide
    }

    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();

        /// <summary>
        /// Does nothing here; Unity pushes pending Transform changes into the physics scene, while
        /// colliders here take their positions only from their fields.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// Fills results with the scene's colliders on the mask's layers that overlap the oriented
        /// box, and returns how many it put there.
        /// </summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results,
            Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Colliders)
            {
                if (count >= results.Length)
                {
                    break;
                }
                if ((layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (BoxesOverlap(center, orientation, halfExtents, collider.center, collider.rotation, collider.extents))
                {
                    results[count++] = collider;
                }
            }
            return count;
        }

        /// <summary>
        /// Separating axis test of two oriented boxes: their face normals and the cross products of
        /// their edges.
        /// </summary>
        private static bool BoxesOverlap(Vector3 centerA, Quaternion rotationA, Vector3 extentA,
            Vector3 centerB, Quaternion rotationB, Vector3 extentB)
        {
            Vector3[] a = { rotationA * Vector3.right, rotationA * Vector3.up, rotationA * Vector3.forward };
            Vector3[] b = { rotationB * Vector3.right, rotationB * Vector3.up, rotationB * Vector3.forward };
            float[] ea = { extentA.x, extentA.y, extentA.z };
            float[] eb = { extentB.x, extentB.y, extentB.z };
            List<Vector3> axes = new List<Vector3>(a);
            axes.AddRange(b);
            foreach (Vector3 u in a)
            {
                foreach (Vector3 v in b)
                {
                    Vector3 cross = Vector3.Cross(u, v);
                    if (cross.sqrMagnitude > 1e-8f)
                    {
                        axes.Add(cross.normalized);
                    }
                }
            }
            Vector3 offset = centerB - centerA;
            foreach (Vector3 axis in axes)
            {
                float ra = 0f;
                float rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += ea[i] * Mathf.Abs(Vector3.Dot(a[i], axis));
                    rb += eb[i] * Mathf.Abs(Vector3.Dot(b[i], axis));
                }
                if (Mathf.Abs(Vector3.Dot(offset, axis)) > ra + rb)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A GPU buffer; nothing here renders.
    /// </summary>
    public class ComputeBuffer
    {
        /// <summary>
        /// The data is dropped here, while Unity copies it into the GPU buffer.
        /// </summary>
        public void SetData(Array data)
        {
        }
    }
}
