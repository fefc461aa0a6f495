// Stand-in for the Unity engine under IL2CPP (UnityEngine, TextMeshPro, Entities, Mathematics,
// Transforms): only the members the plug-in and the host call, and a frame step for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Entities;

namespace UnityEngine
{
    public static class Application
    {
        public static string productName;
    }

    public static class Time
    {
        private static int _frames;

        public static float time { get; private set; }

        // One frame: the clock moves on, each behaviour's Update runs, then the game's systems.
        // The clock counts frames, so a sum of steps does not drift.
        public static void Step(float framesPerSecond)
        {
            time = ++_frames / framesPerSecond;
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                // Update runs on every live MonoBehaviour, including those on inactive objects or
                // on no GameObject; Unity calls it only on enabled behaviours of active objects.
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(behaviour, null);
            }
            foreach (World world in World.s_AllWorlds)
            {
                // Systems update in creation order, while Unity orders them by their system
                // groups.
                world.Systems.ForEach(system => system.Update());
            }
        }
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static long _lastPointer;

        public Object(IntPtr pointer = default)
        {
            // The pointer argument is ignored here, unlike Il2CppInterop, where it is the native
            // object being wrapped.
            Pointer = (IntPtr)(++_lastPointer);
            Live.Add(this);
        }

        // The native object's address under IL2CPP; here a number no other object has.
        public IntPtr Pointer { get; }

        /// <summary>
        /// Inactive objects are returned too, while Unity's FindObjectOfType skips them by default.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public bool activeInHierarchy = true;

        public T AddComponent<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }
    }

    public class Component(IntPtr pointer = default) : Object(pointer)
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.Components.OfType<T>().FirstOrDefault();
    }

    public class MonoBehaviour(IntPtr pointer = default) : Component(pointer)
    {
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}

namespace Unity.Mathematics
{
    public record struct float2(float x, float y)
    {
        public static readonly float2 zero;
    }

    public record struct float3(float x, float y, float z)
    {
        public static readonly float3 zero;
    }

    public static class math
    {
        public static float distance(float2 a, float2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

        // Halves to even, as Unity's does.
        public static float round(float x) => MathF.Round(x);
    }
}

namespace Unity.Transforms
{
    public struct LocalToWorld
    {
        public Unity.Mathematics.float3 Position;
    }
}

namespace Unity.Entities
{
    public record struct Entity(int Index)
    {
        public static readonly Entity Null;
    }

    public class EntityManager
    {
        internal readonly Dictionary<(Entity, Type), object> Components = new Dictionary<(Entity, Type), object>();
        private int _lastIndex;

        public Entity CreateEntity() => new Entity(++_lastIndex);

        public bool Exists(Entity entity) => entity.Index > 0 && entity.Index <= _lastIndex;

        public bool HasComponent<T>(Entity entity) => Components.ContainsKey((entity, typeof(T)));

        public T GetComponentData<T>(Entity entity) => (T)Components[(entity, typeof(T))];

        /// <summary>
        /// On an entity without the component this adds it, while Unity throws.
        /// </summary>
        public void SetComponentData<T>(Entity entity, T data) => Components[(entity, typeof(T))] = data;

        public void AddComponentData<T>(Entity entity, T data) => Components[(entity, typeof(T))] = data;

        public void RemoveComponent<T>(Entity entity) => Components.Remove((entity, typeof(T)));
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }

        public virtual void Update()
        {
        }
    }

    public class World
    {
        public static readonly List<World> s_AllWorlds = new List<World>();
        internal readonly List<SystemBase> Systems = new List<SystemBase>();

        public World(string name)
        {
            Name = name;
            SequenceNumber = (ulong)s_AllWorlds.Count + 1;
            s_AllWorlds.Add(this);
        }

        public string Name { get; }
        public ulong SequenceNumber { get; }
        public EntityManager EntityManager { get; } = new EntityManager();

        public T CreateSystemManaged<T>() where T : SystemBase, new()
        {
            T system = new T { World = this };
            Systems.Add(system);
            return system;
        }

        public T GetExistingSystemManaged<T>() where T : SystemBase => Systems.OfType<T>().FirstOrDefault();
    }
}
