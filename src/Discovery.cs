/*
 * Writes game prefab names that match a configurable regex, with each prefab's component types, to
 * a sorted text file, and logs a summary of each connected player's state at intervals.
 * WritePrefabs reads the PrefabCollectionSystem's GUID-to-entity map and its name lookup, and
 * Components turns each entity's component types into text. PlayerWatcher is a MonoBehaviour whose
 * Update throttles itself by unscaled time and then scans User entities. It builds one summary
 * line per player and logs it only when it differs from the last line stored for that PlatformId.
 * Both parts read Plugin's config entries, and PlayerWatcher also needs Plugin.ServerWorld to be
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using ProjectM.Terrain;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace NoCloakShroudBuff;

/// <summary>
/// Dev aid, off by default: writes the prefab names matching a regex at start, and watches what online players
/// are doing.
/// </summary>
internal static class Discovery
{
    /// <summary>
    /// Runs once from Plugin.OnServerReady when Dump is on and overwrites any earlier prefabs.txt.
    /// </summary>
    public static void WritePrefabs(World world)
    {
        var em = world.EntityManager;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        PrefabLookupMap lookup = prefabs._PrefabLookupMap;
        var rx = new Regex(Plugin.DumpPattern.Value, RegexOptions.IgnoreCase);

        // The name is kept beside the finished text so rows can be sorted by name before writing.
        var rows = new List<(string Name, string Line)>();
        // The key and value arrays share index i; the Temp allocation is released in the finally
        // block.
        NativeKeyValueArrays<PrefabGUID, Entity> all = prefabs._PrefabGuidToEntityMap.GetKeyValueArrays(Allocator.Temp);
        try
        {
            for (int i = 0; i < all.Length; i++)
            {
                PrefabGUID g = all.Keys[i];
                // A GUID with no name becomes an empty string, so it is written only if the
                // pattern matches an empty string.
                var name = lookup.GetName(g) ?? "";
                if (!rx.IsMatch(name)) continue;
                // Each entry takes two lines, first "name  hash" and then the indented component
                // list.
                rows.Add((name, $"{name}  {g.GuidHash}\n    {Components(em, all.Values[i])}"));
            }
        }
        finally { all.Dispose(); }

        var dir = Path.Combine(Paths.ConfigPath, "NoCloakShroudBuff");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "prefabs.txt");
        File.WriteAllLines(file, rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Select(r => r.Line));
        Plugin.Logger.LogInfo($"Dump: {rows.Count} prefabs matching '{Plugin.DumpPattern.Value}' written to {file}");
    }

    /// <summary>
    /// Lists the entity's component type names, sorted with the default string comparer, for one
    /// line of the dump.
    /// </summary>
    private static string Components(EntityManager em, Entity entity)
    {
        NativeArray<ComponentType> types = em.GetComponentTypes(entity, Allocator.Temp);
        try
        {
            var names = new List<string>();
            for (int i = 0; i < types.Length; i++)
            {
                // A type whose ToString throws shows as "?", so one bad type does not lose the
                // whole list.
                try { names.Add(types[i].ToString()); }
                catch { names.Add("?"); }
            }
            return string.Join(", ", names.OrderBy(n => n));
        }
        finally { types.Dispose(); }
    }

    /// <summary>
    /// Logs each connected player's region, cloak, curse state and buffs whenever they change, and their unlocked
    /// V Bloods the first time they are seen.
    /// </summary>
    public class PlayerWatcher : MonoBehaviour
    {
        public PlayerWatcher(IntPtr ptr) : base(ptr)
        { }

        /// <summary>
        /// Unscaled time before which Update returns at once.
        /// </summary>
        private float _next;
        /// <summary>
        /// Last summary logged per PlatformId; a present key also marks that the V Bloods were
        /// logged. Entries are never removed, so a player who reconnects with the same state logs
        /// nothing new.
        /// </summary>
        private readonly Dictionary<ulong, string> _last = new();

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            // The interval is clamped to at least one second, so a setting of 0 or -5 gives 1.
            _next = Time.unscaledTime + Math.Max(1, Plugin.DumpIntervalSeconds.Value);

            World world = Plugin.ServerWorld;
            if (world == null || !world.IsCreated) return;
            // Catching here means a failed scan only logs, and the next interval tries again.
            try { Scan(world); }
            catch (Exception e) { Plugin.Logger.LogError($"Dump: player scan failed: {e}"); }
        }

        private void Scan(World world)
        {
            var em = world.EntityManager;
            var lookup = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
            // The query is rebuilt on every scan and disposed, together with the entity array, in
            // the finally block.
            var users = em.CreateEntityQuery(new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<User>(), ComponentType.AccessMode.ReadOnly));
            NativeArray<Entity> ents = users.ToEntityArray(Allocator.Temp);
            try
            {
                for (int i = 0; i < ents.Length; i++)
                {
                    Entity ue = ents[i];
                    var user = em.GetComponentData<User>(ue);
                    // Disconnected users and users without a live character get no entry and no
                    // log line.
                    if (!user.IsConnected) continue;
                    Entity ce = user.LocalCharacter.GetEntityOnServer();
                    if (ce == Entity.Null || !em.Exists(ce)) continue;
                    var who = user.CharacterName.ToString();

                    if (!_last.ContainsKey(user.PlatformId))
                    {
                        // Seeding with "" makes the first comparison always differ, because a
                        // summary always starts with "region=", so the first pass logs.
                        _last[user.PlatformId] = "";
                        Plugin.Logger.LogInfo($"Dump: {who} unlocked V Bloods: {UnlockedVBloods(em, ue, ce, PrefabName)}");
                    }

                    string region = "?";
                    // The character's region is preferred and the user's is the fallback; the
                    // "char" or "user" prefix records which one was used.
                    if (em.HasComponent<CurrentWorldRegion>(ce)) region = $"char {em.GetComponentData<CurrentWorldRegion>(ce).CurrentRegion}";
                    else if (em.HasComponent<CurrentWorldRegion>(ue)) region = $"user {em.GetComponentData<CurrentWorldRegion>(ue).CurrentRegion}";

                    var cloak = "-";
                    if (em.HasComponent<Equipment>(ce))
                    {
                        var eq = em.GetComponentData<Equipment>(ce);
                        cloak = $"{PrefabName(eq.CloakSlot.SlotId)} / cosmetic {PrefabName(eq.CloakCosmeticSlot.SlotId)}";
                    }

                    var buffs = new List<string>();
                    var curseState = "-";
                    if (em.HasBuffer<BuffBuffer>(ce))
                    {
                        var bb = em.GetBuffer<BuffBuffer>(ce);
                        for (int j = 0; j < bb.Length; j++)
                        {
                            buffs.Add(PrefabName(bb[j].PrefabGuid));
                            Entity buff = bb[j].Entity;
                            // If several buffs carry curse data, the last one in the buffer
                            // decides curseState.
                            if (em.Exists(buff) && em.HasComponent<Script_CurseAreaDebuff_DataShared>(buff))
                            {
                                curseState = $"{PrefabName(bb[j].PrefabGuid)} inArea={em.GetComponentData<Script_CurseAreaDebuff_DataShared>(buff).IsInArea} " +
                                    $"stacks={em.GetComponentData<Script_CurseAreaDebuff_DataShared>(buff).StackSize}";
                            }
                        }
                    }
                    // Sorting stops a change in buffer order alone from producing a new log line.
                    buffs.Sort(StringComparer.OrdinalIgnoreCase);
                    var line = $"region={region} cloak={cloak} curse={curseState} buffs=[{string.Join(", ", buffs)}]";
                    if (line == _last[user.PlatformId]) continue;
                    _last[user.PlatformId] = line;
                    // A missing LocalToWorld gives (0, 0, 0); only x and z are logged, rounded to
                    // whole units.
                    var pos = em.HasComponent<LocalToWorld>(ce) ? em.GetComponentData<LocalToWorld>(ce).Position : default;
                    Plugin.Logger.LogInfo($"Dump: {who} at ({pos.x:F0}, {pos.z:F0}) {line}");

                }
            }
            finally { ents.Dispose(); users.Dispose(); }
            // Empty GUIDs show as "-", and GUIDs without a name show as their raw hash.
            string PrefabName(PrefabGUID g) => g.IsEmpty() ? "-" : lookup.GetName(g) ?? g.GuidHash.ToString();
        }

        /// <summary>
        /// Checks the user entity first, then the character, and returns for the first one whose
        /// progression entity has the buffer, even an empty one ("0 via user: ").
        /// </summary>
        private static string UnlockedVBloods(EntityManager em, Entity userEntity, Entity character, Func<PrefabGUID, string> name)
        {
            foreach (var holder in new[] { userEntity, character })
            {
                if (!em.HasComponent<ProgressionMapper>(holder)) continue;
                var mapper = em.GetComponentData<ProgressionMapper>(holder);
                var progression = mapper.ProgressionEntity.GetEntityOnServer();
                if (progression == Entity.Null || !em.HasBuffer<UnlockedVBlood>(progression)) continue;
                var buffer = em.GetBuffer<UnlockedVBlood>(progression);
                var names = new List<string>();
                for (int i = 0; i < buffer.Length; i++) names.Add($"{name(buffer[i].VBlood)} ({buffer[i].VBlood.GuidHash})");
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return $"{names.Count} via {(holder == userEntity ? "user" : "character")}: {string.Join(", ", names)}";
            }
            return "not found (no ProgressionMapper → UnlockedVBlood on user or character)";
        }
    }
}
