// Stand-in for the V Rising dedicated server with BepInEx: loads the plug-in beside it as BepInEx's chainloader does,
// then runs the world "Server" with the players of a JSON file, loaded as from a save.
// Usage: VRisingServer <world.json> [seconds of game time, 10 by default]
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using ProjectM.Terrain;
using Stunlock.Core;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

var plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "NoCloakShroudBuff.dll")).GetTypes()
    .Where(t => t.IsDefined(typeof(BepInPlugin))).Select(t => (BasePlugin)Activator.CreateInstance(t)).ToList();
plugins.ForEach(p => p.Load());

var world = new World("Server");
var prefabs = world.CreateSystemManaged<PrefabCollectionSystem>();
world.CreateSystemManaged<SpawnTeamSystem_OnPersistenceLoad>();
world.CreateSystemManaged<DebugEventsSystem>();
var em = world.EntityManager;
// Each frame adds 0.1 seconds of game time with no waiting, unlike a real server, which keeps time
// by the clock.
for (; Time.unscaledTime < (args.Length > 1 ? float.Parse(args[1]) : 10); Time.unscaledTime += 0.1f)
{
    world.Update();
    foreach (var component in BasePlugin.Components)
        component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
    if (!prefabs.GameDataInitialized) Load(JsonSerializer.Deserialize<WorldFile>(File.ReadAllText(args[0])));
}
plugins.ForEach(p => p.Unload());

void Load(WorldFile file)
{
    PrefabGUID Guid(string name) => name == null ? default : new(file.Prefabs[name]);
    foreach (var (name, hash) in file.Prefabs)
    {
        var prefab = em.CreateEntity();
        em.AddComponentData(prefab, new PrefabGUID(hash));
        prefabs._PrefabGuidToEntityMap[new(hash)] = prefab;
        prefabs._PrefabLookupMap[new(hash)] = name;
    }
    foreach (var player in file.Players)
    {
        var character = em.CreateEntity();
        em.AddComponentData(character, new CurrentWorldRegion { CurrentRegion = Enum.Parse<WorldRegionType>(player.Region) });
        em.AddComponentData(character, new LocalToWorld { Position = new(player.X, 0, player.Z) });
        em.AddComponentData(character, new Equipment { CloakSlot = new() { SlotId = Guid(player.Cloak) }, CloakCosmeticSlot = new() { SlotId = Guid(player.CosmeticCloak) } });
        var buffs = em.AddBuffer<BuffBuffer>(character);
        Entity Buff(string name)
        {
            var buff = em.Instantiate(prefabs._PrefabGuidToEntityMap[Guid(name)]);
            buffs.Add(new() { PrefabGuid = Guid(name), Entity = buff });
            return buff;
        }
        foreach (var name in player.Buffs) Buff(name);
        if (player.CurseStacks > 0)
            em.AddComponentData(Buff("Buff_General_CurseOfTheForest_Area"), new Script_CurseAreaDebuff_DataShared { IsInArea = true, StackSize = player.CurseStacks });

        var progression = em.CreateEntity();
        var unlocked = em.AddBuffer<UnlockedVBlood>(progression);
        foreach (var name in player.VBloods) unlocked.Add(new() { VBlood = Guid(name) });
        var user = em.CreateEntity();
        em.AddComponentData(user, new User { IsConnected = player.Connected, LocalCharacter = new(character), CharacterName = new(player.Name), PlatformId = player.PlatformId });
        em.AddComponentData(user, new ProgressionMapper { ProgressionEntity = new(progression) });
    }
    prefabs.GameDataInitialized = true;
}

record WorldFile(Dictionary<string, int> Prefabs, Player[] Players);
record Player(string Name, ulong PlatformId, bool Connected, string Region, float X, float Z, string Cloak, string CosmeticCloak,
    string[] VBloods, string[] Buffs, int CurseStacks);
