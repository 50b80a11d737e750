using System.Diagnostics;
using Xunit;

namespace NoCloakShroudBuff.Tests;

/// <summary>
/// Each test starts the stand-in server in a new working directory with its own cfg and the sample world.
/// </summary>
public class ServerTests
{
    private static (string[] Lines, string Dir) Run(string cfg, string wandererGuid = "109969450", bool client = false)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(dir + "/BepInEx/config");
        File.WriteAllText(dir + "/BepInEx/config/NoCloakShroudBuff.cfg", cfg);
        // Every occurrence of the wanderer hash in the sample world is replaced, so another value
        // gives that prefab a different GUID; the default argument leaves the file as it is.
        File.WriteAllText(dir + "/world.json", File.ReadAllText(AppContext.BaseDirectory + "world.json").Replace("109969450", wandererGuid));
        var server = AppContext.BaseDirectory + "VRisingServer";
        // Starting the dll through dotnet makes Environment.ProcessPath, and so Paths.ProcessName,
        // dotnet instead of VRisingServer; ClientStartDoesNothing expects the plug-in to treat
        // that as a client start.
        var start = client ? new ProcessStartInfo("dotnet", [server + ".dll", "world.json"]) : new ProcessStartInfo(server, "world.json");
        start.WorkingDirectory = dir;
        start.RedirectStandardOutput = true;
        using var process = Process.Start(start);
        // All output is read before WaitForExit so the child never blocks on a full pipe; empty
        // lines, including the one after the last newline, are dropped.
        var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        return (lines, dir);
    }

    private static IEnumerable<string> KeeperLines(string[] lines) =>
        lines.Where(l => l.Contains("] Shroud buff ")).Select(l => l.Split("Shroud buff ")[1]);

    [Theory]
    [InlineData("", "applied to Mina|removed from Radu")]
    [InlineData("[General]\nEnabled = false", "removed from Radu")]
    public void KeeperGivesTheBuffOnceAndTakesOffLeftovers(string cfg, string expected)
    {
        var (lines, _) = Run(cfg);
        Assert.Contains(lines, l => l.Contains("loaded on server"));
        Assert.Single(lines, l => l.Contains("Server ready"));
        Assert.Equal(expected.Split('|'), KeeperLines(lines));
    }

    [Fact]
    public void ClientStartDoesNothing()
    {
        var (lines, _) = Run("", client: true);
        Assert.Equal(["[Info   :NoCloakShroudBuff] NoCloakShroudBuff 1.0.1 is a server mod; nothing to do on the client."], lines);
    }

    [Fact]
    public void MovedPrefabLeavesTheKeeperOff()
    {
        // With the hash 7 the wanderer prefab no longer has the hash the plug-in looks for, so the
        // test expects an error naming 109969450 and no buff changes.
        var (lines, _) = Run("", "7");
        Assert.Contains(lines, l => l.StartsWith("[Error  :NoCloakShroudBuff] Prefab CHAR_Villager_CursedWanderer_VBlood (109969450)"));
        Assert.Empty(KeeperLines(lines));
    }

    /// <summary>With LogChanges off the buff is still given, as the Dump status line shows.</summary>
    [Fact]
    public void DumpWritesPrefabsAndLogsChanges()
    {
        var (lines, dir) = Run("[General]\nLogChanges = false\n[Discovery]\nDump = true");
        Assert.Equal(["Buff_General_CurseOfTheForest_Area  821183186", "CHAR_Vampire_Dracula_VBlood  1000002", "CHAR_VHunter_Leader_VBlood  1000001",
            "CHAR_Villager_CursedWanderer_VBlood  109969450", "EquipBuff_ShroudOfTheForest  1504279833", "Item_Cloak_Main_ShroudOfTheForest  1063517722"],
            File.ReadAllLines(dir + "/BepInEx/config/NoCloakShroudBuff/prefabs.txt").Where(l => l[0] != ' '));
        Assert.Equal(3, lines.Count(l => l.Contains("unlocked V Bloods")));
        var mina = lines.Where(l => l.Contains("Dump: Mina at")).ToArray();
        Assert.Equal(2, mina.Length);
        Assert.DoesNotContain("EquipBuff_ShroudOfTheForest", mina[0]);
        Assert.Contains("EquipBuff_ShroudOfTheForest", mina[1]);
        Assert.Single(lines, l => l.Contains("Dump: Ilona at"));
        Assert.Empty(KeeperLines(lines));
    }
}
