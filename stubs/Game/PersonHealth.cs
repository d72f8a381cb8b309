// Stand-in for the game hurting a player (a monster's hit or throw, a trap): the example's `hurt`, `topple` and `fling` actions.
using System.Linq;
using UnityEngine;

public static partial class Person
{
    private static PlayerAvatar PlayerNamed(string name) =>
        GameDirector.instance.PlayerList.FirstOrDefault(x => x != null && x.playerName.Equals(name.Trim(), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>`hurt <amount> [player]`: the game hurts that player (the person by default), as it hurts a local or another player.</summary>
    public static string Hurt(string arg)
    {
        var parts = arg.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !int.TryParse(parts[0], out var amount)) return "hurt <amount> [player]";
        var p = parts.Length < 2 ? Me : PlayerNamed(parts[1]);
        if (p == null) return "nobody called " + parts[1];
        if (p == Me) p.playerHealth.Hurt(amount, false);
        else p.playerHealth.HurtOther(amount, p.transform.position, false);
        return null;
    }

    /// <summary>`topple <damage> <player>`: the game knocks that player over (a monster's throw): they tumble up and away, and their first hard landing hurts them that much.</summary>
    public static string Topple(string arg)
    {
        var parts = arg.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !int.TryParse(parts[0], out var damage)) return "topple <damage> <player>";
        var p = PlayerNamed(parts[1]);
        if (p == null || p.tumble == null) return "nobody called " + parts[1];
        p.tumble.impactHurtDamage = damage; p.tumble.impactHurtTimer = 3f;
        p.tumble.TumbleRequest(true, false);
        p.tumble.TumbleForce((p.transform.forward * 4f + Vector3.up * 6f) * p.tumble.rb.mass);
        return p.playerName + " is knocked over";
    }

    /// <summary>`fling <player> <metres>`: the game throws that player straight up (as a person's grab-and-throw would): the body they stand in is lifted that far and let go.</summary>
    public static string Fling(string arg)
    {
        var parts = arg.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !float.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var metres)) return "fling <player> <metres>";
        var p = PlayerNamed(parts[0]);
        if (p == null) return "nobody called " + parts[0];
        var rb = Physics.OverlapSphere(p.transform.position + Vector3.up * 0.9f, 0.4f, LayerMask.GetMask("Player"), QueryTriggerInteraction.Ignore)
            .Select(c => c.attachedRigidbody).FirstOrDefault(r => r != null && !r.isKinematic);
        if (rb == null) return p.playerName + " has no body to throw";
        rb.position += Vector3.up * metres; rb.velocity = Vector3.zero;
        return p.playerName + " is thrown " + metres + " m up";
    }
}
