/*
 * Tests bot health. Bots heal a hurt person at a cost to their own health, take damage and die.
 * Healing stops at the maximum, and a hurt with the grace flag leaves a bot barely alive. A 10 m
 * fall costs 15 health, a toppled bot is hurt only once, and a bot back in the truck after the
 * last extraction is healed. Person.Hurt and Person.Topple take an amount and, optionally, a bot
 * name. Log checks use LoggedSince from a count taken first.
 */
using System.Linq;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class HealthTests
{
    private static PlayerAvatar Bot(string name) => BotRegistry.Bots.Values.First(b => b.Name == name).Avatar;
    /// <summary>
    /// Sum of every bot's health; a lower sum after the person is healed shows the healing came out
    /// of the bots' own health.
    /// </summary>
    private static int BotsHealth() => BotRegistry.Bots.Values.Sum(b => b.Avatar.playerHealth.health);

    [Fact]
    public void BotsHealAHurtPersonTakeDamageAndDie()
    {
        // Plain bots (no personalities): how helpful a bot is decides whether it heals at all.
        var personalities = Plugin.Personalities.Value;
        Plugin.Personalities.Value = false;
        // Personalities are put back as soon as the level is hosted, so the bots made for this
        // level keep plain behaviour.
        try { GameFixture.HostLevel(2); }
        finally { Plugin.Personalities.Value = personalities; }
        var log = GameFixture.Log.Count;
        Person.GoTo("room Hallway");
        Engine.Run(4f);
        Person.Hurt("60");
        var botsBefore = BotsHealth();
        // Hurting 60 leaves the person at 40; this polls up to 40 s for that to change, then runs
        // 5 s more.
        for (int i = 0; i < 40 && Person.Me.playerHealth.health == 40; i++) Engine.Run(1f);
        Engine.Run(5f);
        Assert.True(GameFixture.LoggedSince(log, "is going to heal " + Person.Me.playerName));
        Assert.True(Person.Me.playerHealth.health > 40);
        Assert.True(BotsHealth() < botsBefore);

        var bolt = Bot("Bolt");
        var before = bolt.playerHealth.health;
        Person.Hurt("30 Bolt");
        // The log shows damage and the new total, e.g. from 100: "Bolt took 30 damage (70/100)".
        Assert.True(GameFixture.LoggedSince(log, $"Bolt took 30 damage ({before - 30}/100)"));
        Person.Hurt("100 Bolt");
        Engine.Run(1f);
        Assert.True(GameFixture.LoggedSince(log, "Bolt died"));
        Assert.True(bolt.isDisabled && bolt.playerDeathHead.triggered);
    }

    [Fact]
    public void HealingStopsAtMaxAndSavingGraceLeavesABotAlive()
    {
        GameFixture.HostLevel(1);
        var bolt = Bot("Bolt");
        Person.Hurt("10 Bolt");
        // 10 damage leaves 90, and healing 25 would give 115, but the result is capped at 100.
        bolt.playerHealth.HealOther(25, true);
        Assert.Equal(100, bolt.playerHealth.health);

        Person.Hurt("85 Bolt");
        // 85 damage leaves 15; the 20 damage passed with true must leave 1 to 4 health instead of
        // killing, while the next 20, passed with false, kills.
        bolt.playerHealth.HurtOther(20, bolt.transform.position, true);
        Assert.InRange(bolt.playerHealth.health, 1, 4);
        bolt.playerHealth.HurtOther(20, bolt.transform.position, false);
        Assert.True(bolt.deadSet);
    }

    [Fact]
    public void FallOfTenMetresHurtsFifteen()
    {
        GameFixture.HostLevel(1);
        Engine.Run(2f);
        var log = GameFixture.Log.Count;
        var body = Object.FindObjectsOfType<BotBody>().First();
        body.transform.position += Vector3.up * 10f;
        Engine.Run(3f);
        Assert.True(GameFixture.LoggedSince(log, "Bolt fell 10"));
        // A 10 m fall costs 15, so 100 becomes 85.
        Assert.Equal(85, Bot("Bolt").playerHealth.health);
    }

    [Fact]
    public void KnockedOverBotIsHurtOnceByTheLanding()
    {
        GameFixture.HostLevel(1);
        Engine.Run(2f);
        var log = GameFixture.Log.Count;
        Person.Topple("12 Bolt");
        Engine.Run(5f);
        // Toppling with 12 costs 12 once, 100 to 88, and exactly one "Bolt took" line must be
        // logged for it.
        Assert.Equal(88, Bot("Bolt").playerHealth.health);
        Assert.Single(GameFixture.Log.Skip(log), l => l.Contains("Bolt took"));
    }

    [Fact]
    public void BotBackInTheTruckAfterTheLastExtractionIsHealed()
    {
        GameFixture.HostLevel(1);
        Person.Hurt("60 Bolt");
        var log = GameFixture.Log.Count;
        // Marks every extraction point as done, which starts the truck's healing.
        RoundDirector.instance.allExtractionPointsCompleted = true;
        for (int i = 0; i < 60 && !GameFixture.LoggedSince(log, "Bolt is healed by the truck"); i++) Engine.Run(1f);
        // 60 damage leaves 40, and the truck must bring Bolt to 90.
        Assert.Equal(90, Bot("Bolt").playerHealth.health);
    }
}
