using System.Collections.Generic;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Death pits are HurtCollider trigger volumes flagged as death pits, which the navmesh knows nothing about,
/// so the navigator asks this instead whether there is floor above the pit zone. The ray starts a metre above
/// the feet and only counts floor below them.
/// </summary>
internal static class BotPits
{
    private static readonly List<Bounds> Pits = new();
    /// <summary>
    /// The start value lies far in the past, so the first Tick scans at once; after that it rescans
    /// every 8 seconds.
    /// </summary>
    private static float _scanAt = -99f;

    private static int _solidMask = LayerMask.GetMask("Default", "PlayerOnlyCollision");
    private const float ProbeUp = 1f;
    private static readonly int TriggerMask = LayerMask.GetMask("Triggers");
    private static readonly RaycastHit[] Hits = new RaycastHit[16];

    private static readonly Dictionary<long, KeyValuePair<bool, float>> Cache = new();
    private static bool _logged;

    public static string LastWhy = "";   // which collider called it, for the log
    public static int Count => Pits.Count;

    public static void Tick()
    {
        if (Time.time < _scanAt) return;
        _scanAt = Time.time + 8f;
        Pits.Clear();
        // Cached probe results belong to the old pit list, so they are cleared along with it.
        Cache.Clear();
        foreach (HurtCollider hc in Object.FindObjectsOfType<HurtCollider>())
        {
            if (hc == null || !hc.deathPit || !hc.isActiveAndEnabled) continue;
            foreach (Collider c in hc.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled) Pits.Add(c.bounds);
        }

        if (Pits.Count > 0 && !_logged)
        {
            _logged = true;
            List<string> zones = new();
            // Reported from the colliders' own bounds.
            foreach (Bounds b in Pits)
                zones.Add(string.Format("{0:F0}x{1:F0}x{2:F0} at y {3:F0}..{4:F0}",
                    b.size.x, b.size.y, b.size.z, b.min.y, b.max.y));
            Plugin.Log.LogInfo($"Found {Pits.Count} death pit zone(s) in this level: " + string.Join(", ", zones));
        }
        else if (Pits.Count == 0) _logged = false;
    }

    // Adds the layer of ground the mover stood on to the solid mask, so the probe counts it as floor.
    public static void LearnFloor(Collider ground)
    {
        if (ground == null || ground.isTrigger) return;
        // Layers learned from movable props are not added, since a prop can be pushed off the
        // floor it covers.
        if (ground.GetComponentInParent<PhysGrabObject>() != null) return;   // props move: a fence is not pit-proof
        int bit = 1 << ground.gameObject.layer;
        if ((_solidMask & bit) != 0) return;
        string layer = LayerMask.LayerToName(ground.gameObject.layer);
        if (layer == "NavmeshOnly") return;
        _solidMask |= bit;
        Cache.Clear();
        Plugin.Log.LogInfo("Floor layer learned: " + layer);
    }

    // The pit's sideways footprint plus the margin, from a metre below the volume to 25m above it.
    private static bool NearPitZone(Vector3 p, float margin)
    {
        foreach (Bounds b in Pits)
        {
            if (p.x < b.min.x - margin || p.x > b.max.x + margin
                || p.z < b.min.z - margin || p.z > b.max.z + margin) continue;
            if (p.y <= b.min.y - 1f || p.y >= b.max.y + 25f) continue;
            return true;
        }
        return false;
    }

    public static bool IsPit(Vector3 feet)
    {
        // The key packs 20 bits each of x and z at 0.5 m cells and y at 1 m cells. Coordinates
        // about 262 km apart share a key.
        long k = ((long)Mathf.RoundToInt(feet.x * 2f) & 0xFFFFF)
               | (((long)Mathf.RoundToInt(feet.z * 2f) & 0xFFFFF) << 20)
               | (((long)Mathf.RoundToInt(feet.y) & 0xFFFFF) << 40);
        // Results are reused for 3 seconds per cell. The cache is wiped once it passes 4000
        // entries rather than evicted one by one.
        if (Cache.TryGetValue(k, out KeyValuePair<bool, float> hit) && Time.time - hit.Value < 3f) return hit.Key;
        bool pit = Probe(feet);
        if (Cache.Count > 4000) Cache.Clear();
        Cache[k] = new KeyValuePair<bool, float>(pit, Time.time);
        return pit;
    }

    private static bool Probe(Vector3 feet)
    {
        // Only solid and trigger layers are queried; triggers are included to see the death pit volumes.
        int n = Physics.RaycastNonAlloc(feet + Vector3.up * ProbeUp, Vector3.down, Hits, 8f,
            _solidMask | TriggerMask, QueryTriggerInteraction.Collide);
        float floor = float.MaxValue, pit = float.MaxValue;
        string pitWhat = null;
        for (int i = 0; i < n; i++)
        {
            Collider c = Hits[i].collider;
            if (c == null) continue;
            if (c.isTrigger)
            {
                HurtCollider hc = c.GetComponentInParent<HurtCollider>();
                if (hc != null && hc.deathPit && Hits[i].distance < pit)
                {
                    pit = Hits[i].distance; pitWhat = c.name;
                }
                continue;
            }
            if ((_solidMask & (1 << c.gameObject.layer)) == 0) continue;
            if (c.GetComponentInParent<PhysGrabObject>() != null) continue;
            floor = Mathf.Min(floor, Hits[i].distance);
        }

        // Distances are measured from a point 1 m above the feet, so ProbeUp is subtracted. A hit
        // 2.2 m from the ray start is floor 1.2 m down, which counts as safe.
        if (floor - ProbeUp < 1.5f) return false;     // floor within 1.5m below the feet: no pit
        // A death pit volume counts only when it is hit before any floor. When there is no floor,
        // floor stays at MaxValue and any pit hit wins.
        if (pit < floor)
        {
            LastWhy = $"death pit '{pitWhat}' {pit - ProbeUp:F1}m down, floor " +
                      (floor == float.MaxValue ? "none" : $"{floor - ProbeUp:F1}m down");
            return true;
        }
        // The ray is 8 m long from 1 m up, so it reaches 7 m below the feet.
        if (floor == float.MaxValue) { LastWhy = "no floor within 7m"; return true; }
        return false;
    }

    public static bool FloorAlong(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from; d.y = 0f;
        float len = d.magnitude;
        if (len < 0.3f) return true;
        // Returns true when starting over a pit, so the bot is never stuck with every leg refused.
        if (IsPit(from)) return true;                 // already over a pit, any leg is better
        int steps = Mathf.CeilToInt(len / 0.5f);
        for (int i = 1; i <= steps; i++)
            if (IsPit(Vector3.Lerp(from, to, (float)i / steps))) return false;
        return true;
    }

    /// <summary>
    /// Does the route's unwalked stretch, from corner index start on, cross a death pit?
    /// </summary>
    public static bool RouteOverPit(System.Collections.Generic.List<Vector3> corners, int start)
    {
        if (Pits.Count == 0) return false;
        // Index 0 has no previous corner, so segments start at 1. Both ends of each segment are
        // sampled, and points out of every pit's reach skip the raycast.
        for (int i = Mathf.Max(start, 1); i < corners.Count; i++)
        {
            Vector3 a = corners[i - 1], b = corners[i];
            float len = Vector3.Distance(a, b);
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 0.5f));
            for (int s = 0; s <= steps; s++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)s / steps);
                if (NearPitZone(p, 0.3f) && IsPit(p)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A spot is fine unless it lies near a pit zone and the probe finds the pit under it.
    /// </summary>
    public static bool SpotOk(Vector3 p)
    {
        // The cheap bounds test runs first; the probe only runs near a known pit.
        return !NearPitZone(p, 0.5f) || !IsPit(p);
    }
}
