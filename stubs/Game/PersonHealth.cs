// Stand-in for the game hurting a player (a monster's hit, a trap): the example's `hurt` action.
using System.Linq;

public static partial class Person
{
    /// <summary>`hurt <amount> [player]`: the game hurts that player (the person by default), as it hurts a local or another player.</summary>
    public static string Hurt(string arg)
    {
        var parts = arg.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !int.TryParse(parts[0], out var amount)) return "hurt <amount> [player]";
        var p = parts.Length < 2 ? Me : GameDirector.instance.PlayerList.FirstOrDefault(x => x != null && x.playerName.Equals(parts[1].Trim(), System.StringComparison.OrdinalIgnoreCase));
        if (p == null) return "nobody called " + parts[1];
        if (p == Me) p.playerHealth.Hurt(amount, false);
        else p.playerHealth.HurtOther(amount, p.transform.position, false);
        return null;
    }
}
