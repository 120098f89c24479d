// 替身：代替 Unity 引擎。只有插件与示例调用的成员；Engine.Frame() 由宿主每帧调用（Update + 协程）。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        public virtual string name { get; set; }
        public int GetInstanceID() { return _id; }
        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.All.SelectMany(g => g.Components).OfType<T>().FirstOrDefault();
        }
        public static void Destroy(Object obj)
        {
            // Removes the component and calls OnDestroy at once and leaves a GameObject passed
            // here as it is; Unity destroys at the end of the frame and also destroys whole
            // GameObjects.
            if (obj is Component c && c.gameObject.Components.Remove(c)) Engine.Call(c, "OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public GameObject(string name) { this.name = name; All.Add(this); }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            Components.Add(c);
            Engine.Call(c, "Awake");
            Engine.Call(c, "OnEnable");
            return c;
        }
        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Routine = routine };
            Engine.Routines.Add(c);
            Engine.Step(c);
            return c;
        }
    }

    public class Coroutine
    {
        internal IEnumerator Routine;
        internal float ResumeAt;
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>替身自有：引擎的帧循环</summary>
    public static class Engine
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        public static void Frame()
        {
            Time.unscaledTime = (float)Clock.Elapsed.TotalSeconds;
            // Only Update is sent each frame; this stub never calls Start, which Unity calls
            // before a script's first Update.
            foreach (var c in GameObject.All.SelectMany(g => g.Components).ToList()) Call(c, "Update");
            foreach (var r in Routines.ToList())
                if (Time.unscaledTime >= r.ResumeAt) Step(r);
        }
        internal static void Step(Coroutine c)
        {
            if (!c.Routine.MoveNext()) { Routines.Remove(c); return; }
            c.ResumeAt = Time.unscaledTime + (c.Routine.Current is WaitForSeconds w ? w.Seconds : 0f);
        }
        internal static void Call(Component c, string message)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime;
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) { return Rng.Next(minInclusive, maxExclusive); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        /// <summary>
        /// Also writes public properties, which Unity's JsonUtility skips.
        /// </summary>
        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), Options); }
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, Options); }
    }
}
