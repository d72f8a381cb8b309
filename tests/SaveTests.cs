/*
 * Checks that bot data follows the game's save files. Per-save text files in three folders hold
 * the count and stats, the colours, and the persona traits. Reloading a save brings back the same
 * bots, colours and traits, and deleting the save removes its files. A new save clamps the count
 * to the number of names, and files whose save is gone are removed at start. Looks gives one line
 * per bot (name, first equipped colour, six traits to two decimals) for comparing bots before and
 * after a reload.
 */
using System.IO;
using System.Linq;
using BepInEx;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class SaveTests
{
    private static string BotFile(string part, string save) => Path.Combine(Paths.ConfigPath, "RepoBots", part, save + ".txt");

    private static string[] Looks() => BotRegistry.Bots.Values.OrderBy(b => b.Name).Select(b =>
    {
        var p = BotPersona.For(b.SteamId);
        return $"{b.Name} {b.Avatar.playerCosmetics.colorsEquipped[0]} {p.Brave:0.00} {p.Greed:0.00} {p.Helpful:0.00} {p.Chatty:0.00} {p.Social:0.00} {p.Careful:0.00}";
    }).ToArray();

    [Fact]
    public void SaveKeepsCountStatsColoursAndTraitsAndDeleteRemovesThem()
    {
        GameFixture.HostLevel(2);
        var save = StatsManager.instance.saveFileCurrent;
        var looks = Looks();
        Game.NextLevel();
        // The files exist once the next level has started: count=2 and a line ending in .levels=1
        // for a bot that played one level.
        var stats = File.ReadAllLines(BotFile("saves", save));
        Assert.Contains("count=2", stats);
        Assert.Contains(stats, l => l.EndsWith(".levels=1"));
        Assert.Equal(2, File.ReadAllLines(BotFile("colors", save)).Length);
        Assert.Equal(2, File.ReadAllLines(BotFile("personas", save)).Length);

        // Hosting 5 bots first and then loading the save gives a count of 2, so the saved count
        // overrides the setting.
        GameFixture.HostLevel(5);
        SemiFunc.MenuActionHostGame(save, null);
        Engine.Frame();
        Game.NextLevel();
        Engine.Run(3f);
        Assert.True(GameFixture.Logged($"Loaded bots for save {save} (2 bots)"));
        Assert.Equal(2, Plugin.BotCount.Value);
        Assert.Equal(looks, Looks());

        Person.Delete(save);
        Assert.DoesNotContain(new[] { "saves", "colors", "personas" }, p => File.Exists(BotFile(p, save)));
    }

    [Fact]
    public void NewSaveClampsCountToTheNames()
    {
        try
        {
            // 99 is more than the names list holds, and the save records only its length.
            Plugin.BotCount.Value = 99;
            SemiFunc.MenuActionHostGame(null, null);
            Engine.Frame();
            Game.NextLevel();
            Assert.Contains($"count={BotManager.Names.Length}", File.ReadAllLines(BotFile("saves", StatsManager.instance.saveFileCurrent)));
        }
        finally { Plugin.BotCount.Value = 2; }
    }

    [Fact]
    public void FilesOfSavesRemovedByHandArePrunedAtStart()
    {
        var dir = Path.Combine(GameFixture.Root, "prune");
        foreach (var part in new[] { "saves", "colors", "personas" })
        {
            Directory.CreateDirectory(Path.Combine(dir, "RepoBots", part));
            // Both saves get identical files; only "kept" also gets a matching folder under
            // data/saves, so only the three "gone" files should be removed.
            File.WriteAllText(Path.Combine(dir, "RepoBots", part, "REPO_SAVE_gone.txt"), "count=2\n");
            File.WriteAllText(Path.Combine(dir, "RepoBots", part, "REPO_SAVE_kept.txt"), "count=2\n");
        }
        Directory.CreateDirectory(Path.Combine(dir, "data", "saves", "REPO_SAVE_kept"));
        var output = GameFixture.RunExample("host\nwait 1\nquit\n", dir);
        Assert.Contains("Removed bot file for deleted save REPO_SAVE_gone", output);
        Assert.Empty(Directory.GetFiles(dir, "REPO_SAVE_gone.txt", SearchOption.AllDirectories));
        // One kept file remains in each of the three folders.
        Assert.Equal(3, Directory.GetFiles(dir, "REPO_SAVE_kept.txt", SearchOption.AllDirectories).Length);
    }
}
