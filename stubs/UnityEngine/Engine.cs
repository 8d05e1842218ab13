// Stand-in for the engine's player loop and its small services: time, log, layers, resources, system info, camera, colliders, animator.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore = 17, Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    /// <summary>What the engine does around the game's code: one frame at a time, started by the host.</summary>
    public static class Engine
    {
        /// <summary>True when the process runs with -nographics (no graphics device).</summary>
        public static bool NoGraphics;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();

        /// <summary>Start, Update, coroutines, LateUpdate, then the destruction that Destroy deferred.</summary>
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            behaviours.RemoveAll(b => b.destroyed);
            MonoBehaviour[] live = behaviours.ToArray();
            foreach (MonoBehaviour b in live) if (!b.destroyed && !b.started && b.awake && b.isActiveAndEnabled) b.RunStart();
            foreach (MonoBehaviour b in live) if (!b.destroyed && b.started && b.isActiveAndEnabled) b.Send("Update");
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done || c.frame == Time.frameCount) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.waitFor != null && !c.waitFor.done) continue;
                c.waitFor = null;
                if (Time.realtimeSinceStartup < c.resumeAt) continue;
                c.Step();
            }
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in live) if (!b.destroyed && b.started && b.isActiveAndEnabled) b.Send("LateUpdate");
            Object[] doomed = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object o in doomed) Object.DestroyImmediate(o);
        }

        /// <summary>Destroys every object, as when the process ends and a new one starts.</summary>
        public static void Reset()
        {
            foreach (GameObject g in GameObject.all.Where(g => g.transform.parent == null).ToArray()) Object.DestroyImmediate(g);
            behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Real time is the summed frame time here, so it never advances between frames; in Unity
        /// it follows the wall clock and ignores time scale.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public struct LayerMask
    {
        /// <summary>The project's layer settings.</summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "", "piece" };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject)) return GameObject.all.Cast<T>().ToArray();
            return GameObject.all.SelectMany(g => g.components).OfType<T>().ToArray();
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Engine.NoGraphics ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
        /// <summary>The stand-in has no GPU to read back from.</summary>
        public static bool supportsAsyncGPUReadback => false;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class Animator : Behaviour { }
}
