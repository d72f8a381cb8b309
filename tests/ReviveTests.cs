/*
 * Tests what happens when the real player dies in a hosted level. Bots carry the dead person's
 * head to be revived. The level fails at once when that setting is on, and otherwise only after
 * the give-up time. A person's head is taken before a bot's. PersonDiesInTheHallway walks the
 * player to the hallway room, allows four seconds to get there, then deals 100 damage; each test
 * restores any setting it changes in finally.
 */
using System.Linq;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class ReviveTests
{

    private static void PersonDiesInTheHallway()
    {
        Person.GoTo("room Hallway");
        Engine.Run(4f);
        Person.Hurt("100");
    }

    [Fact]
    public void BotBringsTheDeadPersonsHeadBackAndTheyAreRevived()
    {
        GameFixture.HostLevel(2);
        var log = GameFixture.Log.Count;
        PersonDiesInTheHallway();
        Engine.Run(1f);
        Assert.True(GameFixture.LoggedSince(log, "Every real player is dead, the bots are on their own"));
        // Checks once a second for up to 110 seconds, stopping as soon as the player is up again.
        for (int i = 0; i < 110 && Person.Me.isDisabled; i++) Engine.Run(1f);
        Assert.False(Person.Me.isDisabled);
        Assert.True(GameFixture.LoggedSince(log, "is taking " + Person.Me.playerName + "'s head to"));
        // The level is still running after the revive, so it did not fail.
        Assert.Equal(Level.Kind.Level, Level.Current);
    }

    [Fact]
    public void LevelFailsAtOnceWhenPeopleDieIfSetElseAfterTheGiveUpTime()
    {
        GameFixture.HostLevel(2);
        var fail = Plugin.FailWhenPeopleDie.Value;
        Plugin.FailWhenPeopleDie.Value = true;
        try
        {
            // With the setting on, a tenth of a second after death is enough to be back in the
            // lobby.
            Person.Hurt("100");
            Engine.Run(0.1f);
            Assert.Equal(Level.Kind.Lobby, Level.Current);
        }
        finally { Plugin.FailWhenPeopleDie.Value = fail; }

        GameFixture.HostLevel(2);
        var log = GameFixture.Log.Count;
        var giveUp = Plugin.ReviveGiveUpSeconds.Value;
        // With a 5 second give-up time, the level still runs 4 seconds after the death and has
        // failed by 6 seconds.
        Plugin.ReviveGiveUpSeconds.Value = 5f;
        try
        {
            PersonDiesInTheHallway();
            Engine.Run(4f);
            Assert.Equal(Level.Kind.Level, Level.Current);
            Engine.Run(2f);
            Assert.Equal(Level.Kind.Lobby, Level.Current);
            Assert.True(GameFixture.LoggedSince(log, "Failing the level: nobody got revived"));
        }
        finally { Plugin.ReviveGiveUpSeconds.Value = giveUp; }
    }

    [Fact]
    public void APersonsHeadIsTakenBeforeABots()
    {
        var carts = Plugin.BotsUseCarts.Value;
        // Carts are switched off for this test and restored afterwards.
        Plugin.BotsUseCarts.Value = false;
        try
        {
            GameFixture.HostLevel(2);
            var log = GameFixture.Log.Count;
            // Both bots come over, so Rusty sees both heads before it picks one.
            Person.GoTo("room Hallway");
            Engine.Run(4f);
            Person.Say("everyone come here");
            Engine.Run(8f);
            // Bolt dies before the person, so Rusty taking the person's head first shows the order
            // comes from who is a person, not from who died first.
            Person.Hurt("100 Bolt");
            Person.Hurt("100");
            for (int i = 0; i < 90 && !GameFixture.LoggedSince(log, "is taking"); i++) Engine.Run(1f);
            // Only the first "is taking" line after the mark is checked, so the first head chosen
            // decides the test.
            Assert.Contains("Rusty is taking " + Person.Me.playerName + "'s head", GameFixture.Log.Skip(log).First(l => l.Contains("is taking")));
        }
        finally { Plugin.BotsUseCarts.Value = carts; }
    }
}
