using System.Linq;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class ReviveTests
{
    private static bool LoggedSince(int n, string text) => GameFixture.Log.Skip(n).Any(l => l.Contains(text));

    private static void DieInTheHallway(params string[] who)
    {
        Person.GoTo("room Hallway");
        Engine.Run(4f);
        foreach (var w in who) Person.Hurt("100 " + w);
    }

    [Fact]
    public void BotBringsTheDeadPersonsHeadBackAndTheyAreRevived()
    {
        GameFixture.HostLevel(2);
        var log = GameFixture.Log.Count;
        DieInTheHallway("");
        Engine.Run(1f);
        Assert.True(LoggedSince(log, "Every real player is dead, the bots are on their own"));
        for (int i = 0; i < 110 && Person.Me.isDisabled; i++) Engine.Run(1f);
        Assert.False(Person.Me.isDisabled);
        Assert.True(LoggedSince(log, "is taking " + Person.Me.playerName + "'s head to"));
        Assert.Equal(Level.Kind.Level, Level.Current);
    }

    [Fact]
    public void LevelFailsAtOnceWhenPeopleDieIfSetElseAfterTheGiveUpTime()
    {
        GameFixture.HostLevel(2);
        Plugin.FailWhenPeopleDie.Value = true;
        try
        {
            Person.Hurt("100");
            Engine.Run(0.1f);
            Assert.Equal(Level.Kind.Lobby, Level.Current);
        }
        finally { Plugin.FailWhenPeopleDie.Value = false; }

        GameFixture.HostLevel(2);
        var log = GameFixture.Log.Count;
        var giveUp = Plugin.ReviveGiveUpSeconds.Value;
        Plugin.ReviveGiveUpSeconds.Value = 5f;
        try
        {
            DieInTheHallway("");
            Engine.Run(4f);
            Assert.Equal(Level.Kind.Level, Level.Current);
            Engine.Run(2f);
            Assert.Equal(Level.Kind.Lobby, Level.Current);
            Assert.True(LoggedSince(log, "Failing the level: nobody got revived"));
        }
        finally { Plugin.ReviveGiveUpSeconds.Value = giveUp; }
    }

    [Fact]
    public void DeadBotsDontCountAsPeopleNorFailTheLevel()
    {
        GameFixture.HostLevel(2);
        Plugin.FailWhenPeopleDie.Value = true;
        try
        {
            Person.Hurt("100 Bolt");
            Person.Hurt("100 Rusty");
            Engine.Run(1f);
            Person.Hurt("100");
            Engine.Run(1f);
            Assert.Equal(Level.Kind.Level, Level.Current);
        }
        finally { Plugin.FailWhenPeopleDie.Value = false; }
    }

    [Fact]
    public void APersonsHeadIsTakenBeforeABots()
    {
        GameFixture.HostLevel(2);
        var log = GameFixture.Log.Count;
        Person.Say("everyone come here");
        DieInTheHallway("Bolt", "");
        for (int i = 0; i < 60 && !LoggedSince(log, "is taking"); i++) Engine.Run(1f);
        Assert.Contains("Rusty is taking " + Person.Me.playerName + "'s head", GameFixture.Log.Skip(log).First(l => l.Contains("is taking")));
    }
}
