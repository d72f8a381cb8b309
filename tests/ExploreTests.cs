/*
 * Tests exploring and getting around the level. Two bots must explore different rooms and stay out
 * of the pit. With exploring and hauling off, they follow the person instead. A bot sent through a
 * shut door opens it. The private Repath method refuses a route over the pit but accepts one
 * beside it. A bot caged within a metre for six seconds gives up and tries something else. The
 * Field helper and the reflection calls let the tests read BotBrain's private state directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class ExploreTests
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Reads a private instance field of BotBrain and casts it; an unknown name makes GetField
    /// return null and the read throws.
    /// </summary>
    private static T Field<T>(BotBrain b, string name) => (T)typeof(BotBrain).GetField(name, Private).GetValue(b);

    /// <summary>Runs until the bots' pit scan (every 8 s) has seen the level's pit.</summary>
    private static void ScanPits() { for (var i = 0; i < 90 && BotPits.Count == 0; i++) Engine.Run(0.1f); }

    [Fact]
    public void BotsSplitUpToExploreRoomsAndKeepOutOfThePit()
    {
        var before = GameFixture.Log.Count;
        GameFixture.HostLevel(2);
        var rooms = Object.FindObjectsOfType<RoomVolume>().ToDictionary(r => r.name);
        // ScanPits polls up to 90 steps of 0.1 s, 9 s, enough to cover one 8 s scan; the count is
        // taken before the long run for the check below.
        ScanPits();
        var pits = BotPits.Count;
        Engine.Run(120f);
        var log = GameFixture.Log.Skip(before).ToList();
        // From a line such as "Bolt is exploring (Kitchen)" the groups are the bot and the room;
        // the result maps each bot to the set of rooms it set out for, and a bot that never logged
        // one makes the lookup below throw.
        var explored = log.Select(l => Regex.Match(l, @"(\w+) is exploring \((\w+)\)")).Where(m => m.Success)
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => g.Select(m => m.Groups[2].Value).ToHashSet());
        // Different room sets show the two bots split up rather than exploring together.
        Assert.False(explored["Bolt"].SetEquals(explored["Rusty"]));
        // A room set out for may be left for loot or the truck; those reached are marked.
        Assert.True(explored.Values.SelectMany(r => r).Distinct().Count(r => rooms[r].Explored) >= 2);
        Assert.Equal(1, pits);
        // A bot lower than -0.3 m is taken as having fallen into the pit.
        Assert.DoesNotContain(BotRegistry.Bots.Values, b => b.Position.y < -0.3f);
    }

    [Fact]
    public void WithExploringOffBotsFollowThePersonToAnotherRoom()
    {
        Plugin.BotsExplore.Value = false; Plugin.BotsHaul.Value = false;
        try
        {
            GameFixture.HostLevel(2);
            Person.GoTo("room Kitchen");
            Engine.Run(30f);
            // After 30 s every bot must be within 5 m of the person.
            Assert.All(BotRegistry.Bots.Values, b => Assert.InRange(Vector3.Distance(b.Position, Person.Me.transform.position), 0f, 5f));
        }
        finally { Plugin.BotsExplore.Value = true; Plugin.BotsHaul.Value = true; }
    }

    [Fact]
    public void BotSentThroughAShutDoorOpensIt()
    {
        GameFixture.HostLevel(1);
        // Bolt stays behind while the person goes by the radio to the bedroom; the bedroom doors
        // are then checked to be shut (angle 0) before Bolt is called.
        Person.Say("bolt stay here");
        Person.GoTo("Valuable Radio");
        Engine.Run(12f);
        Person.GoTo("room Bedroom");
        Engine.Run(5f);
        var doors = Object.FindObjectsOfType<PhysGrabHinge>().Where(h => h.transform.parent.name == "Doorway Bedroom").ToList();
        Assert.All(doors, d => Assert.Equal(0f, d.joint.angle));
        var before = GameFixture.Log.Count;
        Person.Say("bolt come here");
        Engine.Run(25f);
        Assert.Contains(GameFixture.Log.Skip(before), l => l.Contains("Bolt is opening a door"));
        Assert.Contains(doors, d => Mathf.Abs(d.joint.angle) > 5f);
        // Bolt must have got past z = 31 on the level, which it can only do through the opened
        // doorway.
        Assert.True(BotRegistry.Bots.Values.First().Position.z > 31f);
    }

    [Fact]
    public void RouteOverThePitIsRefusedAndOneBesideItIsNot()
    {
        GameFixture.HostLevel(1);
        ScanPits();
        var brain = BotManager.Brains.First();
        var repath = typeof(BotBrain).GetMethod("Repath", Private);
        // Both routes run from x 6 to x 0: at z 33 the route is accepted, while at z 36.5 it
        // crosses the pit, so _pathFailed is set and no corners are kept.
        repath.Invoke(brain, new object[] { new Vector3(6f, 0, 33f), new Vector3(0, 0, 33f) });
        Assert.False(Field<bool>(brain, "_pathFailed"));
        var before = GameFixture.Log.Count;
        repath.Invoke(brain, new object[] { new Vector3(6f, 0, 36.5f), new Vector3(0, 0, 36.5f) });
        Assert.True(Field<bool>(brain, "_pathFailed"));
        Assert.Empty(Field<List<Vector3>>(brain, "_corners"));
        Assert.Contains(GameFixture.Log.Skip(before), l => l.Contains("route goes over a pit, not taking it"));
    }

    [Fact]
    public void BotHeldWithinAMetreForSixSecondsTriesSomethingElse()
    {
        GameFixture.HostLevel(1);
        var bot = BotRegistry.Bots.Values.First();
        var brain = BotManager.Brains.First();
        var at = bot.Position;
        // Builds four walls 0.8 m out on each side of the bot, each 2 m wide, 0.2 m thick and 3 m
        // tall, centred 1.5 m up, so it cannot leave.
        foreach (var side in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
        {
            var wall = new GameObject("Cage").AddComponent<BoxCollider>();
            // A wall facing along z (side.x is 0) is 2 m along x and 0.2 m along z; a wall facing
            // along x is the reverse.
            wall.size = new Vector3(side.x == 0 ? 2f : 0.2f, 3f, side.z == 0 ? 2f : 0.2f);
            wall.transform.position = at + side * 0.8f + Vector3.up * 1.5f;
        }
        var before = GameFixture.Log.Count;
        float windowStart = 0;
        // Steps single frames, up to 60 * 15 of them; _progressAt is read before each frame, so
        // windowStart keeps the value from just before the stuck line appears.
        for (int f = 0; f < 60 * 15 && !GameFixture.Log.Skip(before).Any(l => l.Contains("got stuck, trying something else")); f++)
        {
            windowStart = Field<float>(brain, "_progressAt");
            Engine.Frame();
        }
        Assert.Contains(GameFixture.Log.Skip(before), l => l.Contains("got stuck, trying something else"));
        // The stuck line must come 6 to 6.1 s after the bot last made progress.
        Assert.InRange(Time.time - windowStart, 6f, 6.1f);
        // The cage held the bot within 1 m, so the give-up came from standing still and not from
        // moving off.
        Assert.True(Vector3.Distance(bot.Position, at) < 1f);
    }
}
