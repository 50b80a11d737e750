// Stand-in for the V Rising server's interop types: the components the plug-in reads, as plain data, and the few
// game systems it calls. The game's own logic is not rebuilt.
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace Stunlock.Core
{
    public record struct PrefabGUID(int GuidHash) { public bool IsEmpty() => GuidHash == 0; }
}

namespace ProjectM
{
    public class PrefabLookupMap : Dictionary<PrefabGUID, string> { public string GetName(PrefabGUID guid) => this.GetValueOrDefault(guid); }

    public class PrefabCollectionSystem : SystemBase
    {
        public PrefabLookupMap _PrefabLookupMap = new();
        public NativeParallelHashMap<PrefabGUID, Entity> _PrefabGuidToEntityMap = new();
        public bool GameDataInitialized;
    }

    public class SpawnTeamSystem_OnPersistenceLoad : SystemBase
    {
        // Declared here, where Harmony looks for the plug-in's patch target.
        public override void OnUpdate() { }
    }

    /// <summary>Queues each buff and gives it in the next update, as an entity of its prefab in the BuffBuffer.</summary>
    public class DebugEventsSystem : SystemBase
    {
        private readonly List<(FromCharacter From, ApplyBuffDebugEvent Event)> _queued = [];

        public void ApplyBuff(FromCharacter from, ApplyBuffDebugEvent buffEvent) => _queued.Add((from, buffEvent));

        public override void OnUpdate()
        {
            var em = World.EntityManager;
            var prefabs = World.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap;
            foreach (var (from, e) in _queued)
                em.GetBuffer<BuffBuffer>(from.Character).Add(new() { PrefabGuid = e.BuffPrefabGUID, Entity = em.Instantiate(prefabs[e.BuffPrefabGUID]) });
            _queued.Clear();
        }
    }

    public enum DestroyDebugReason { TryRemoveBuff }

    public static class DestroyUtility
    {
        /// <summary>Destroys the entity and drops it from the BuffBuffer that holds it.</summary>
        public static void Destroy(EntityManager em, Entity entity, DestroyDebugReason reason)
        {
            foreach (var holder in em.CreateEntityQuery(new ComponentType(typeof(BuffBuffer))).ToEntityArray(Allocator.Temp))
                em.GetBuffer<BuffBuffer>(holder).RemoveAll(b => b.Entity == entity);
            em.DestroyEntity(entity);
        }
    }

    public struct BuffBuffer { public PrefabGUID PrefabGuid; public Entity Entity; }
    public struct EquipmentSlot { public PrefabGUID SlotId; }
    public struct Equipment { public EquipmentSlot CloakSlot, CloakCosmeticSlot; }
    public struct ProgressionMapper { public NetworkedEntity ProgressionEntity; }
    public struct UnlockedVBlood { public PrefabGUID VBlood; }
}

namespace ProjectM.Network
{
    public struct NetworkedEntity(Entity entity) { public Entity GetEntityOnServer() => entity; }

    public struct User { public bool IsConnected; public NetworkedEntity LocalCharacter; public FixedString64Bytes CharacterName; public ulong PlatformId; }
    public struct FromCharacter { public Entity User, Character; }
    public struct ApplyBuffDebugEvent { public PrefabGUID BuffPrefabGUID; }
}

namespace ProjectM.Terrain
{
    public enum WorldRegionType { None, FarbaneWoods, DunleyFarmlands, CursedForest }
    public struct CurrentWorldRegion { public WorldRegionType CurrentRegion; }
}

namespace ProjectM.Gameplay.Scripting
{
    public struct Script_CurseAreaDebuff_DataShared { public bool IsInArea; public int StackSize; }
}
