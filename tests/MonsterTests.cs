/*
 * Tests how bots notice and react to monsters: fleeing, freezing by enemy kind, leaving a hurt
 * zone and killing a gnome when brave. It also checks how the game's own monster effects land on
 * bots. Several tests reach into the bot's brain by reflection: Sense places Bolt at a chosen spot
 * and facing on the level's long axis, calls the private perception step once, then reads the
 * brain's seen set and known table. Tests share one collection and health carries over between
 * games, hence the reset after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class MonsterTests : IDisposable
{
    /// <summary>Monsters hurt bots and their health is kept between games: the next test starts them whole.</summary>
    public void Dispose() { foreach (var id in StatsManager.instance.playerHealth.Keys.ToList()) StatsManager.instance.playerHealth[id] = 100; }

    /// <summary>
    /// Matches both public and non-public instance members, for reading the brain's private fields
    /// and its persona.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static BotBrain Brain(string name) => BotManager.Brains.First(b => b.Name == name);
    private static BotInfo Bot(string name) => BotRegistry.Bots.Values.First(b => b.Name == name);
    /// <summary>
    /// True when any log line after the mark contains any of the given texts.
    /// </summary>
    private static bool Since(int mark, params string[] texts) => GameFixture.Since(mark).Any(l => texts.Any(l.Contains));

    [Fact]
    public void ChasedBotDropsWhatItCarriesAndGetsAway()
    {
        GameFixture.HostLevel(2);
        var bolt = Bot("Bolt");
        // Only a bot that is carrying something can show the drop, so the test first waits up to
        // 40 seconds for Bolt to pick something up.
        Assert.True(GameFixture.RunUntil(() => bolt.HeldView != 0, 40f));
        int mark = GameFixture.Log.Count;
        Person.Enemy("animal near Bolt");
        // Position before the monster arrives, so the later check measures how far Bolt got.
        var from = bolt.Position;
        // Any of three flee phrasings counts, since the test doesn't fix which reaction the bot
        // chooses.
        Assert.True(GameFixture.RunUntil(() => Since(mark, "Bolt is getting away from", "Bolt is hiding from", "Bolt is backing away from"), 5f));
        Assert.True(GameFixture.RunUntil(() => bolt.HeldView == 0, 2f));
        Assert.True(GameFixture.RunUntil(() => Vector3.Distance(bolt.Position, from) > 2f, 10f));
    }

    [Fact]
    public void WithFleeOffABotIgnoresMonsters()
    {
        Plugin.BotsFlee.Value = false;
        try
        {
            GameFixture.HostLevel(1);
            int mark = GameFixture.Log.Count;
            Person.Enemy("animal near Bolt");
            Engine.Run(5f);
            // Holding still is listed too, so with fleeing off no reaction of any kind is allowed.
            Assert.False(Since(mark, "Bolt is getting away", "Bolt is hiding", "Bolt is backing away", "Bolt is holding still"));
        }
        finally { Plugin.BotsFlee.Value = true; }
    }

    [Fact]
    public void HuntsmanMakesABotHoldStill()
    {
        GameFixture.HostLevel(1);
        int mark = GameFixture.Log.Count;
        Person.Enemy("hunter near Bolt");
        Assert.True(GameFixture.RunUntil(() => Since(mark, "Bolt is holding still, EnemyHunter is nearby"), 4f));
    }

    [Fact]
    public void BotLeavesAHurtZone()
    {
        GameFixture.HostLevel(1);
        int mark = GameFixture.Log.Count;
        Person.HurtZone("Bolt");
        // Bounds are taken once, just after the zone appears; the later check tests a point half a
        // metre above Bolt's feet against them.
        var zone = UnityEngine.Object.FindObjectsOfType<HurtCollider>().First(h => h.name == "Hurt Zone").GetComponent<Collider>().bounds;
        Assert.True(GameFixture.RunUntil(() => Since(mark, "Bolt is getting out of whatever is hurting it"), 2f));
        Engine.Run(3f);
        Assert.False(zone.Contains(Bot("Bolt").Position + Vector3.up * 0.5f));
    }

    [Fact]
    public void ThreatKindStateAndTargetComeFromTheBrain()
    {
        GameFixture.HostLevel(1);
        var bolt = Bot("Bolt").Avatar;
        // Chaser and hunter are given Bolt as a target and the roamer none, so the threat list is
        // judged on each enemy's own state, not on who is nearest.
        var chaser = EnemyDirector.instance.Spawn("animal", new Vector3(15, 0, 40), bolt);
        var roamer = EnemyDirector.instance.Spawn("animal", new Vector3(-15, 0, 40), null);
        var hunter = EnemyDirector.instance.Spawn("hunter", new Vector3(0, 0, 40), bolt);
        // A tenth of a second lets the threat list take in the three new enemies.
        Engine.Run(0.1f);
        var all = BotThreats.All();
        var c = all.First(t => t.Parent == chaser);
        Assert.Equal(("EnemyAnimal", "Chase", ThreatRule.Generic, true), (c.Kind, c.State, c.Rule, c.Aggressive));
        Assert.Same(bolt, c.Target);
        var r = all.First(t => t.Parent == roamer);
        Assert.True(r.Calm && !r.Aggressive);
        var h = all.First(t => t.Parent == hunter);
        // "Investigate" reads calm whatever words follow it; the huntsman's own rule is to freeze.
        Assert.Equal(("EnemyHunter", ThreatRule.Freeze, true), (h.Kind, h.Rule, h.Calm));
    }

    [Fact]
    public void AMonsterSeesABotThatLooksAtIt()
    {
        GameFixture.HostLevel(1);
        var bolt = Bot("Bolt").Avatar;
        // Flattening the forward vector keeps the monster level with the bot when the bot looks up
        // or down.
        var ahead = bolt.transform.forward; ahead.y = 0;
        var animal = EnemyDirector.instance.Spawn("animal", bolt.transform.position + ahead.normalized * 5f, null).GetComponent<EnemyAnimal>();
        // Kept 5 m in front of the bot, wherever it turns, until it notices.
        Assert.True(GameFixture.RunUntil(() =>
        {
            ahead = bolt.transform.forward; ahead.y = 0;
            // The monster is moved back in front every frame, because the bot may turn away before
            // it is noticed.
            animal.transform.position = bolt.transform.position + ahead.normalized * 5f;
            return animal.playerTarget == bolt;
        }, 3f));
    }

    /// <summary>Bolt at that spot (z on the level's long axis) looking that way: a gnome at z 30 is seen, is heard.</summary>
    private static (bool seen, bool heard) Sense(EnemyParent gnome, float z, float yaw, float soundRange = 0)
    {
        var bolt = Bot("Bolt");
        var brain = Brain("Bolt");
        // The frame runs before Bolt is placed, so no frame can move Bolt between placement and
        // the perception call.
        Engine.Frame();
        bolt.Position = new Vector3(0, 0, z); bolt.Yaw = yaw; bolt.Pitch = 0;
        // The third argument is the range divided by 15, so a 15 m range passes 1.
        if (soundRange > 0) new Sound().Play(gnome.Enemy.CenterTransform.position, 1f, soundRange / 15f);
        // Calls the private Perceive once directly, so the result reflects only this placement and
        // sound.
        typeof(BotBrain).GetMethod("Perceive", Any).Invoke(brain, null);
        bool seen = ((HashSet<EnemyParent>)typeof(BotBrain).GetField("_seenNow", Any).GetValue(brain)).Contains(gnome);
        var known = (System.Collections.IDictionary)typeof(BotBrain).GetField("_known", Any).GetValue(brain);
        // Through the non-generic dictionary indexer a missing gnome yields null, which counts as
        // not heard.
        var p = known[gnome];
        // Heard only if the gnome's record was heard at this exact frame time, so a hearing from
        // an earlier call doesn't count.
        bool heard = p != null && (float)p.GetType().GetField("HeardAt").GetValue(p) == Time.time;
        return (seen, heard);
    }

    private static GameObject Wall(float z)
    {
        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(0, 1.5f, z);
        // A box 6 m wide, 3 m tall and 0.3 m thick across the long axis, centred 1.5 m up so it
        // stands on the floor between bot and gnome.
        wall.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 0.3f);
        return wall;
    }

    [Fact]
    public void SightHasAConeARangeAndNeedsAClearLine()
    {
        GameFixture.HostLevel(1);
        var gnome = EnemyDirector.instance.Spawn("gnome", new Vector3(0, 0, 30), null);
        Assert.True(Sense(gnome, 20f, 0f).seen);
        // Same spot, facing away: not seen, so sight has a cone.
        Assert.False(Sense(gnome, 20f, 180f).seen);
        // Facing away at only 1.5 m still sees it, so very close range needs no cone.
        Assert.True(Sense(gnome, 28.5f, 180f).seen);
        // Facing it from 26 m away is not seen, so sight has a range.
        Assert.False(Sense(gnome, 4f, 0f).seen);
        var wall = Wall(25f);
        Assert.False(Sense(gnome, 20f, 0f).seen);
        UnityEngine.Object.Destroy(wall);
    }

    [Fact]
    public void SoundsCarryLessThroughWalls()
    {
        GameFixture.HostLevel(1);
        var gnome = EnemyDirector.instance.Spawn("gnome", new Vector3(0, 0, 30), null);
        // A 15 m sound from 12 m away is heard while Bolt faces away, so hearing needs no facing.
        Assert.True(Sense(gnome, 18f, 180f, 15f).heard);
        var wall = Wall(24f);
        Assert.False(Sense(gnome, 18f, 180f, 15f).heard);
        // With the wall still between them, the sound is heard from 7 m, so walls shorten the
        // hearing range rather than block it.
        Assert.True(Sense(gnome, 23f, 180f, 15f).heard);
        UnityEngine.Object.Destroy(wall);
    }

    [Fact]
    public void BraveBotSlamsAGnomeToDeath()
    {
        GameFixture.HostLevel(1);
        // Brave is forced to 1 on the persona by reflection and put back in finally, so later
        // tests keep the original trait.
        var persona = typeof(BotBrain).GetProperty("P", Any).GetValue(Brain("Bolt"));
        var brave = persona.GetType().GetField("Brave");
        var was = brave.GetValue(persona);
        brave.SetValue(persona, 1f);
        try
        {
            Bot("Bolt").Avatar.playerHealth.health = 100; // nerve needs health; it may be saved from an earlier game
            // The saved gnome count is read first, so the check is for one more than whatever
            // earlier games saved.
            int mark = GameFixture.Log.Count, gnomes = BotSave.Get(Bot("Bolt").SteamId, "gnomes");
            Person.Enemy("gnome near Bolt");
            Assert.True(GameFixture.RunUntil(() => Since(mark, "Bolt killed a gnome"), 20f));
            Assert.True(Since(mark, "[game] the gnome dies"));
            Assert.Equal(gnomes + 1, BotSave.Get(Bot("Bolt").SteamId, "gnomes"));
        }
        finally { brave.SetValue(persona, was); }
    }

    [Fact]
    public void WheelColourSetsTheBotsHealth()
    {
        GameFixture.HostLevel(1);
        var bolt = Bot("Bolt").Avatar;
        bolt.playerHealth.health = 100; // as the truck leaves it; health may be saved from an earlier game
        // Each pair is the wheel's target angle and the health it should leave, run in order from
        // 100: 30° gives 50, then 330° gives 1, then 200° brings it back to 100.
        foreach (var (angle, health) in new[] { (30f, 50), (330f, 1), (200f, 100) })
        {
            var spin = EnemyDirector.instance.Spawn("spinny", bolt.transform.position + bolt.transform.forward * 2f, bolt).GetComponent<EnemySpinny>();
            Assert.True(GameFixture.RunUntil(() => spin.currentState == EnemySpinny.State.Roulette, 2f));
            // The angle is set only once the wheel is in its roulette state, so the spin lands on
            // the forced value.
            spin.targetAngleDegrees = angle;
            Assert.True(GameFixture.RunUntil(() => spin.effectDone, 4f));
            Assert.Equal(health, bolt.playerHealth.health);
        }
    }

    [Fact]
    public void HuntsmanShotHurtsOnlyABotRightAtTheHitPoint()
    {
        GameFixture.HostLevel(1);
        var bolt = Bot("Bolt");
        bolt.Avatar.playerHealth.health = 100; // as the truck leaves it; health may be saved from an earlier game
        var hunter = EnemyDirector.instance.Spawn("hunter", new Vector3(0, 0, 40), null).GetComponent<EnemyHunter>();
        Engine.Frame();
        // A shot 1.2 m to Bolt's side and 1 m up does no harm; the next one, 1 m straight above
        // Bolt's feet, takes health from 100 to 50.
        hunter.photonView.RPC("ShootRPC", RpcTarget.All, bolt.Position + Vector3.right * 1.2f + Vector3.up);
        Assert.Equal(100, bolt.Avatar.playerHealth.health);
        hunter.photonView.RPC("ShootRPC", RpcTarget.All, bolt.Position + Vector3.up);
        Assert.Equal(50, bolt.Avatar.playerHealth.health);
    }
}
