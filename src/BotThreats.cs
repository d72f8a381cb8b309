/*
 * Builds a list of threats from the game's spawned enemies, at most once per frame. Each threat
 * has a position, a kind name, a state name, an optional targeted player and a rule. All walks
 * EnemyDirector's spawned list and hands each live enemy to Read. Read uses Brain to find the
 * controller behaviour, reads that behaviour's enum currentState and player fields through
 * reflection that Info caches, and then sorts the state by substring matches against the word
 * lists. The brain lookup is cached per EnemyParent until ResetLevel, while the per-type
 * reflection cache is never cleared.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoBots;

internal static class BotThreats
{
    /// <summary>
    /// A state name that contains any of these substrings counts as aggressive. Matching is ordinal
    /// and case-sensitive, so "Attack" matches "AttackStart" but not "attack".
    /// </summary>
    private static readonly string[] AngryWords =
        { "Attack", "GoTo", "Chase", "Notice", "Seek", "TargetPlayer", "Aggro", "Yell", "Aim",
          "Shoot", "Dive", "Wrestle", "Lure", "Spotted", "Tell", "Throw", "Slap", "Follow",
          "MoveToPlayer", "PlayerGoTo", "PlayerPickup", "PlayerMove", "Bite", "Tumble", "Melee",
          "Charge", "Chomp", "Puke", "Attached", "BellRing", "Roulette", "Sneak", "LookUnder",
          "CreepyStare", "Angry", "HasTarget", "OnScreen", "Fuse", "Transform", "Damage" };
    /// <summary>
    /// A state counts as calm only if it matches one of these and none of AngryWords. A state
    /// containing both "Stun" and "Damage" is therefore not calm.
    /// </summary>
    private static readonly string[] CalmWords =
        { "Idle", "Roam", "Spawn", "Leave", "Despawn", "Stun", "Dead", "Death", "Small",
          "Cool", "Lost", "Disabled" };

    /// <summary>
    /// Tried in this order on the brain's type. The first one holding a non-null PlayerAvatar
    /// replaces the Enemy's own TargetPlayerAvatar.
    /// </summary>
    private static readonly string[] TargetFields =
        { "playerTarget", "targetPlayer", "actualPlayerTarget", "currentTarget",
          "attachTarget", "grabbedPlayer", "playerAvatar" };
    /// <summary>
    /// Filled on the first lookup of a type and kept for good, including entries for types that
    /// have no usable state field.
    /// </summary>
    private static readonly Dictionary<Type, TypeInfo> Cache = new();
    /// <summary>
    /// Entries can be null or point at a destroyed behaviour, and Brain scans again in both cases.
    /// </summary>
    private static readonly Dictionary<EnemyParent, MonoBehaviour> Brains = new();
    /// <summary>
    /// The same list object is returned on every call, so its contents change at the first call of
    /// the next frame.
    /// </summary>
    private static readonly List<Threat> Current = new();
    /// <summary>
    /// Starts at -1 so the first call always rebuilds.
    /// </summary>
    private static int _frame = -1;

    /// <summary>
    /// State is an enum field named currentState, or null. Targets can be empty.
    /// </summary>
    private class TypeInfo
    {
        public FieldInfo State;
        public FieldInfo[] Targets;
    }

    // One read of the horde per frame — the bots scan every candidate threat for each
    // candidate position, so without this they'd re-walk the whole enemy list dozens of
    // times a second.
    public static List<Threat> All()
    {
        if (_frame == Time.frameCount) return Current;
        _frame = Time.frameCount;
        Current.Clear();

        // The frame is already stamped at this point, so an empty list stays the answer for the
        // rest of the frame.
        if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
        {
            return Current;
        }
        foreach (var ep in EnemyDirector.instance.enemiesSpawned)
        {
            if (ep == null || !ep.Spawned || ep.Enemy == null || !ep.Enemy.gameObject.activeInHierarchy)
            {
                continue;
            }
            var threat = Read(ep);
            if (threat != null)
            {
                Current.Add(threat);
            }
            // The bomb thrower's head is a separate part with its own state, so while it
            // throws or inflates it is read as a second, explosive threat.
            if (threat != null && threat.Kind == "EnemyBombThrower")
            {
                var head = ep.GetComponentInChildren<EnemyBombThrowerHead>();
                if (head != null && (head.currentState == EnemyBombThrowerHead.State.Throw ||
                                     head.currentState == EnemyBombThrowerHead.State.Inflate))
                {
                    Current.Add(new Threat
                    {
                        Parent = ep,
                        Kind = "EnemyBombThrowerHead",
                        State = head.currentState.ToString(),
                        Position = head.transform.position,
                        Rule = ThreatRule.Explosive,
                        Aggressive = true,
                    });
                }
            }
        }
        return Current;
    }

    /// <summary>
    /// Starts from the Enemy's own state and target, and replaces them with the brain's values when
    /// a brain is found.
    /// </summary>
    private static Threat Read(EnemyParent ep)
    {
        var enemy = ep.Enemy;
        var t = new Threat
        {
            Parent = ep,
            Position = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position,
            Kind = "Enemy",
            State = enemy.CurrentState.ToString(),
            Target = enemy.TargetPlayerAvatar,
        };

        var brain = Brain(ep);
        if (brain != null)
        {
            t.Kind = brain.GetType().Name;
            // For example, a type named "EnemyXController" becomes "EnemyX", which is the form
            // RuleFor and the checks below compare against.
            if (t.Kind.EndsWith("Controller")) t.Kind = t.Kind.Substring(0, t.Kind.Length - "Controller".Length);
            var info = Info(brain.GetType());
            if (info.State != null)
            {
                var v = info.State.GetValue(brain);
                // A null field value keeps the state name taken from the Enemy.
                if (v != null) t.State = v.ToString();
            }
            foreach (var f in info.Targets)
            {
                var avatar = f.GetValue(brain) as PlayerAvatar;
                if (avatar != null) { t.Target = avatar; break; }
            }
        }

        t.Rule = RuleFor(t.Kind);
        // Examples: "StunEnd" gives Calm true and Aggressive false, and "Chase" gives Aggressive
        // true. A state matching neither list leaves both flags false.
        t.Calm = Has(t.State, CalmWords) && !Has(t.State, AngryWords);
        t.Aggressive = !t.Calm && Has(t.State, AngryWords);
        // This prefix rule overrides the word lists, even for a name that also contains an angry
        // word.
        if (t.State.StartsWith("Roam") || t.State.StartsWith("Idle") || t.State.StartsWith("Investigate"))
        {
            t.Aggressive = false;
            t.Calm = true;
        }
        if (t.Kind == "EnemyDuck")
        {
            // For this kind, only these states are aggressive, and every other state is calm.
            t.Aggressive = t.State == "AttackStart" || t.State == "Transform" || t.State.StartsWith("Chase");
            t.Calm = !t.Aggressive;
        }
        if (t.Kind == "EnemyBang")
        {
            // Only Aggressive is recomputed here, and Calm keeps its word-list value.
            t.Aggressive = t.State.Contains("Fuse") || t.State.Contains("Move");
        }
        return t;
    }

    /// <summary>
    /// Any kind not listed here gets Generic. The bomb-thrower head gets its rule directly in All,
    /// not here.
    /// </summary>
    private static ThreatRule RuleFor(string kind)
    {
        switch (kind)
        {
            case "EnemyHunter": return ThreatRule.Freeze;
            case "EnemyCeilingEye":
            case "EnemyThinMan": return ThreatRule.DontLook;
            case "EnemyDuck":
            case "EnemyElsa":
            case "EnemyTick":
            case "EnemyBirthdayBoy": return ThreatRule.Harmless;
            case "EnemyBang": return ThreatRule.Explosive;
            default: return ThreatRule.Generic;
        }
    }

    // The behaviour that actually runs is a controller child, not the parent.
    private static MonoBehaviour Brain(EnemyParent ep)
    {
        if (Brains.TryGetValue(ep, out var cached) && cached != null)
        {
            return cached;
        }
        MonoBehaviour best = null;
        // Passing true includes inactive children.
        var kids = ep.GetComponentsInChildren<MonoBehaviour>(true);
        foreach (var k in kids)
        {
            if (k == null) continue;
            var ty = k.GetType();
            if (!ty.Name.StartsWith("Enemy") || ty == typeof(Enemy) || ty == typeof(EnemyParent)) continue;
            // Only parts that have an enum currentState field can be chosen in this first pass.
            if (Info(ty).State == null) continue;
            // Of the parts with a state machine, the one with the shortest name is the brain.
            if (best == null || ty.Name.Length < best.GetType().Name.Length) best = k;
        }
        // The fallback takes the first Enemy…Controller even without a state field. Read then
        // keeps the Enemy's own state for it.
        if (best == null)
        {
            foreach (var k in kids)
            {
                if (k == null) continue;
                var name = k.GetType().Name;
                if (name.StartsWith("Enemy") && name.EndsWith("Controller") && name != "EnemyController") { best = k; break; }
            }
        }
        Brains[ep] = best;
        return best;
    }

    private static TypeInfo Info(Type ty)
    {
        if (Cache.TryGetValue(ty, out var info)) return info;
        info = new TypeInfo();
        const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        var state = ty.GetField("currentState", F);
        // Only enum fields are accepted; Read turns the value into a name and matches words
        // against it.
        if (state != null && state.FieldType.IsEnum) info.State = state;
        var targets = new List<FieldInfo>();
        foreach (var name in TargetFields)
        {
            var f = ty.GetField(name, F);
            if (f != null && f.FieldType == typeof(PlayerAvatar)) targets.Add(f);
        }
        info.Targets = targets.ToArray();
        Cache[ty] = info;
        return info;
    }

    private static bool Has(String s, string[] words)
    {
        foreach (var w in words)
        {
            // The first word found anywhere in the string counts. An empty word list gives false.
            if (s.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
        }
        return false;
    }

    public static void ResetLevel()
    {
        // Only the brain map is cleared, and the type cache stays.
        Brains.Clear();
    }
}
