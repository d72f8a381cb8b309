/*
 * Tests bots in the shop between levels. Within the money given, they carry items into the buy
 * zone without heading for the truck. What is bought is then used in the next level, and with
 * shopping off nothing reaches the zone. Shop hosts a level with the given bots, sets the run's
 * currency and advances. Dispose clears saved health and health upgrades so later tests start
 * fresh.
 */
using System.Linq;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class ShopTests : System.IDisposable
{
    /// <summary>The next test's players start unhurt and without upgrades.</summary>
    public void Dispose() { StatsManager.instance.playerHealth.Clear(); StatsManager.instance.playerUpgradeHealth.Clear(); }

    private static PlayerAvatar Bot(string name) => BotRegistry.Bots.Values.First(b => b.Name == name).Avatar;

    /// <summary>Hosts a level with bots and goes on to the shop with this much money (in thousands).</summary>
    private static void Shop(int bots, int money)
    {
        GameFixture.HostLevel(bots);
        StatsManager.instance.runStats["currency"] = money;
        Game.NextLevel();
    }

    [Fact]
    public void BotsFillTheBuyZoneAndUseWhatWasBoughtInTheLobby()
    {
        Shop(2, 3);
        // The hurt player gives the bots a reason to want a health pack.
        Person.Me.playerHealth.Hurt(50, false);
        var before = GameFixture.Log.Count;
        Engine.Run(60f);
        Assert.Contains(GameFixture.Log.Skip(before), l => l.Contains("in the buy zone, zone now"));
        Assert.DoesNotContain(GameFixture.Log.Skip(before), l => l.Contains("is heading to the truck"));
        // Total cost in the zone stays between 1 and the 3 given.
        Assert.InRange(SemiFunc.ShopGetTotalCost(), 1, 3);
        Assert.StartsWith("[shop] bought Health Pack", Person.Buy(""));
        // Bolt is hurt by 60 before the next level, so health above 40 afterwards shows the pack
        // healed Bolt.
        Bot("Bolt").playerHealth.Hurt(60, false);
        Game.NextLevel();
        Engine.Run(30f);
        Assert.Contains(GameFixture.Log.Skip(before), l => l.Contains("Bolt used Health Pack"));
        Assert.True(Bot("Bolt").playerHealth.health > 40);
    }

    [Fact]
    public void BotsSpendOnlyTheirShareOfTheMoneyAndUseTheUpgradeTheyWanted()
    {
        Shop(1, 8);
        Engine.Run(60f);
        // With 8 to spend and one bot, the cost stays at most 4, half the money.
        Assert.InRange(SemiFunc.ShopGetTotalCost(), 1, 4);
        Assert.StartsWith("[shop] bought Health Upgrade", Person.Buy(""));
        Game.NextLevel();
        Engine.Run(20f);
        var health = BotRegistry.Bots.Values.First().Avatar.playerHealth;
        // One health upgrade lifts both health and maximum health to 120.
        Assert.Equal((120, 120), (health.health, health.maxHealth));
    }

    [Fact]
    public void WithShoppingOffNothingIsCarriedToTheZone()
    {
        Plugin.BotsShop.Value = false;
        try
        {
            Shop(2, 3);
            Person.Me.playerHealth.Hurt(50, false);
            Engine.Run(30f);
            Assert.Equal(0, SemiFunc.ShopGetTotalCost());
        }
        finally { Plugin.BotsShop.Value = true; }
    }

    [Fact]
    public void AHurtPersonGetsASparePackBeforeABot()
    {
        Shop(1, 0);
        Engine.Run(2f);
        // A pack goes straight into the bought list, so no bot had to buy it.
        ShopManager.Bought.Add(new Item { name = "Item Health Pack", itemName = "Health Pack", itemType = SemiFunc.itemType.healthPack });
        Game.NextLevel();
        Engine.Run(2f);
        Person.Me.playerHealth.Hurt(30, false);
        BotRegistry.Bots.Values.First().Avatar.playerHealth.Hurt(60, false);
        Engine.Run(15f);
        var pack = Object.FindObjectOfType<ItemHealthPack>();
        // While the person is hurt, the bot leaves the pack alone even though the bot is hurt
        // worse.
        Assert.False(pack.used);
        Person.Me.playerHealth.Heal(30);
        Engine.Run(15f);
        // Once the person is healed, the pack is used or already gone.
        Assert.True(pack == null || pack.used);
    }
}
