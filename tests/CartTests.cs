/*
 * Tests how bots use the level's cart: they fill it and push it to extraction, walk beside a cart
 * the person pulls, let only one bot take charge, and leave it alone when carts are turned off.
 * Each test hosts a fresh level through GameFixture and checks log lines written after a recorded
 * count. Plugin settings that a test changes are put back in a finally block, because later tests
 * in the shared collection read the same values.
 */
using System.Linq;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class CartTests
{
    /// <summary>
    /// Looked up again on every use, so after HostLevel it returns the new level's cart.
    /// </summary>
    private static PhysGrabCart Cart => Object.FindObjectOfType<PhysGrabCart>();


    [Fact]
    public void BotsLoadTheCartAndPushItIntoExtractionWhereItsHaulCounts()
    {
        GameFixture.HostLevel(2);
        var before = GameFixture.Log.Count;
        // RunUntil gives false if 150 s of game time pass without the "pushing the cart" line, and
        // the assertion then fails.
        Assert.True(GameFixture.RunUntil(() => GameFixture.Log.Skip(before).Any(l => l.Contains("is pushing the cart to extraction ($")), 150f));
        Assert.Contains(GameFixture.Log.Skip(before), l => l.Contains("in the cart"));
        Assert.True(Cart.haulCurrent > 0);
        var at = Cart.transform.position;
        // The position is taken once the push is logged; the cart must then move more than 2 m
        // within 30 s to show it is really pushed.
        Assert.True(GameFixture.RunUntil(() => Vector3.Distance(at, Cart.transform.position) > 2f, 30f));
    }

    [Fact]
    public void BotWalksBesideAPersonsCartAndLoadsItWhenItStops()
    {
        GameFixture.HostLevel(2);
        var before = GameFixture.Log.Count;
        Person.Grab("cart");
        Person.GoTo("room kitchen");
        Assert.True(GameFixture.RunUntil(() => Cart.itemsInCartCount > 0, 40f));
        Assert.Contains(GameFixture.Log.Skip(before), l => l.Contains("is going along with the cart"));
        // The person must still be holding the cart when it is loaded, so the bot loads it
        // alongside the person rather than taking it over.
        Assert.Contains(Person.Me.physGrabber, Cart.physGrabObject.playerGrabbing);
        Person.Release();
    }

    [Fact]
    public void OnlyOneOfTwoOrMoreBotsTakesChargeOfTheCart()
    {
        var fan = Plugin.CartFanChance.Value;
        // Fixed at 1 for this test and restored in finally, so the rest of the collection sees the
        // configured value.
        Plugin.CartFanChance.Value = 1f;
        try
        {
            var before = GameFixture.Log.Count;
            GameFixture.HostLevel(1);
            Engine.Run(20f);
            Assert.DoesNotContain(GameFixture.Log.Skip(before), l => l.Contains("is taking charge of the cart"));
            before = GameFixture.Log.Count;
            GameFixture.HostLevel(2);
            Engine.Run(20f);
            // With one bot no "taking charge" line may appear, and with two bots exactly one such
            // line must appear in the 20 s.
            Assert.Single(GameFixture.Log.Skip(before), l => l.Contains("is taking charge of the cart"));
        }
        finally { Plugin.CartFanChance.Value = fan; }
    }

    [Fact]
    public void WithCartsOffNoBotTouchesTheCart()
    {
        Plugin.BotsUseCarts.Value = false;
        try
        {
            GameFixture.HostLevel(2);
            var cart = Cart;
            // RunUntil must run the full 90 s without any bot grabbing the cart or anything being
            // put in it.
            Assert.False(GameFixture.RunUntil(() => cart.physGrabObject.playerGrabbing.Count > 0 || cart.itemsInCartCount > 0, 90f));
        }
        finally { Plugin.BotsUseCarts.Value = true; }
    }
}
