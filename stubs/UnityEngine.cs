// Stand-in for the engine, Unity: components with their Awake, OnDestroy and timed invokes, and
// a clock that moves only through Time.Advance, the stand-in's frame loop, so runs repeat.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public static class Time
    {
        private sealed class Invoke { public MonoBehaviour Target; public string Method; public float Due, Rate; }
        private static readonly List<Invoke> invokes = new List<Invoke>();

        public static float realtimeSinceStartup { get; private set; }

        internal static void Add(MonoBehaviour target, string method, float delay, float rate)
        {
            invokes.Add(new Invoke { Target = target, Method = method, Due = realtimeSinceStartup + delay, Rate = rate });
        }

        internal static void Remove(MonoBehaviour target, string method)
        {
            invokes.RemoveAll(delegate(Invoke i) { return i.Target == target && i.Method == method; });
        }

        // Moves the clock on by the given seconds, running each invoke that falls due in time order.
        public static void Advance(float seconds)
        {
            float end = realtimeSinceStartup + seconds;
            while (true)
            {
                Invoke next = null;
                foreach (Invoke i in invokes)
                    if (i.Due <= end && (next == null || i.Due < next.Due)) next = i;
                if (next == null) break;
                realtimeSinceStartup = next.Due;
                next.Due += next.Rate;
                next.Target.Call(next.Method);
            }
            realtimeSinceStartup = end;
        }
    }

    public class Object
    {
        public static void Destroy(Object obj)
        {
            ((MonoBehaviour)obj).Call("OnDestroy");
        }
    }

    public class MonoBehaviour : Object
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) { Time.Add(this, methodName, time, repeatRate); }
        public void CancelInvoke(string methodName) { Time.Remove(this, methodName); }

        // The engine calls these messages by name, private or not.
        internal void Call(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null) info.Invoke(this, null);
        }
    }

    public sealed class GameObject : Object
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.Call("Awake");
            return component;
        }
    }
}
