/*
 * Exercises the bots' chat talk against the shared game fixture. One test hosts a level and asks
 * everyone a question in chat. It then checks each bot's reply, the voice pitch logged for it and
 * the per-save persona file, and after turning talk off it checks that the bots stay silent. The
 * other tests call BotSlang, BotLines and BotPersona directly. Each test restores any plugin
 * setting or save name it changes in a finally block, so later tests start from the defaults.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

/// <summary>
/// The shared "game" collection keeps these tests from running in parallel with other tests that
/// drive the same engine and log.
/// </summary>
[Collection("game")]
public class TalkTests
{

    [Fact]
    public void BotsAnswerInChatWithVoicesOfTheirOwnAndStopWhenTalkIsOff()
    {
        GameFixture.HostLevel(2);
        // Slang is off so each reply keeps the exact "i'm ... people say i'm" wording that the
        // searches below look for.
        Plugin.BotSlang.Value = false;
        try
        {
            // Only log lines added after this index are searched, so output from earlier tests
            // can't match.
            var from = GameFixture.Log.Count;
            Person.Say("everyone who are you");
            Engine.Run(20f);
            var pitch = new Dictionary<string, string>();
            foreach (var bot in new[] { "Bolt", "Rusty" })
            {
                // The range slice drops the "[chat] Name: " prefix and keeps the spoken text; the
                // bot's voice line must end with that same text.
                var said = GameFixture.Since(from).First(l => l.StartsWith($"[chat] {bot}: i'm {bot.ToLower()} people say i'm "))[$"[chat] {bot}: ".Length..];
                var voice = Regex.Match(GameFixture.Since(from).First(l => l.StartsWith($"[voice] {bot} ") && l.EndsWith(said)), @"pitch ([\d.]+)");
                pitch[bot] = voice.Groups[1].Value;
            }
            Assert.NotEqual(pitch["Bolt"], pitch["Rusty"]);
            var personas = Path.Combine(BepInEx.Paths.ConfigPath, "RepoBots", "personas", StatsManager.instance.saveFileCurrent + ".txt");
            // One line per bot is expected in the persona file named after the current save, so
            // two bots give two lines.
            Assert.Equal(2, File.ReadAllLines(personas).Length);

            Plugin.BotsTalk.Value = false;
            Engine.Run(10f);
            from = GameFixture.Log.Count;
            Person.Say("everyone who are you");
            Engine.Run(20f);
            Assert.DoesNotContain(GameFixture.Since(from), l => l.StartsWith("[chat] Bolt") || l.StartsWith("[chat] Rusty"));
        }
        finally { Plugin.BotSlang.Value = true; Plugin.BotsTalk.Value = true; }
    }

    [Fact]
    public void SlangSwapsWordsAndATypoIsFixedByAStarLine()
    {
        var loud = new SlangStyle { Level = 2f, Pet = "bro" };
        // At level 2, "dont know" becomes "idk" and "going to" becomes "gonna"; lowering the case
        // makes the comparison ignore capitalisation.
        Assert.Equal("idk, im gonna run", BotSlang.Apply("i dont know, im going to run", loud, true, out _).ToLowerInvariant());

        var typist = new SlangStyle { Level = 0f, Pet = "bro", Typos = 1f };
        string sent = null, fix = null;
        // Even with Typos at 1, a call may come back without a correction, so the call is repeated
        // up to 40 times until one does.
        for (int i = 0; i < 40 && fix == null; i++) sent = BotSlang.Apply("extraction", typist, false, out fix);
        Assert.Equal("*extraction", fix);
        Assert.NotEqual("extraction", sent);
        // Sorting both strings and comparing them shows that the typo only reorders letters and
        // never adds or drops any.
        Assert.Equal("extraction".OrderBy(c => c), sent.OrderBy(c => c));
        // A line that already starts with the star passes through unchanged and yields no further
        // correction.
        Assert.Equal(fix, BotSlang.Apply(fix, typist, false, out var again));
        Assert.Null(again);
    }

    [Fact]
    public void LinesAreNotRepeatedWhileRecent()
    {
        ((Queue<string>)typeof(BotLines).GetField("Recent", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).Clear();
        // Seeding Unity's random makes the ten picks repeatable, and the Recent queue was cleared
        // above so no earlier test's lines are held back.
        Random.InitState(1);
        var lines = Enumerable.Range(0, 10).Select(_ => BotLines.Get("greet", new List<string>())).ToList();
        Assert.Equal(10, lines.Distinct().Count());
    }

    [Fact]
    public void TraitsAreKeptPerSaveAndPlainWhenOff()
    {
        var stats = StatsManager.instance;
        var save = stats.saveFileCurrent;
        try
        {
            stats.saveFileCurrent = "talk_a";
            var a = BotPersona.For("765611").Describe();
            stats.saveFileCurrent = "talk_b";
            // Reading under another save must leave talk_a's traits untouched, and it must create
            // that save's own file.
            BotPersona.For("765611");
            stats.saveFileCurrent = "talk_a";
            Assert.Equal(a, BotPersona.For("765611").Describe());
            Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "RepoBots", "personas", "talk_b.txt")));
            Plugin.Personalities.Value = false;
            // With personalities off, the description is the plain default whatever the save file
            // holds.
            Assert.Equal("pretty average", BotPersona.For("765611").Describe());
        }
        finally { stats.saveFileCurrent = save; Plugin.Personalities.Value = true; }
    }
}
