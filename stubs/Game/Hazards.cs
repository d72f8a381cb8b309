// Stand-in for the game's death pits: a hole in the bedroom floor with a HurtCollider (deathPit) volume in it.
using UnityEngine;

public static partial class LevelBuilder
{
    static partial void Hazards(Level.Kind kind)
    {
        if (kind == Level.Kind.Level) Pit(new Vector3(3f, 0, 36.5f), 2.5f);
    }

    /// <summary>Cuts a square hole of the given width out of the floor and puts the pit's trigger volume in it.</summary>
    private static void Pit(Vector3 at, float width)
    {
        var floor = Root.transform.Find("Floor").GetComponent<BoxCollider>();
        var f = floor.bounds;
        float x0 = at.x - width / 2, x1 = at.x + width / 2, z0 = at.z - width / 2, z1 = at.z + width / 2;
        Object.Destroy(floor.gameObject);
        void Part(float ax, float bx, float az, float bz) =>
            Box("Floor", new Vector3((ax + bx) / 2, f.center.y, (az + bz) / 2), new Vector3(bx - ax, f.size.y, bz - az));
        Part(f.min.x, f.max.x, f.min.z, z0);
        Part(f.min.x, f.max.x, z1, f.max.z);
        Part(f.min.x, x0, z0, z1);
        Part(x1, f.max.x, z0, z1);
        var pit = Box("Death Pit", at + Vector3.down * 3f, new Vector3(width, 5f, width), "Triggers", true);
        var hc = pit.AddComponent<HurtCollider>();
        hc.deathPit = true; hc.playerKill = true;
    }
}
