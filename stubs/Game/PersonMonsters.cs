// Stand-in for what brings a person face to face with monsters: the game spawning one near a player, a wall between them, a hurt zone (a trap) where a player stands.
using System.Linq;
using UnityEngine;

public static partial class Person
{
    /// <summary>That player by name, or the first bot (a player who isn't the person).</summary>
    private static PlayerAvatar PlayerOrBot(string name) => name != null ? PlayerNamed(name) : GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p != Me);

    /// <summary>`enemy kind [near|on player] [behind wall]`: the game spawns that monster in front of the player, after them.</summary>
    public static string Enemy(string arg)
    {
        var w = arg.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).ToList();
        if (w.Count == 0 || !EnemyDirector.Kinds.ContainsKey(w[0])) return "kinds: " + string.Join(", ", EnemyDirector.Kinds.Keys);
        int i = w.FindIndex(x => x == "near" || x == "on");
        var p = PlayerOrBot(i >= 0 && i + 1 < w.Count ? w[i + 1] : null);
        if (p == null) return "no such player";
        var ahead = p.transform.forward; ahead.y = 0; ahead.Normalize();
        float dist = i >= 0 && w[i] == "on" ? 1.5f : w[0] == "spinny" || w[0] == "gnome" ? 2.5f : 5f;
        var at = p.transform.position + ahead * dist;
        if (w.Contains("wall"))
        {
            var wall = new GameObject("Wall") { layer = 0 };
            wall.transform.SetParent(LevelBuilder.Root.transform, false);
            wall.transform.SetPositionAndRotation(p.transform.position + ahead * (dist / 2) + Vector3.up * 1.5f, Quaternion.LookRotation(ahead));
            wall.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 0.3f);
        }
        var ep = EnemyDirector.instance.Spawn(w[0], at, p);
        return $"monster {ep.enemyName} is {dist}m in front of {p.playerName}";
    }

    /// <summary>`hurtzone [player]`: a 4 m hurt zone (a trap) around that player.</summary>
    public static string HurtZone(string arg)
    {
        var p = PlayerOrBot(arg == "" ? null : arg);
        if (p == null) return "no such player";
        var go = new GameObject("Hurt Zone") { layer = LayerMask.NameToLayer("HurtCollider") };
        go.transform.SetParent(LevelBuilder.Root.transform, false);
        go.transform.position = p.transform.position + Vector3.up;
        var box = go.AddComponent<BoxCollider>(); box.size = new Vector3(4f, 2f, 4f); box.isTrigger = true;
        go.AddComponent<HurtCollider>().playerDamage = 5;
        return "a hurt zone is around " + p.playerName;
    }
}
