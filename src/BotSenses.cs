using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace RepoBots;

/// <summary>
/// Writes down what the bots can hear: sounds played close to a known enemy, kept for about two seconds.
/// </summary>
internal static class BotSenses
{
    /// <summary>Whether anyone is going to read this list. No point storing it for a level with no bots.</summary>
    public static bool Listening => PhotonNetwork.IsMasterClient && BotRegistry.Bots.Count > 0;

    /// <summary>Every heard sound, about two seconds of them, newest last.</summary>
    public static readonly List<HeardSound> Recent = new();

    /// <summary>
    /// Takes the nearest enemy within three units of the sound as the one that made it.
    /// </summary>
    public static void Report(Vector3 pos, float range)
    {
        // Below this it is footsteps and small noises.
        if (range <= 0.5f) return;
        EnemyParent enemy = null;
        // Only an enemy closer than three units counts as the source; the nearest one wins.
        var best = 3f;
        foreach (var threat in BotThreats.All())
        {
            var d = Vector3.Distance(threat.Position, pos);
            if (d < best) { best = d; enemy = threat.Parent; }
        }
        // A cart, and anything else that isn't a monster, comes through here too.
        if (enemy == null) return;

        var t = Time.time;
        Recent.Add(new HeardSound { Position = pos, Range = range, Time = t, Enemy = enemy });
        // Kept short, so a bot never reacts to an old noise.
        var drop = 0;
        while (drop < Recent.Count && t - Recent[drop].Time > 2f) drop++;
        if (drop > 0) Recent.RemoveRange(0, drop);
    }

    private static readonly Dictionary<Sound, float> LoopThrottle = new();
    public static void ResetLevel() { Recent.Clear(); LoopThrottle.Clear(); }

    /// <summary>
    /// Looping sounds are reported for as long as they keep playing, at most once every half second each.
    /// </summary>
    public static void ReportLoop(Sound s)
    {
        if (s.Source == null || !s.Source.isPlaying || s.Source.volume < 0.05f) return;
        var t = Time.time;
        // Keyed by Sound, one entry per loop; cleared with the level so stale Sound objects are
        // not held.
        if (LoopThrottle.TryGetValue(s, out var due) && t < due) return;
        LoopThrottle[s] = t + 0.5f;
        Report(s.Source.transform.position, s.Source.maxDistance);
    }
}

/// <summary>
/// Every sound that plays goes through this, for all bots at once.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Sound), "Play", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
internal static class SoundPlayPatch
{
    private static void Postfix(AudioSource __result, Vector3 position)
    {
        if (__result == null || !BotSenses.Listening) return;
        BotSenses.Report(position, __result.maxDistance);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Sound), "PlayLoop")]
internal static class SoundLoopPatch
{
    private static void Postfix(Sound __instance, bool playing)
    {
        if (!playing || !BotSenses.Listening) return;
        BotSenses.ReportLoop(__instance);
    }
}
