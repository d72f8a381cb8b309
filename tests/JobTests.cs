/*
 * Runs the example game twice in its own folder and checks three things. The first run loads the
 * plugin and writes its settings file with defaults and descriptions. A bot count edited in that
 * file takes effect on the second run. In a hosted level, the two hotkeys add a bot and then
 * remove every bot, and the configured count stays in step with the bot registry and the game's
 * player list.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class LoaderTests
{
    [Fact]
    public void LoaderLoadsPluginAndNextStartReadsEditedSettings()
    {
        var dir = Path.Combine(GameFixture.Root, "loader");
        var first = GameFixture.RunExample("quit\n", dir);
        Assert.Contains("RepoBots 0.22.4 loaded", first);
        Assert.DoesNotContain("failed", first);
        var cfg = Path.Combine(dir, "wellavio.repo.playerbots.cfg");
        var text = File.ReadAllText(cfg);
        Assert.Contains("Count = 2", text);
        Assert.Contains("## How many bots join the host on every level (host only).", text);
        Assert.Contains("ClaudeModel = claude-haiku-5-5", text);
        // Counts only lines shaped like a setting assignment (letters, a space, an equals sign, a
        // space), so adding or removing a setting changes this expected 27.
        Assert.Equal(27, File.ReadAllLines(cfg).Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, "^[A-Za-z]+ = ")));

        // Raising Count from 2 to 3 makes a third bot, Sprocket, join only if the second run read
        // the edited file.
        File.WriteAllText(cfg, text.Replace("Count = 2", "Count = 3"));
        var second = GameFixture.RunExample("host\nlevel\nwait 3\nstatus\nquit\n", dir);
        Assert.Contains("Spawned bot Sprocket", second);
    }
}

[Collection("game")]
public class BotsJoinTests
{
    [Fact]
    public void BotsJoinLevelAndKeysAddAndRemove()
    {
        GameFixture.HostLevel(2);
        var bots = RepoBots.BotRegistry.Bots.Values.Select(b => b.Name).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "Bolt", "Rusty" }, bots);
        // Three players: the host plus the two bots.
        Assert.Equal(3, GameDirector.instance.PlayerList.Count(p => p != null));

        Input.Press(KeyCode.F8);
        Engine.Run(2f);
        Assert.Contains("Sprocket", RepoBots.BotRegistry.Bots.Values.Select(b => b.Name));
        Assert.Equal(3, RepoBots.Plugin.BotCount.Value);

        // F9 takes the count to zero as well as clearing the registry, so the next level below
        // spawns no bots.
        Input.Press(KeyCode.F9);
        Engine.Run(1f);
        Assert.Empty(RepoBots.BotRegistry.Bots);
        Assert.Equal(0, RepoBots.Plugin.BotCount.Value);
        Assert.Single(GameDirector.instance.PlayerList, p => p != null);
        Game.NextLevel();
        Engine.Run(2f);
        Assert.Empty(RepoBots.BotRegistry.Bots);
    }
}
