/*
 * Drives the lobby menu as the host: sets the bot count, hosts, reads the menu text and clicks the
 * add and remove buttons. It checks that the count is written to the settings file and that the
 * next level spawns that many bots. It also checks that a guest sees no bot buttons, and that
 * singleplayer opens an offline room whose bots depend on the singleplayer setting. Refused clicks
 * are found by the close-click line in the shared log after a mark.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class LobbyTests
{
    /// <summary>
    /// Skips log lines before the given index, so each test counts only the refusals its own clicks
    /// caused.
    /// </summary>
    private static int Refusals(int from) => GameFixture.Log.Skip(from).Count(l => l.Contains("*close click*"));

    private static void HostLobby(int bots)
    {
        Plugin.BotCount.Value = bots;
        SemiFunc.MenuActionHostGame(null, null);
        Engine.Frame();
    }

    [Fact]
    public void LobbyButtonsSetCountAndNextLevelSpawnsThatMany()
    {
        HostLobby(2);
        Assert.Contains("label BOTS: BOLT, RUSTY", Person.Menu(""));
        Person.Click("ADD BOT");
        Engine.Frame();
        Assert.Contains("label BOTS: BOLT, RUSTY, SPROCKET", Person.Menu(""));
        Assert.Contains("Count = 3", File.ReadAllText(Path.Combine(Paths.ConfigPath, "wellavio.repo.playerbots.cfg")));
        var before = GameFixture.Log.Count;
        // From three bots, three clicks remove one each and the fourth, at zero, is refused, which
        // the log shows exactly once.
        for (int i = 0; i < 4; i++) Person.Click("REMOVE BOT");
        Assert.Equal(0, Plugin.BotCount.Value);
        Assert.Equal(1, Refusals(before));
        // One add from zero gives a count of one, and the first name, Bolt, is the only bot
        // spawned.
        Person.Click("ADD BOT");
        Game.NextLevel();
        Engine.Run(3f);
        Assert.Equal(new[] { "Bolt" }, BotRegistry.Bots.Values.Select(b => b.Name));
    }

    [Fact]
    public void AddBotRefusedAtTheLastName()
    {
        // Starting at the length of the names list leaves add no name to give, so the count stays
        // and one refusal is logged.
        HostLobby(BotManager.Names.Length);
        var before = GameFixture.Log.Count;
        Person.Click("ADD BOT");
        Assert.Equal(BotManager.Names.Length, Plugin.BotCount.Value);
        Assert.Equal(1, Refusals(before));
    }

    [Fact]
    public void GuestGetsNoBotButtons()
    {
        HostLobby(2);
        PhotonNetwork.SetMaster(false);
        try
        {
            // The lobby is rebuilt after the switch to guest, so the menu is drawn as a guest
            // would see it.
            Engine.UnloadScene();
            LevelBuilder.LobbyMenu();
            Engine.Frame();
            Assert.DoesNotContain("BOT", Person.Menu(""));
        }
        finally { PhotonNetwork.SetMaster(true); }
    }

    [Fact]
    public void SingleplayerIsAnOfflineGameWithBotsOnlyWhenSet()
    {
        try
        {
            Plugin.BotCount.Value = 2;
            var before = GameFixture.Log.Count;
            SemiFunc.MenuActionSingleplayerGame(null, null);
            Engine.Frame();
            Game.NextLevel();
            Engine.Run(3f);
            var log = GameFixture.Log.Skip(before).ToList();
            // An offline start logs this room and sends no lobby data.
            Assert.Contains("[net] offline room RepoBots offline", log);
            Assert.DoesNotContain("[steam] lobby data sent", log);
            Assert.Equal(2, BotRegistry.Bots.Count);

            // Leaving the offline room lets the second singleplayer start begin fresh; the finally
            // block restores the setting and disconnects even if an assertion fails.
            PhotonNetwork.Disconnect();
            Plugin.SingleplayerBots.Value = false;
            SemiFunc.MenuActionSingleplayerGame(null, null);
            Engine.Run(3f);
            Assert.Empty(BotRegistry.Bots);
        }
        finally { Plugin.SingleplayerBots.Value = true; PhotonNetwork.Disconnect(); }
    }
}
