/*
 * Tests hauling loot. Bots carry valuables they can lift to an extraction point, turn a point on
 * and leave anything heavier than MaxCarryMass where it lies. Three failures on one target make
 * the bot give it up for good. Bots sharing heavy items deliver each one only once. The private
 * Failed and Available methods are called by reflection, and every Plugin setting a test changes
 * is restored in finally.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class HaulTests
{
    [Fact]
    public void BotsHaulLightValuablesToExtractionAndLeaveHeavyOnes()
    {
        // Carried by hand: with carts on, loot may go into the cart instead.
        Plugin.BotsUseCarts.Value = false;
        GameFixture.HostLevel(2);
        // The piano is picked as the first valuable heavier than the carry limit, so no single bot
        // should move it.
        var piano = Object.FindObjectsOfType<ValuableObject>().First(v => v.physGrabObject.rb.mass > Plugin.MaxCarryMass.Value);
        var pianoAt = piano.transform.position;
        var points = Object.FindObjectsOfType<ExtractionPoint>();
        var before = GameFixture.Log.Count;
        // Carts are turned back on as soon as the 90 s run ends, before the asserts, so a failed
        // assert still leaves the setting restored.
        try { Engine.Run(90f); }
        finally { Plugin.BotsUseCarts.Value = true; }
        var log = GameFixture.Log.Skip(before).ToList();
        Assert.Contains(log, l => l.Contains("is hauling"));
        Assert.Contains(log, l => l.Contains("delivered"));
        var firstOn = log.FindIndex(l => l.Contains("turned on an extraction point"));
        // Before the first point is turned on, one or two "going to turn on" lines are allowed,
        // but no more.
        Assert.InRange(log.Take(firstOn).Count(l => l.Contains("is going to turn on an extraction point")), 1, 2);
        // At least one point must have received haul or be complete.
        Assert.Contains(points, e => e.haulCurrent > 0 || e.currentState == ExtractionPoint.State.Complete);
        // The piano may shift slightly but must stay within 0.5 m of where it started.
        Assert.True(Vector3.Distance(pianoAt, piano.transform.position) < 0.5f);
    }

    [Fact]
    public void ThirdFailureLeavesTargetAloneForGood()
    {
        GameFixture.HostLevel(1);
        var brain = BotManager.Brains.First();
        var vase = Object.FindObjectsOfType<ValuableObject>().First().physGrabObject;
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        var failed = typeof(BotBrain).GetMethod("Failed", flags);
        var available = typeof(BotBrain).GetMethod("Available", flags);
        // Each call passes 45, and the 50 s run outlasts it, so Available staying false shows the
        // third failure is not undone by time.
        failed.Invoke(brain, new object[] { vase, 45f });
        failed.Invoke(brain, new object[] { vase, 45f });
        failed.Invoke(brain, new object[] { vase, 45f });
        Engine.Run(50f);
        Assert.False((bool)available.Invoke(brain, new object[] { vase }));
    }

    [Fact]
    public void BotsCarryingHeavyItemsTogetherDeliverEachItemOnce()
    {
        // At this carry limit the clock (mass 2) needs a helper; mostly one joins, and is left holding it on delivery.
        var carry = Plugin.MaxCarryMass.Value;
        Plugin.BotsUseCarts.Value = false;
        Plugin.MaxCarryMass.Value = 1f;
        var before = GameFixture.Log.Count;
        try
        {
            GameFixture.HostLevel(3);
            Engine.Run(130f);
        }
        finally { Plugin.BotsUseCarts.Value = true; Plugin.MaxCarryMass.Value = carry; }
        var log = GameFixture.Since(before);
        // "Bolt delivered Valuable Vase", not a chat line that says "delivered".
        var delivered = log.Select(l => Regex.Match(l, @"\] \w+ delivered (.+)")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToList();
        Assert.NotEmpty(delivered);
        // Any item name appearing twice means two bots were credited with the same delivery.
        Assert.Equal(delivered.Distinct().Count(), delivered.Count);
        // With carts off, no loot may be put into the cart.
        Assert.DoesNotContain(log, l => l.Contains(" in the cart"));
    }
}
