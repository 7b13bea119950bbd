// Stand-in for UnityEngine, the game engine: the behaviour base class, its creation with Awake as
// the engine does it, the frame clock that the host's frame loop sets, and the math the plugin calls.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour { }

    public sealed class GameObject
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public static class Time
    {
        /// <summary>Seconds since the game started, as of the current frame.</summary>
        public static float time { get; set; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
    }
}
