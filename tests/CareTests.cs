/*
 * Checks the care log, which records who is to blame when a valuable breaks. The first test waits
 * until a bot carries a valuable, breaks it and expects a "[care]" line naming the carrier. It
 * then checks that the game's gumball and cosmetics code stayed free of exceptions and that each
 * bot's colour was saved. The second test blames a bot for breakage soon after it lets go, but not
 * once three seconds have passed. Both tests read GameFixture.Log only from a count taken
 * beforehand, so lines from earlier tests in the shared "game" collection are ignored.
 */
using System.IO;
using System.Linq;
using BepInEx;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class CareTests
{
    /// <summary>
    /// Returns only the "[care]" lines logged at or after index from, so a match cannot come from
    /// before the action under test.
    /// </summary>
    private static string[] Care(int from) => GameFixture.Log.Skip(from).Where(l => l.Contains("[care]")).ToArray();

    [Fact]
    public void BreakingWhatABotCarriesIsLoggedAndGameFixesHold()
    {
        var start = GameFixture.Log.Count;
        GameFixture.HostLevel(2);
        // Only a valuable whose indestructibleUntil time has already passed counts as carried, so
        // the break below is not aimed at a still-protected object.
        bool Carrying(BotInfo b) => b.Avatar.physGrabber.grabbedPhysGrabObject is { } o && o.GetComponent<ValuableObject>() != null && Time.time > o.indestructibleUntil;
        BotInfo carrier = null;
        // Polls in half-second steps up to 80 times (40 s); if no bot ever carries such a
        // valuable, carrier stays null and the next line throws.
        for (int i = 0; i < 80 && (carrier = BotRegistry.Bots.Values.FirstOrDefault(Carrying)) == null; i++) Engine.Run(0.5f);
        var held = carrier.Avatar.physGrabber.grabbedPhysGrabObject;
        var before = GameFixture.Log.Count;
        Person.Break(held.name);
        Assert.Contains(Care(before), l => l.Contains(held.name) && l.Contains("held by " + carrier.Name));

        Engine.Run(1f);
        Assert.DoesNotContain(GameFixture.Log.Skip(start), l => l.Contains("[Unity exception]") && (l.Contains("Gumball") || l.Contains("Cosmetics")));
        var gumball = Object.FindObjectsOfType<GumballValuable>().Single();
        Assert.Equal(3, gumball.hypnosisLines.Count);
        Assert.Equal(3, gumball.playerInSight.Count);
        // The colours file is kept per save file under the BepInEx config folder; each bot must
        // have a line "SteamId=colour" matching its first equipped colour.
        var colors = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "RepoBots", "colors", StatsManager.instance.saveFileCurrent + ".txt"));
        foreach (var b in BotRegistry.Bots.Values)
            Assert.Contains($"{b.SteamId}={b.Avatar.playerCosmetics.colorsEquipped[0]}", colors);
    }

    [Fact]
    public void DropIsBlamedOnTheBotForThreeSeconds()
    {
        GameFixture.HostLevel(1);
        var bot = BotRegistry.Bots.Values.Single();
        var piano = Object.FindObjectsOfType<ValuableObject>().Single(v => v.name.Contains("Piano")).physGrabObject;
        // The release is logged one second before the break, inside the three-second window, so
        // the "let go" line is expected.
        BotCareLog.Released(bot, piano, "test");
        Engine.Run(1f);
        var before = GameFixture.Log.Count;
        Person.Break("piano");
        Assert.Contains(Care(before), l => l.Contains(bot.Name + " let go"));

        BotCareLog.Released(bot, piano, "test");
        // 3.5 s now pass between release and break, beyond the three seconds, so no care line at
        // all may appear.
        Engine.Run(3.5f);
        before = GameFixture.Log.Count;
        Person.Break("piano");
        Assert.Empty(Care(before));
    }
}
