/*
 * Tests chat orders: the person's lines, sent with Person.Say, are read by every BotBrain, and the
 * private fields _order and _target are read by reflection to see what each bot took from them.
 * The tests cover an order to one named bot versus "everyone", "grab that" aimed at what the
 * person looks at, the bots' own messages and ChatCommands turned off being ignored, an unnamed
 * question going to the nearest bot, and BotChat folding slang into one form.
 */
using System.Linq;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class ChatTests
{
    private static BotBrain Brain(string name) => BotManager.Brains.First(b => b.Name == name);
    /// <summary>
    /// Reads the private _order field of the named bot; its ToString gives names such as "Follow",
    /// "Truck" or "None", which are compared below.
    /// </summary>
    private static string Order(string name) => typeof(BotBrain).GetField("_order", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Brain(name)).ToString();

    [Fact]
    public void NamedOrderReachesOnlyThatBot()
    {
        GameFixture.HostLevel(2);
        Person.Say("bolt follow me");
        Engine.Run(2f);
        // Only Bolt was named, so Rusty's order must still be "None"; the "everyone" line after it
        // must reach both bots.
        Assert.Equal("Follow", Order("Bolt"));
        Assert.Equal("None", Order("Rusty"));
        Person.Say("everyone to the truck");
        Engine.Run(1f);
        Assert.Equal("Truck", Order("Bolt"));
        Assert.Equal("Truck", Order("Rusty"));
    }

    [Fact]
    public void GrabThatTakesWhatThePersonLooksAt()
    {
        GameFixture.HostLevel(2);
        Person.Me.transform.position = new Vector3(-9f, 0.1f, 21f);
        Person.Look("goblet");
        Person.Say("bolt grab that");
        Engine.Run(1f);
        // _target is read by reflection and cast to Component to compare its name with the goblet
        // the person looked at.
        var target = typeof(BotBrain).GetField("_target", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Brain("Bolt"));
        Assert.Equal("Valuable Goblet", ((Component)target).name);
    }

    [Fact]
    public void BotsOwnLinesAndChatCommandsOffAreNotObeyed()
    {
        GameFixture.HostLevel(2);
        var bolt = BotRegistry.Bots.Values.First(b => b.Name == "Bolt").Avatar;
        // The line is sent as Bolt's own chat message, so Rusty must not take it as an order even
        // though it names Rusty.
        bolt.ChatMessageSend("rusty follow me");
        Engine.Run(1f);
        Assert.Equal("None", Order("Rusty"));
        Plugin.ChatCommands.Value = false;
        try
        {
            Person.Say("rusty follow me");
            Engine.Run(1f);
            Assert.Equal("None", Order("Rusty"));
        }
        finally { Plugin.ChatCommands.Value = true; }
    }

    [Fact]
    public void UnnamedQuestionGoesToTheNearestBot()
    {
        GameFixture.HostLevel(2);
        var rusty = BotRegistry.Bots.Values.First(b => b.Name == "Rusty");
        // One metre from Rusty, so Rusty is the nearer bot; the test only requires a line from
        // Rusty among the answers, whether or not Bolt also answers.
        Person.Me.transform.position = rusty.Avatar.transform.position + Vector3.forward;
        var before = GameFixture.Log.Count;
        Person.Say("what are you doing");
        Engine.Run(15f);
        var answers = GameFixture.Log.Skip(before).Where(l => l.StartsWith("[chat] Bolt:") || l.StartsWith("[chat] Rusty:")).ToList();
        Assert.Contains(answers, a => a.StartsWith("[chat] Rusty:"));
    }

    [Fact]
    public void CanonicalFoldsSlang()
    {
        // "u" and "gonna", and the case and question mark, must fold so both sentences end in the
        // same canonical string.
        Assert.Equal(BotChat.Canonical(BotChat.Normalize("Are you going to follow me?")), BotChat.Canonical(BotChat.Normalize("are u gonna follow me")));
        // A line of punctuation only folds to the empty string.
        Assert.Equal("", BotChat.Canonical(BotChat.Normalize("?!")));
    }
}
