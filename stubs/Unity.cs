// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking, UnityEngine.AddressableAssets,
// UnityEngine.ResourceManagement.AsyncOperations): only what the plugin calls, plus Engine.FixedStep
// for the host to advance game time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // Unity's truth test: false for null and for a destroyed object.
        public static implicit operator bool(Object obj) { return obj is not null && !obj.destroyed; }

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.components.ForEach(c => c.destroyed = true);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name) { this.name = name; }

        // As in Unity, Awake runs as the component is added.
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour.live.Add(component);
            component.Send("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (MonoBehaviour c in components)
            {
                if (c is T found && c) { return found; }
            }
            return default(T);
        }

        // The stand-in has no child objects, so only this object's components are searched.
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponent<T>(); }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public GameObject gameObject;

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        // Runs up to the first yield now, as Unity does; Engine.FixedStep resumes it.
        public void StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = this, routine = routine };
            if (c.Resume()) { coroutines.Add(c); }
        }

        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    internal class Coroutine
    {
        public MonoBehaviour owner;
        public IEnumerator routine;
        public float wait;

        public bool Resume()
        {
            if (!routine.MoveNext()) { return false; }
            wait = routine.Current is WaitForSeconds w ? w.seconds : 0f;
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    // The host's hook: one fixed step of game time for every live component and coroutine.
    public static class Engine
    {
        public static void FixedStep()
        {
            MonoBehaviour.live.RemoveAll(c => !c);
            foreach (MonoBehaviour c in MonoBehaviour.live.ToArray())
            {
                if (c) { c.Send("FixedUpdate"); }
            }
            foreach (Coroutine c in MonoBehaviour.coroutines.ToArray())
            {
                if (!c.owner || ((c.wait -= Time.fixedDeltaTime) <= 0f && !c.Resume()))
                {
                    MonoBehaviour.coroutines.Remove(c);
                }
            }
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Clamp(int value, int min, int max) { return Math.Clamp(value, min, max); }
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
        public static float Abs(float value) { return Math.Abs(value); }
        public static int RoundToInt(float value) { return (int)Math.Round(value); }
    }

    public struct Vector3
    {
        public float x, y, z;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // Assets the host registers by key.
        public static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            assets.TryGetValue(key, out Object asset);
            return new AsyncOperationHandle<T> { Result = asset is T result ? result : default(T) };
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Loads finish at once, so a handler added to Completed runs as it is added, as Unity does
    // for a completed load.
    public class AsyncOperationHandle<T>
    {
        public T Result;

        public event Action<AsyncOperationHandle<T>> Completed
        {
            add { value(this); }
            remove { }
        }
    }
}
