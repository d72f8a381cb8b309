// Stand-in for what the person sees of a cart: where it is, who holds it, what lies in it.
using System.Linq;
using UnityEngine;

public static partial class Person
{
    /// <summary>`cart`: the nearest cart, whether it stands in an extraction point, who holds it and what it holds.</summary>
    public static string Cart(string arg)
    {
        var c = Find("cart")?.GetComponent<PhysGrabCart>();
        if (c == null) return "no cart";
        var by = string.Join(", ", c.physGrabObject.playerGrabbing.Select(g => g.playerAvatar.playerName));
        return $"cart at {c.transform.position}{(c.physGrabObject.roomVolumeCheck.inExtractionPoint ? " in extraction" : "")} held by {(by == "" ? "nobody" : by)}{(c.cartActive ? " (handle)" : "")}: {c.itemsInCartCount} items ${c.haulCurrent} ({string.Join(", ", c.itemsInCart.Select(o => o.name))})";
    }
}
