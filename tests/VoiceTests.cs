/*
 * Tests spoken orders to bots through the fixture's simulated speech. It covers orders from the
 * host's mic and from a guest, the filtering of a bot's own chat line heard as an echo, the
 * open-mic time window, and the retry limit when the recognizer can't start. Each test reads a
 * bot's current order through Order. The mute toggle, the recognizer error and BotListen's private
 * failure state are reset in finally blocks.
 */
using System.Linq;
using RepoBots;
using UnityEngine;
using UnityEngine.Windows.Speech;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class VoiceTests
{
    /// <summary>
    /// Finds a bot's brain by its display name; First throws if no brain has that name.
    /// </summary>
    private static BotBrain.OrderKind Order(string name) => BotManager.Brains.First(b => b.Name == name).CurrentOrder;

    [Fact]
    public void SpokenOrderIsObeyedOnHostAndFromGuest()
    {
        GameFixture.HostLevel(2);
        // The misheard "volt" still reaches Bolt, and the screen line shows the order with the
        // name as it was matched.
        Person.Speak("volt follow me");
        Engine.Run(1f);
        Assert.Equal(BotBrain.OrderKind.Follow, Order("Bolt"));
        Assert.True(GameFixture.Logged("[screen] \"Bolt follow me\""));
        Assert.Equal("the host got event 148 from the guest", Person.GuestSpeak("rusty wait"));
        Engine.Run(1f);
        Assert.Equal(BotBrain.OrderKind.Hold, Order("Rusty"));
        Assert.True(GameFixture.Logged("Rusty was told to Hold by Guest"));
    }

    [Fact]
    public void EchoOfABotsLineIsIgnoredUntilItIsOld()
    {
        GameFixture.HostLevel(2);
        BotRegistry.Bots.Values.First(b => b.Name == "Rusty").Avatar.ChatMessageSend("bolt come here");
        Engine.Run(1f);
        // Heard within a second of Rusty typing the same words, this order is treated as an echo
        // and ignored; ten seconds later the same words are obeyed.
        Person.Speak("bolts come here");
        Engine.Run(1f);
        Assert.True(GameFixture.Logged("ignored \"Bolt come here\""));
        Assert.Equal(BotBrain.OrderKind.None, Order("Bolt"));
        Engine.Run(10f);
        Person.Speak("bolts come here");
        Engine.Run(1f);
        Assert.Equal(BotBrain.OrderKind.Come, Order("Bolt"));
    }

    [Fact]
    public void SpeechCountsOnlyWithinASecondAndAHalfOfAnOpenMic()
    {
        GameFixture.HostLevel(2);
        try
        {
            // Bolt's order comes 0.5 s after the toggle and is obeyed; Rusty's comes about 2 s in,
            // past the 1.5 s window, and is dropped.
            DataDirector.instance.toggleMute = true;
            Engine.Run(0.5f);
            Person.Speak("bolt wait");
            Engine.Run(1.5f);
            Assert.Equal(BotBrain.OrderKind.Hold, Order("Bolt"));
            Person.Speak("rusty wait");
            Engine.Run(1f);
            Assert.True(GameFixture.Logged("dropped \"rusty wait\" (game mic was closed)"));
            Assert.Equal(BotBrain.OrderKind.None, Order("Rusty"));
        }
        finally { DataDirector.instance.toggleMute = false; }
    }

    [Fact]
    public void GivesUpAfterFiveFailuresTenSecondsApart()
    {
        var listen = Object.FindObjectOfType<BotListen>();
        var from = GameFixture.Log.Count;
        int Fails() { lock (GameFixture.Log) return GameFixture.Log.Skip(from).Count(l => l.Contains("Voice commands: busy")); }
        // Every start fails with code 1. Three failures are logged within 25 s and five by 45 s,
        // after which the attempts stop and the screen message appears.
        DictationRecognizer.StartError = ("busy", 1);
        try
        {
            GameFixture.HostLevel(1);
            Engine.Run(25f);
            Assert.Equal(3, Fails());
            Engine.Run(20f);
            Assert.Equal(5, Fails());
            Assert.True(GameFixture.Logged("[screen] Voice commands aren't working: busy (0x00000001)"));
        }
        finally
        {
            DictationRecognizer.StartError = null;
            // Clears BotListen's private failure count and broken flag so that later tests get
            // working voice commands.
            foreach (var f in new[] { "_broken", "_fails" })
                typeof(BotListen).GetField(f, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(listen, f == "_fails" ? 0 : false);
        }
    }
}
