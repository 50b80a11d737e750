/*
 * BepInEx IL2CPP entry point that binds the config and, only in the dedicated server process,
 * installs a Harmony postfix that waits for the server world to finish loading. ServerReadyPatch
 * then calls OnServerReady once. That method stores the world, attaches ShroudKeeper if its prefab
 * check passes, and runs the Discovery tools when Dump is on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ProjectM;
using Unity.Entities;

namespace NoCloakShroudBuff;

[BepInPlugin("NoCloakShroudBuff", "NoCloakShroudBuff", "1.0.1")]
public class Plugin : BasePlugin
{
    /// <summary>
    /// These statics are shared with the other classes and are assigned in Load before any of them
    /// run.
    /// </summary>
    internal static ManualLogSource Logger;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<int> CheckIntervalSeconds;
    internal static ConfigEntry<bool> LogChanges;
    internal static ConfigEntry<bool> Dump;
    internal static ConfigEntry<string> DumpPattern;
    internal static ConfigEntry<int> DumpIntervalSeconds;
    /// <summary>
    /// Null until OnServerReady; PlayerWatcher returns early while it is unset.
    /// </summary>
    internal static World ServerWorld;
    internal static Plugin Instance;

    private Harmony _harmony;

    public override void Load()
    {
        Logger = Log;
        // OnServerReady needs Instance to attach components.
        Instance = this;

        Enabled = Config.Bind("General", "Enabled", true, "Set to false to turn the mod off (everything stays as in the base game).");
        CheckIntervalSeconds = Config.Bind("General", "CheckIntervalSeconds", 1, "How often (seconds) online players are checked.");
        LogChanges = Config.Bind("General", "LogChanges", true, "Log a line each time the buff is applied or removed.");
        Dump = Config.Bind("Discovery", "Dump", false,
            "Write matching prefabs to BepInEx/config/NoCloakShroudBuff/prefabs.txt at start, and log each " +
            "online player's region, cloak, curse and buffs when they change.");
        DumpPattern = Config.Bind("Discovery", "DumpPattern", @"Shroud|Curse|Wanderer|Forest|_VBlood$", "Regular expression for the prefab names to write (case-insensitive).");
        DumpIntervalSeconds = Config.Bind("Discovery", "DumpIntervalSeconds", 3, "How often online players are checked while Dump is on.");

        // On a client, Load stops before patching, so _harmony stays null; that is why Unload uses
        // ?. on it.
        if (!Paths.ProcessName.Equals("VRisingServer", System.StringComparison.OrdinalIgnoreCase))
        {
            Log.LogInfo("NoCloakShroudBuff 1.0.1 is a server mod; nothing to do on the client.");
            return;
        }

        _harmony = Harmony.CreateAndPatchAll(typeof(ServerReadyPatch), "NoCloakShroudBuff");
        Log.LogInfo($"NoCloakShroudBuff 1.0.1 loaded on server (Enabled={Enabled.Value}, Dump={Dump.Value})");
    }

    public override bool Unload()
    {
        _harmony?.UnpatchSelf();
        return true;
    }

    internal static void OnServerReady(World world)
    {
        try
        {
            ServerWorld = world;
            Logger.LogInfo($"Server ready (world {world.Name})");
            // AddComponent attaches the MonoBehaviour so its Update runs each frame. If
            // CheckPrefabs throws, the catch below also skips the Dump setup.
            if (ShroudKeeper.CheckPrefabs(world)) Instance.AddComponent<ShroudKeeper>();
            if (Dump.Value)
            {
                Discovery.WritePrefabs(world);
                Instance.AddComponent<Discovery.PlayerWatcher>();
            }
        }
        catch (System.Exception e)
        {
            // Catching here keeps an error out of the game system's update, which the postfix runs
            // inside.
            Logger.LogError($"Server-ready handler failed: {e}");
        }
    }
}

/// <summary>
/// The postfix runs after every OnUpdate of this system until the server world is ready.
/// </summary>
[HarmonyPatch(typeof(SpawnTeamSystem_OnPersistenceLoad), nameof(SpawnTeamSystem_OnPersistenceLoad.OnUpdate))]
internal static class ServerReadyPatch
{
    private static bool _done;
    private static void Postfix(SpawnTeamSystem_OnPersistenceLoad __instance)
    {
        if (_done) return;
        World world = __instance.World;
        // Ignores every world except the one named "Server".
        if (world == null || world.Name != "Server") return;
        var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        // Waits for GameDataInitialized so prefab names and lookups are filled in.
        if (prefabs == null || !prefabs.GameDataInitialized) return;
        // Set before the call, so the handler runs at most once even if it fails.
        _done = true;
        Plugin.OnServerReady(world);
    }
}
