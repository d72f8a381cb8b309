// Stand-in for the game's shop: items with ItemAttributes (health packs, a power crystal, health upgrades), the buy zone (an extraction point), the buy button, and what was bought handed out in the truck of the next lobby.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public partial class ShopManager
{
    /// <summary>Bought in the shop, waiting to be handed out in the lobby.</summary>
    public static readonly List<Item> Bought = new();

    private void Update()
    {
        var zone = extractionPoint != null ? extractionPoint.GetComponent<ExtractionPoint>() : null;
        foreach (var ia in FindObjectsOfType<ItemAttributes>())
            if (ia.roomVolumeCheck != null) ia.roomVolumeCheck.inExtractionPoint = RoundDirector.Inside(zone, ia.transform.position);
    }

    /// <summary>The buy button: what lies in the buy zone is bought when the team's money covers it.</summary>
    public string Buy()
    {
        var items = FindObjectsOfType<ItemAttributes>().Where(i => i.shopItem && i.roomVolumeCheck.inExtractionPoint).ToList();
        int cost = items.Sum(i => i.value), money = SemiFunc.StatGetRunCurrency();
        if (items.Count == 0) return "[shop] the buy zone is empty";
        if (cost > money) return $"[shop] ${cost}k in the buy zone is more than the team's ${money}k";
        StatsManager.instance.runStats["currency"] -= cost;
        foreach (var i in items) { Bought.Add(i.item); Destroy(i.gameObject); }
        return $"[shop] bought {string.Join(", ", items.Select(i => i.itemName))} for ${cost}k (${money - cost}k left)";
    }
}

public static partial class LevelBuilder
{
    static partial void ShopItems(Level.Kind kind)
    {
        if (kind == Level.Kind.Shop)
        {
            var zone = new GameObject("Shop Buy Zone");
            zone.transform.SetParent(Root.transform, false);
            zone.transform.position = new Vector3(0, 0, 7);
            zone.AddComponent<PhotonView>();
            var ep = zone.AddComponent<ExtractionPoint>(); ep.isShop = true;
            ep.extractionArea = Box("Shop Buy Zone Area", zone.transform.position + Vector3.up, new Vector3(3, 2, 3), "Triggers", true, zone.transform);
            ShopManager.instance.extractionPoint = zone.transform;
            var stock = new[] { ("Health Pack", SemiFunc.itemType.healthPack, 1), ("Health Pack", SemiFunc.itemType.healthPack, 1), ("Health Pack", SemiFunc.itemType.healthPack, 1),
                ("Power Crystal", SemiFunc.itemType.power_crystal, 1), ("Health Upgrade", SemiFunc.itemType.player_upgrade, 2), ("Health Upgrade", SemiFunc.itemType.player_upgrade, 2) };
            for (int i = 0; i < stock.Length; i++)
                ShopItem(new Item { name = "Item " + stock[i].Item1, itemName = stock[i].Item1, itemType = stock[i].Item2 }, stock[i].Item3, new Vector3(-6 + i * 2.4f, 0.1f, 11), true);
        }
        else if (kind == Level.Kind.Lobby)
        {
            for (int i = 0; i < ShopManager.Bought.Count; i++) ShopItem(ShopManager.Bought[i], 0, new Vector3(-2.5f + i, 0.1f, -3f), false);
            ShopManager.Bought.Clear();
        }
    }

    /// <summary>An item: grabbable, with its attributes, the toggle that uses it and what using it does.</summary>
    private static ItemAttributes ShopItem(Item item, int value, Vector3 at, bool shop)
    {
        var go = new GameObject(item.itemName) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.SetParent(Root.transform, false);
        go.transform.position = at;
        go.AddComponent<PhotonView>();
        var pgo = Prefabs.Grabbable(go, 0.5f, new Vector3(0.3f, 0.3f, 0.3f));
        var ia = go.AddComponent<ItemAttributes>();
        ia.item = item; ia.value = value; ia.shopItem = shop; ia.roomVolumeCheck = pgo.roomVolumeCheck;
        go.AddComponent<ItemToggle>();
        go.AddComponent<ItemUse>();
        if (item.itemType == SemiFunc.itemType.healthPack) go.AddComponent<ItemHealthPack>();
        if (item.itemType == SemiFunc.itemType.player_upgrade) { go.AddComponent<ItemUpgrade>().isPlayerUpgrade = true; go.AddComponent<ItemUpgradePlayerHealth>(); }
        return ia;
    }
}
