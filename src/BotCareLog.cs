/*
 * Tallies value lost on valuables that break or are destroyed while a bot holds them or within 3 s
 * after a bot let them go, and logs each event as a "[care]" line. Bots call Released when letting
 * go, recording when, from what height and why. Harmony prefixes on PhysGrabObjectImpactDetector's
 * Break and DestroyObject, run only on the master client or in singleplayer with bots present, ask
 * Blame whom to charge. Reset clears the counters and the release records.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoBots
{
    static class BotCareLog
    {
        // Value lost on valuables ("[care]" lines in the log), in two cases: still held by a
        // bot's grabber, or dropped by a bot a moment before.
        public static float LostHeld, LostDropped;
        /// <summary>
        /// Breaks counts charged Break events; Destroyed counts charged destroyed valuables.
        /// </summary>
        public static int Breaks, Destroyed;
        public static void Reset() { LostHeld = LostDropped = 0f; Breaks = Destroyed = 0; LetGo.Clear(); }

        // Where each bot let a valuable go.
        static readonly Dictionary<PhysGrabObject, Letgo> LetGo = new();
        class Letgo { public string Bot = null!; public float At, Height; public string Why = null!; }
        public static void Released(BotInfo bot, PhysGrabObject item, string why)
        {
            if (item == null || item.dead || bot == null) return;
            // Height is the distance down to a Default-layer surface, 5 m when none is within
            // reach.
            var hitFloor = Physics.Raycast(item.centerPoint, Vector3.down, out var floor, 5, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            // A new release overwrites the item's record; records are removed only by Reset.
            LetGo[item] = new() { Bot = bot.Name, At = Time.time, Height = hitFloor ? floor.distance : 5f, Why = why };
        }
        static string Blame(PhysGrabObject o, out bool held, out bool dropped)
        {
            held = dropped = false;
            // Bot holders are checked first, so an item shared by a bot and a person is charged to
            // the bot.
            foreach (var avatar in o.playerGrabbing.ConvertAll(g => g != null ? g.playerAvatar : null))
                if (avatar != null && BotRegistry.IsBot(avatar))
                {
                    held = true;
                    var brain = BotManager.BrainOf(avatar);
                    return "held by " + avatar.playerName + (brain != null ? " (" + brain.CareInfo(o) + ")" : "");
                }
            // Held only by people sets neither flag, so both patches skip the event.
            if (o.playerGrabbing.Count > 0) return "held by a person";
            if (LetGo.TryGetValue(o, out var l) && Time.time - l.At < 3f) { dropped = true; return $"{l.Bot} let go {Time.time - l.At:0.0}s ago from {l.Height:0.00}m up ({l.Why})"; }
            return "nobody";
        }
        // Nearest collider in the room to a break point, as a name for the log.
        static string HitWhat(PhysGrabObjectImpactDetector d, Vector3 contact)
        {
            var hit = "?";
            // Only colliders closer than 0.4 m count; the overlap radius is 0.25 m.
            var nearest = 0.4f;
            // Checks all layers and skips the valuable's own colliders.
            foreach (var c in Physics.OverlapSphere(contact, 0.25f, -1, QueryTriggerInteraction.Ignore))
                if (c != null && !c.transform.IsChildOf(d.transform))
                {
                    var dist = Vector3.Distance(c.ClosestPoint(contact), contact);
                    if (dist < nearest) { nearest = dist; var p = c.GetComponentInParent<PlayerAvatar>(); hit = p != null ? $"player {p.playerName}" : $"{c.name} ({LayerMask.LayerToName(c.gameObject.layer)})"; }
                }
            return hit;
        }

        // 'breakLevel' is how badly the valuable broke.
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.Break))]
        static class BreakPatch
        {
            static void Prefix(PhysGrabObjectImpactDetector __instance, float valueLost, Vector3 _contactPoint, int breakLevel)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || BotRegistry.Bots.Count == 0 || __instance.physGrabObject == null) return;
                var o = __instance.physGrabObject;
                var blame = Blame(o, out var held, out var dropped);
                // Holding outranks a recent drop; events charged to nobody return before anything
                // is counted.
                if (held) LostHeld += valueLost; else if (dropped) LostDropped += valueLost; else return;
                Breaks++;
                Plugin.Log.LogInfo($"[care] {o.name.Replace("(Clone)", "")} lost ${valueLost:0} (frag {__instance.fragility * __instance.fragilityMultiplier:0}, level {breakLevel}) going {__instance.previousVelocityRaw.magnitude:0.00} m/s, hit {HitWhat(__instance, _contactPoint)}; {blame}");
            }
        }

        // A valuable destroyed outright while a bot held it or had just dropped it.
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.DestroyObject))]
        static class DestroyPatch
        {
            static void Prefix(PhysGrabObjectImpactDetector __instance)
            {
                // Counts only objects with a ValuableObject that are not already dead.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || BotRegistry.Bots.Count == 0 || __instance.physGrabObject == null || __instance.physGrabObject.dead || __instance.GetComponent<ValuableObject>() == null)
                    return;
                var blame = Blame(__instance.physGrabObject, out var held, out var dropped);
                if (!held && !dropped) return;
                Destroyed++;
                Plugin.Log.LogInfo($"[care] {__instance.physGrabObject.name.Replace("(Clone)", "")} DESTROYED; {blame}");
            }
        }
    }
}
