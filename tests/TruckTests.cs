/*
 * Checks how bots handle the truck when a level ends. LevelDone marks every extraction point
 * complete so the game treats the level as finished. Each test then runs frames and reads the log
 * written after a saved index to see who heads to the truck, who goes to the screen and who is
 * left behind. Dispose clears the stored player health, so a bot killed or hurt in one test
 * doesn't carry that into the next.
 */
using System.Linq;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class TruckTests : System.IDisposable
{
    /// <summary>A bot left behind starts the next test unhurt.</summary>
    public void Dispose() => StatsManager.instance.playerHealth.Clear();

    /// <summary>
    /// All three are set together: each point's own state, the director's completed count raised to
    /// match the total, and the all-done flag.
    /// </summary>
    private static void LevelDone()
    {
        foreach (var ep in Object.FindObjectsOfType<ExtractionPoint>()) ep.currentState = ExtractionPoint.State.Complete;
        RoundDirector.instance.extractionPointsCompleted = RoundDirector.instance.extractionPoints;
        RoundDirector.instance.allExtractionPointsCompleted = true;
    }

    [Fact]
    public void BotsGetInAndTheLastOneInStartsTheTruck()
    {
        GameFixture.HostLevel(2);
        Engine.Run(10f);
        var before = GameFixture.Log.Count;
        LevelDone();
        // A sixty-second cap ends the loop if the truck never leaves; the level kind being Shop
        // afterwards shows that it did.
        var end = Time.time + 60f;
        while (Level.Current == Level.Kind.Level && Time.time < end) Engine.Frame();
        var log = GameFixture.Log.Skip(before).ToList();
        Assert.Contains(log, l => l.Contains("is heading to the truck"));
        Assert.Contains(log, l => l.Contains("was last in the truck and is going to the screen"));
        Assert.Contains(log, l => l.Contains("grabbed the truck screen"));
        Assert.Equal(Level.Kind.Shop, Level.Current);
    }

    [Fact]
    public void ABotLeftOutsideCountsDownAndDies()
    {
        GameFixture.HostLevel(2);
        Engine.Run(2f);
        // Bolt is knocked over out in the hallway and the game keeps it down.
        var tumble = BotRegistry.Bots.Values.First(b => b.Name == "Bolt").Avatar.tumble;
        // The bot is placed outside the truck, and the override keeps it tumbled so it can't walk
        // in before the countdown ends.
        tumble.transform.position = new Vector3(0, 0.5f, 14);
        tumble.tumbleOverride = true;
        tumble.TumbleRequest(true, false);
        var before = GameFixture.Log.Count;
        Assert.Equal("the truck screen: starting the truck", Person.Drive(""));
        Engine.Run(20f);
        var log = GameFixture.Log.Skip(before).ToList();
        // This finds the log index of each expected chat line, with -1 for a missing one; the
        // lines must all be present and in ascending order, so the countdown ran in sequence.
        var said = new[] { "I need to get to the truck in...", "10...", "5...", "1...", "betrayal detected" }.Select(s => log.FindIndex(l => l == "[chat] Bolt: " + s)).ToList();
        Assert.DoesNotContain(-1, said);
        Assert.Equal(said.OrderBy(i => i), said);
        Assert.Contains("[game] Bolt died", log);
        // Rusty was left free to board, so only Bolt dies.
        Assert.DoesNotContain("[game] Rusty died", log);
    }

    [Fact]
    public void APersonLastInTheTruckIsLeftTheScreen()
    {
        GameFixture.HostLevel(1);
        // The person stands by the truck and enters it after the bots; being last in, they are
        // left the screen, and the level keeps running.
        Person.Me.transform.position = new Vector3(0, 0.05f, 12);
        LevelDone();
        Engine.Run(10f);
        var before = GameFixture.Log.Count;
        Person.GoTo("truck");
        Engine.Run(15f);
        Assert.True(SemiFunc.PlayersAllInTruck());
        Assert.DoesNotContain(GameFixture.Log.Skip(before), l => l.Contains("going to the screen"));
        Assert.Equal(Level.Kind.Level, Level.Current);
    }

    [Fact]
    public void NoBotStartsTheTruckInTheShop()
    {
        GameFixture.HostLevel(1);
        // The move to the shop happens first; there the bots still board, but none goes to the
        // screen and the game stays in the shop.
        Game.NextLevel();
        Person.Me.transform.position = new Vector3(0, 0.05f, 9);
        Engine.Run(2f);
        var before = GameFixture.Log.Count;
        Person.GoTo("truck");
        Engine.Run(20f);
        var log = GameFixture.Log.Skip(before).ToList();
        Assert.True(SemiFunc.PlayersAllInTruck());
        Assert.Contains(log, l => l.Contains("is heading to the truck"));
        Assert.DoesNotContain(log, l => l.Contains("going to the screen"));
        Assert.Equal(Level.Kind.Shop, Level.Current);
    }
}
