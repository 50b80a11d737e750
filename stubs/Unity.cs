// Stand-in for Unity's engine and ECS as the game's interop exposes them: plain in-memory types with just the members
// that the plug-in and the stand-in server call.
using Unity.Collections;

namespace UnityEngine
{
    public class MonoBehaviour { public MonoBehaviour(IntPtr ptr) { } }

    public static class Time { public static float unscaledTime; }
}

namespace Unity.Mathematics
{
    public record struct float3(float x, float y, float z);
}

namespace Unity.Transforms
{
    public struct LocalToWorld { public Unity.Mathematics.float3 Position; }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public class NativeArray<T>(IEnumerable<T> items) : List<T>(items)
    {
        public int Length => Count;
        /// <summary>
        /// Disposing does nothing here, whereas Unity frees the native memory.
        /// </summary>
        public void Dispose() { }
    }

    public record NativeKeyValueArrays<TKey, TValue>(NativeArray<TKey> Keys, NativeArray<TValue> Values)
    {
        public int Length => Keys.Length;
        public void Dispose() { }
    }

    public class NativeParallelHashMap<TKey, TValue> : Dictionary<TKey, TValue> { public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator) => new(new(Keys), new(Values)); }

    public struct FixedString64Bytes(string text) { public override string ToString() => text; }
}

namespace Unity.Entities
{
    public record struct Entity(int Index) { public static Entity Null => default; }

    public record struct ComponentType(Type Type, ComponentType.AccessMode Mode = ComponentType.AccessMode.ReadWrite)
    {
        public enum AccessMode { ReadWrite, ReadOnly }
        public override string ToString() => Type.Name;
    }

    public class DynamicBuffer<T> : List<T> { public int Length => Count; }

    public class EntityQuery(Func<IEnumerable<Entity>> match)
    {
        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(match());
        public void Dispose() { }
    }

    /// <summary>Each entity maps component types to their data, or to a DynamicBuffer for buffer types.</summary>
    public class EntityManager
    {
        private readonly Dictionary<Entity, Dictionary<Type, object>> _entities = [];
        private int _last;

        public Entity CreateEntity()
        {
            var entity = new Entity(++_last);
            _entities[entity] = [];
            return entity;
        }

        public Entity Instantiate(Entity prefab)
        {
            var entity = CreateEntity();
            // Only the component map is copied, so a buffer stays shared between prefab and
            // instance, unlike Unity, which gives the instance its own copy.
            _entities[entity] = new(_entities[prefab]);
            return entity;
        }

        public void DestroyEntity(Entity entity) => _entities.Remove(entity);
        public bool Exists(Entity entity) => _entities.ContainsKey(entity);
        public bool HasComponent<T>(Entity entity) => _entities.TryGetValue(entity, out var c) && c.ContainsKey(typeof(T));
        public bool HasBuffer<T>(Entity entity) => HasComponent<T>(entity);
        public T GetComponentData<T>(Entity entity) => (T)_entities[entity][typeof(T)];
        public void AddComponentData<T>(Entity entity, T data) => _entities[entity][typeof(T)] = data;
        public DynamicBuffer<T> GetBuffer<T>(Entity entity) => (DynamicBuffer<T>)_entities[entity][typeof(T)];
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) => (DynamicBuffer<T>)(_entities[entity][typeof(T)] = new DynamicBuffer<T>());
        public NativeArray<ComponentType> GetComponentTypes(Entity entity, Allocator allocator) => new(_entities[entity].Keys.Select(t => new ComponentType(t)));
        public EntityQuery CreateEntityQuery(ComponentType type) => new(() => _entities.Where(e => e.Value.ContainsKey(type.Type)).Select(e => e.Key));
    }

    public abstract class SystemBase
    {
        public World World { get; init; }
        public virtual void OnUpdate() { }
    }

    public class World(string name)
    {
        private readonly List<SystemBase> _systems = [];

        public string Name => name;
        public bool IsCreated => true;
        public EntityManager EntityManager { get; } = new();

        public T CreateSystemManaged<T>() where T : SystemBase, new()
        {
            var system = new T { World = this };
            _systems.Add(system);
            return system;
        }

        public T GetExistingSystemManaged<T>() => _systems.OfType<T>().FirstOrDefault();
        public void Update() => _systems.ForEach(s => s.OnUpdate());
    }
}
