/*
 * Tests how bots open containers. A bot told to open the chest grabs the lid, looks inside, raises
 * its saved opened and found counts and carries off the necklace inside. Only furniture whose name
 * matches a container kind is turned into a box by FindBoxes, and a container is given to one bot
 * at a time, the last one ordered. The private _openBox field and the static ResetBoxStatics
 * method are reached by reflection.
 */
using System.Linq;
using System.Reflection;
using RepoBots;
using UnityEngine;
using Xunit;

namespace Bots.Tests;

[Collection("game")]
public class ContainerTests
{
    private static BotBrain Brain(string name) => BotManager.Brains.First(b => b.Name == name);
    /// <summary>
    /// Gives null when the named bot has no container to open.
    /// </summary>
    private static object OpenBox(string name) => typeof(BotBrain).GetField("_openBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Brain(name));
    /// <summary>
    /// The chest's lid is the hinge whose parent object is named "Chest".
    /// </summary>
    private static PhysGrabHinge Lid => Object.FindObjectsOfType<PhysGrabHinge>().First(h => h.transform.parent.name == "Chest");

    [Fact]
    public void OrderedBotOpensTheChestLooksInAndTakesWhatWasInside()
    {
        GameFixture.HostLevel(2);
        var necklace = Object.FindObjectsOfType<ValuableObject>().First(v => v.name.Contains("Necklace"));
        var inside = necklace.transform.position;
        var lid = Lid;
        var bolt = BotRegistry.Bots.Values.First(b => b.Name == "Bolt").SteamId;
        // BotSave counts persist across tests, so they are read now and expected to rise by
        // exactly one each.
        int opened = BotSave.Get(bolt, "opened"), found = BotSave.Get(bolt, "found");
        // Points that never fill, so the level lasts until the loot is taken.
        foreach (var point in Object.FindObjectsOfType<ExtractionPoint>()) point.haulGoal = 100000;
        Person.Say("bolt follow me");
        Person.GoTo("chest");
        // Bolt is told to follow first, and 20 s give it time to reach the chest with the person
        // before the "open that" order.
        Engine.Run(20f);
        Person.Look("chest");
        var before = GameFixture.Log.Count;
        Person.Say("bolt open that");
        Engine.Run(120f);
        var log = GameFixture.Log.Skip(before).ToList();
        Assert.Contains(log, l => l.Contains("Bolt is going to open a chest (Chest)"));
        Assert.Contains(log, l => l.Contains("Bolt grabbed the chest door"));
        Assert.Contains(log, l => l.Contains("Bolt looked in the chest: 1 things"));
        // The lid's joint must stand open more than 30 degrees after the bot has handled it.
        Assert.True(lid.joint.angle > 30f);
        Assert.Equal((opened + 1, found + 1), (BotSave.Get(bolt, "opened"), BotSave.Get(bolt, "found")));
        // Taken means the necklace was destroyed (a destroyed Unity object compares equal to null)
        // or moved more than 1 m from where it lay inside.
        Assert.True(GameFixture.RunUntil(() => necklace == null || Vector3.Distance(necklace.transform.position, inside) > 1f, 60f));
    }

    [Fact]
    public void OnlyFurnitureNamedLikeAContainerCountsAsOne()
    {
        GameFixture.HostLevel(1);
        // "Kitchen Cabinet (2)" and "Trash Bin" must count as a cabinet and a trash can, while
        // "Cabinet Door", "Binoculars Stand", "Vent" and "Locker Hatch" each get the same hinged
        // lid but must not count.
        foreach (var name in new[] { "Kitchen Cabinet (2)", "Trash Bin", "Cabinet Door", "Binoculars Stand", "Vent", "Locker Hatch" })
        {
            var furniture = new GameObject(name);
            furniture.transform.SetParent(LevelBuilder.Root.transform, false);
            PhysGrabHinge.Make("Lid", furniture.transform, new Vector3(5f, 0.5f, 10f), Vector3.right, new Vector3(0.5f, 0.05f, 0.5f), new Vector3(0, 0, -0.25f), 0f, 90f);
        }
        // The box list is static and kept from earlier levels, so it is reset before FindBoxes
        // scans again and picks up the furniture made above.
        typeof(BotBrain).GetMethod("ResetBoxStatics", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
        BotBrain.FindBoxes();
        // The level's own chest is expected alongside the two new containers; the names are sorted
        // so the order in which boxes were found does not matter.
        Assert.Equal(new[] { "Chest:chest", "Kitchen Cabinet (2):cabinet", "Trash Bin:trash can" },
            BotBrain.Boxes.Select(b => b.Hinge.transform.parent.name + ":" + b.Kind).OrderBy(n => n));
    }

    [Fact]
    public void OneBotPerContainerTheLastOrderedTakesItOver()
    {
        GameFixture.HostLevel(2);
        Person.GoTo("chest");
        Engine.Run(10f);
        Person.Look("chest");
        Person.Say("bolt open that");
        Engine.Run(1f);
        Assert.NotNull(OpenBox("Bolt"));
        Person.Say("rusty open that");
        Engine.Run(1f);
        // Rusty's order for the same chest clears Bolt's _openBox, so only one bot holds the
        // chest.
        Assert.Null(OpenBox("Bolt"));
        Assert.NotNull(OpenBox("Rusty"));
    }
}
