// Stand-in for the person at the keyboard, in the shop: what it shows, pressing the buy button; and a knock that hurts a player.
using System.Linq;

public static partial class Person
{
    /// <summary>Presses the shop's buy button.</summary>
    public static string Buy(string arg) => ShopManager.instance != null ? ShopManager.instance.Buy() : "there is no shop here";

    /// <summary>What the person sees in the shop: the team's money and each item, in the buy zone or not.</summary>
    public static string Shop(string arg) => $"money ${SemiFunc.StatGetRunCurrency()}k, buy zone ${SemiFunc.ShopGetTotalCost()}k\n" + string.Join("\n",
        UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Select(i => $"item {i.name} ${i.value}k at {i.transform.position}{(i.roomVolumeCheck.inExtractionPoint ? " in the buy zone" : "")}"));

    /// <summary>"knock &lt;who&gt; &lt;damage&gt;": the person ("me") or a bot by name is knocked and takes that much damage.</summary>
    public static string Knock(string arg)
    {
        var p = arg.Split(' ');
        var who = p[0] == "me" ? Me : GameDirector.instance.PlayerList.Find(a => a != null && a.playerName.ToLowerInvariant() == p[0].ToLowerInvariant());
        if (who == null || p.Length < 2 || !int.TryParse(p[1], out var damage)) return "knock <me|bot name> <damage>";
        who.playerHealth.Hurt(damage, false);
        return $"{who.playerName} is knocked: {who.playerHealth.health}/{who.playerHealth.maxHealth}";
    }
}
