using System;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace NoCloakShroudBuff;

/// <summary>
/// Keeps the Shroud of the Forest buff (immunity to the Cursed Forest's curse) on online players who have unlocked the
/// Old Wanderer's V Blood, so they need not wear the cloak, and takes it off players with no right to it.
/// </summary>
public class ShroudKeeper : MonoBehaviour
{
    private static readonly PrefabGUID ShroudBuff = new(1504279833);
    private static readonly PrefabGUID ShroudCloak = new(1063517722);
    private static readonly PrefabGUID WandererVBlood = new(109969450);

    /// <summary>
    /// Il2CppInterop creates injected MonoBehaviours through this pointer constructor.
    /// </summary>
    public ShroudKeeper(IntPtr ptr) : base(ptr)
    { }

    private float _next;

    /// <summary>
    /// The GUIDs are fixed in code; if a game update moved one, the keeper is not started and the game stays as it is.
    /// </summary>
    public static bool CheckPrefabs(World world)
    {
        var lookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
        var ok = true;
        foreach (var (name, guid) in new[] { ("EquipBuff_ShroudOfTheForest", ShroudBuff),
            ("Item_Cloak_Main_ShroudOfTheForest", ShroudCloak), ("CHAR_Villager_CursedWanderer_VBlood", WandererVBlood) })
        {
            if (lookup.GetName(guid) == name) continue;
            Plugin.Logger.LogError($"Prefab {name} ({guid.GuidHash}) not found; the Shroud buff is not kept.");
            ok = false;
        }
        return ok;
    }

    private void Update()
    {
        // As in Discovery.PlayerWatcher: a check that throws waits a full interval, with a floor of 1 second.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + Math.Max(1, Plugin.CheckIntervalSeconds.Value);

        World world = Plugin.ServerWorld;
        if (world == null || !world.IsCreated) return;
        try { Check(world); }
        catch (Exception e) { Plugin.Logger.LogError($"Shroud check failed: {e}"); }
    }

    private static void Check(World world)
    {
        var em = world.EntityManager;
        var users = em.CreateEntityQuery(new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<User>(), ComponentType.AccessMode.ReadOnly));
        NativeArray<Entity> ents = users.ToEntityArray(Allocator.Temp);
        try
        {
            for (int i = 0; i < ents.Length; i++)
            {
                Entity ue = ents[i];
                var user = em.GetComponentData<User>(ue);
                if (!user.IsConnected) continue;
                Entity ce = user.LocalCharacter.GetEntityOnServer();
                if (ce == Entity.Null || !em.Exists(ce)) continue;

                var buff = Entity.Null;
                if (em.HasBuffer<BuffBuffer>(ce))
                {
                    var bb = em.GetBuffer<BuffBuffer>(ce);
                    for (int j = 0; j < bb.Length; j++)
                        if (bb[j].PrefabGuid == ShroudBuff) buff = bb[j].Entity;
                }

                // With Enabled off nobody is entitled, so what an earlier run gave is taken off too.
                var entitled = Plugin.Enabled.Value && UnlockedWanderer(em, ue, ce);
                if (entitled && buff == Entity.Null)
                {
                    // The game's own way to add a buff; it shows from the next frame, so it is not applied twice.
                    world.GetExistingSystemManaged<DebugEventsSystem>().ApplyBuff(new FromCharacter { User = ue, Character = ce },
                        new ApplyBuffDebugEvent { BuffPrefabGUID = ShroudBuff });
                    if (Plugin.LogChanges.Value) Plugin.Logger.LogInfo($"Shroud buff applied to {user.CharacterName}");
                }
                // A player wearing the cloak keeps the cloak's own buff.
                else if (!entitled && buff != Entity.Null && !WearsShroud(em, ce))
                {
                    DestroyUtility.Destroy(em, buff, DestroyDebugReason.TryRemoveBuff);
                    if (Plugin.LogChanges.Value) Plugin.Logger.LogInfo($"Shroud buff removed from {user.CharacterName}");
                }
            }
        }
        finally { ents.Dispose(); users.Dispose(); }
    }

    private static bool WearsShroud(EntityManager em, Entity character) =>
        em.HasComponent<Equipment>(character) && em.GetComponentData<Equipment>(character).CloakSlot.SlotId == ShroudCloak;

    /// <summary>
    /// Looked up as Discovery lists V Bloods: the user entity before the character, and the first holder whose
    /// progression has an UnlockedVBlood buffer decides.
    /// </summary>
    private static bool UnlockedWanderer(EntityManager em, Entity userEntity, Entity character)
    {
        foreach (var holder in new[] { userEntity, character })
        {
            if (!em.HasComponent<ProgressionMapper>(holder)) continue;
            var progression = em.GetComponentData<ProgressionMapper>(holder).ProgressionEntity.GetEntityOnServer();
            if (progression == Entity.Null || !em.HasBuffer<UnlockedVBlood>(progression)) continue;
            var buffer = em.GetBuffer<UnlockedVBlood>(progression);
            for (int i = 0; i < buffer.Length; i++)
                if (buffer[i].VBlood == WandererVBlood) return true;
            return false;
        }
        return false;
    }
}
