/*
 * Tests bots answering chat through the reply service: the reply is said, and its bracketed action
 * token is carried out. No more than two requests run at once. A missing key, a failed request and
 * an unreadable body each lead to their own outcome. Level wraps every test: it sets the key,
 * switches slang off, starts the service, then restores all three afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using ClaudeApi;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class ReplyTests
{
    /// <summary>
    /// Collects every canned line the private bank files under keys starting with "unknown|",
    /// written as Bolt's chat lines, so a shrug can be spotted in the log.
    /// </summary>
    private static readonly string[] Shrugs = ((Dictionary<string, string[]>)typeof(BotLines).GetField("Bank", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
        .Where(kv => kv.Key.StartsWith("unknown|")).SelectMany(kv => kv.Value).Select(s => "[chat] Bolt: " + s).ToArray();

    private static int Count(int from, string text) => GameFixture.Since(from).Count(l => l.Contains(text));
    private static bool Shrugged(int from) => GameFixture.Since(from).Any(Shrugs.Contains);

    /// <summary>
    /// Runs frames until done or until 15 seconds pass on a stopwatch, so a reply that never comes
    /// can't hold the test forever.
    /// </summary>
    private static void RunUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 15) Engine.Frame();
    }

    /// <summary>A level with two bots, plain talk, the stand-in service running and the given key.</summary>
    private static void Level(string key, Action act)
    {
        GameFixture.HostLevel(2);
        Plugin.AIApiKey.Value = key;
        Plugin.BotSlang.Value = false;
        ReplyService.Start();
        try { act(); }
        finally { Plugin.AIApiKey.Value = ""; Plugin.BotSlang.Value = true; ReplyService.Stop(); }
    }

    [Fact]
    public void ServiceReplyIsSaidAndItsTokenActedOnAndAFailedRequestShrugs() => Level("test-key", () =>
    {
        var from = GameFixture.Log.Count;
        Person.Say("bolt keep following me around");
        RunUntil(() => Count(from, "[chat] Bolt: sure") > 0);
        Assert.Equal(1, Count(from, "[reply service] claude-haiku-5-5: briefing for Bolt"));
        Assert.Equal(1, Count(from, "Bolt (Claude) -> Sure Player, I'll follow you. [FOLLOW]"));
        Assert.Contains("[chat] Bolt: sure player, i'll follow you", GameFixture.Since(from));
        Assert.Equal(BotBrain.OrderKind.Follow, BotManager.Brains.First(b => b.Name == "Bolt").CurrentOrder);

        // Another person's follow request moves the bot over to them.
        Person.GuestSpeak("bolt would you stick with me by following");
        RunUntil(() => Count(from, "Bolt was told to Follow by Guest") > 0);
        Assert.Equal("Guest", BotManager.Brains.First(b => b.Name == "Bolt").OrderedBy?.playerName);

        // With the service stopped, the next request fails; this is logged once, and the bot falls
        // back to a shrug.
        ReplyService.Stop();
        from = GameFixture.Log.Count;
        Person.Say("bolt what do you make of this place");
        RunUntil(() => Shrugged(from));
        Assert.Equal(1, Count(from, "Claude reply failed"));
    });

    [Fact]
    public void WithoutAKeyTheBotShrugsAndNothingIsSent() => Level("", () =>
    {
        var from = GameFixture.Log.Count;
        Person.Say("bolt what do you make of this place");
        Engine.Run(5f);
        Assert.True(Shrugged(from));
        Assert.Equal(0, Count(from, "[reply service]"));
    });

    [Fact]
    public void AtMostTwoRequestsRunAtOnce() => Level("test-key", () =>
    {
        var from = GameFixture.Log.Count;
        // Three requests arrive, two for Bolt and one for Rusty; two get answers, and five more
        // seconds show the third never reached the service.
        foreach (var bot in new[] { "bolt", "rusty", "bolt" }) Person.Say(bot + " what do you make of this place");
        RunUntil(() => Count(from, "(Claude) ->") == 2);
        Engine.Run(5f);
        Assert.Equal(2, Count(from, "[reply service]"));
    });

    [Fact]
    public void TokenIsTakenAndEveryTokenStripped()
    {
        var text = "Sure [follow] [JUMP]";
        // Only the first token is returned, upper-cased, and every token is stripped with its
        // space: "Sure [follow] [JUMP]" gives FOLLOW and "Sure".
        Assert.Equal("FOLLOW", BotAI.TakeAction(ref text));
        Assert.Equal("Sure", text);
        text = "Nah";
        Assert.Null(BotAI.TakeAction(ref text));
    }

    [Fact]
    public void UnreadableReplyLeavesTheBotSilent() => Level("test-key", () =>
    {
        var host = Environment.GetEnvironmentVariable("UNITY_WEB_HOST");
        var http = new HttpListener();
        // A listener one port above the configured web host takes over the host variable, so the
        // request is answered by this listener.
        http.Prefixes.Add($"http://127.0.0.1:{new Uri(host).Port + 1}/");
        http.Start();
        Environment.SetEnvironmentVariable("UNITY_WEB_HOST", http.Prefixes.First());
        try
        {
            // Answers the first request with a body that is not a reply.
            http.GetContextAsync().ContinueWith(t => { t.Result.Response.OutputStream.Write(Encoding.UTF8.GetBytes("<html>")); t.Result.Response.Close(); });
            var from = GameFixture.Log.Count;
            Person.Say("bolt what do you make of this place");
            RunUntil(() => Count(from, "Couldn't read Claude's reply") > 0);
            Engine.Run(5f);
            Assert.Equal(1, Count(from, "Couldn't read Claude's reply"));
            // An unreadable reply leaves the bot silent: no shrug and no spoken reply.
            Assert.False(Shrugged(from));
            Assert.Equal(0, Count(from, "(Claude) ->"));
        }
        finally { http.Close(); Environment.SetEnvironmentVariable("UNITY_WEB_HOST", host); }
    });
}
