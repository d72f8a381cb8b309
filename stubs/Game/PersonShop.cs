// Stand-in for the person at the keyboard, in the shop: what it shows, pressing the buy button.
using System.Linq;

public static partial class Person
{
    /// <summary>Presses the shop's buy button.</summary>
    public static string Buy(string arg) => ShopManager.instance != null ? ShopManager.instance.Buy() : "there is no shop here";

    /// <summary>What the person sees in the shop: the team's money and each item, in the buy zone or not.</summary>
    public static string Shop(string arg) => $"money ${SemiFunc.StatGetRunCurrency()}k, buy zone ${SemiFunc.ShopGetTotalCost()}k\n" + string.Join("\n",
        UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Select(i => $"item {i.name} ${i.value}k at {i.transform.position}{(i.roomVolumeCheck.inExtractionPoint ? " in the buy zone" : "")}"));
}
